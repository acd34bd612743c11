using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LantaNex.Common
{
    /// <summary>
    /// Keyring of API keys, one per PCC and server, stored as a single DPAPI-protected file.
    /// A legacy single-key file is read as a last-resort fallback key.
    /// </summary>
    internal class ApiKeyStore
    {
        private const string KeyringFile = "api_keys.dat";
        private const string LegacyFile = "api_key.dat";
        /// <summary>Sentinel PCC used for a key not bound to a real office.</summary>
        public const string UnboundPcc = "*";

        /// <summary>
        /// "Local\" scopes the mutex to the current session, so hosts in other logon sessions do
        /// not share it.
        /// </summary>
        private const string LockName = "Local\\LorrefenAgency.ApiKeyStore";
        // One named mutex shared by every host in the session, so two hosts don't rewrite the file at once.
        private static readonly Mutex FileLock = new Mutex(false, LockName);
        /// <summary>
        /// After this wait the body runs without the lock rather than failing the call.
        /// </summary>
        private const int LockTimeoutMs = 5000;

        private string legacyKey;
        private readonly string server;                 // 'host[:port]' of the configured launcher_api_url
        private bool loaded;
        private readonly Dictionary<string, ApiKeyEntry> entries =
            new Dictionary<string, ApiKeyEntry>(StringComparer.OrdinalIgnoreCase);
        // Legacy keys that were purged; kept in memory only.
        private readonly HashSet<string> rejected = new HashSet<string>(StringComparer.Ordinal);
        // Last seen on-disk write times, so Sync() re-reads only when a file has changed.
        private DateTime keyringStamp = DateTime.MinValue;
        private DateTime legacyStamp = DateTime.MinValue;

        public ApiKeyStore(string apiUrl)
        {
            server = NormalizeServer(apiUrl);
            WithLock(() => Sync());
        }

        /// <summary>
        /// Canonical 'host[:port]' for the configured launcher_api_url: lowercased, the default
        /// port dropped, so 'host' and 'host:443' are one site. Empty for an unparseable value.
        /// </summary>
        public static string NormalizeServer(string apiUrl)
        {
            Uri u;
            if (string.IsNullOrEmpty(apiUrl) ||
                !Uri.TryCreate(apiUrl.Trim(), UriKind.Absolute, out u))
                return string.Empty;
            return u.IsDefaultPort ? u.Host.ToLowerInvariant() :
                                     u.Host.ToLowerInvariant() + ":" + u.Port;
        }

        /// <summary>Site-scoped map key: 'pcc@server'. Bare PCC when the server is unknown.</summary>
        private string KeyFor(string normalizedPcc)
        {
            // With no parseable server every key is bare, so all sites would share it.
            return server.Length > 0 ? normalizedPcc + "@" + server : normalizedPcc;
        }

        private bool Visible(ApiKeyEntry e)
        {
            // Bare entries are visible to every site; scoped ones only to their own server.
            return string.IsNullOrEmpty(e.Server) ||
                   string.Equals(e.Server, server, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entries visible to our site, keyed by PCC only. A visible site-scoped entry beats a
        /// bare one for the same PCC.
        /// </summary>
        private Dictionary<string, ApiKeyEntry> VisibleByPcc()
        {
            Dictionary<string, ApiKeyEntry> byPcc = new Dictionary<string, ApiKeyEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, ApiKeyEntry> kv in entries)
            {
                if (!Visible(kv.Value)) continue;
                string pcc = PccOf(kv.Key);
                ApiKeyEntry held;
                // Replaces a held bare entry, so the site-scoped one wins whatever the
                // dictionary's enumeration order.
                if (!byPcc.TryGetValue(pcc, out held) || string.IsNullOrEmpty(held.Server))
                    byPcc[pcc] = kv.Value;   // site-scoped wins over a bare entry
            }
            return byPcc;
        }

        /// <summary>PCC of a storage key: the part before '@' for site-scoped keys, the key
        /// itself for bare ones.</summary>
        private static string PccOf(string storageKey)
        {
            int i = storageKey.IndexOf('@');
            // A bare key has no '@', so the whole key is the PCC; '*' stays '*'.
            return i >= 0 ? storageKey.Substring(0, i) : storageKey;
        }

        public bool HasAnyKey
        {
            get
            {
                return WithLock(() =>
                {
                    Sync();
                    // keyring or the legacy fallback key
                    return VisibleByPcc().Count > 0 || !string.IsNullOrEmpty(legacyKey);
                });
            }
        }

        public static string Normalize(string pcc)
        {
            // Null becomes empty, so callers never pass null on; Set rejects the empty result.
            return (pcc ?? string.Empty).Trim().ToUpperInvariant();
        }

        public ApiKeyEntry Get(string pcc)
        {
            string q = Normalize(pcc);
            return WithLock(() =>
            {
                Sync();
                ApiKeyEntry e;
                if (entries.TryGetValue(KeyFor(q), out e))
                    return e;                   // our site's key
                // otherwise only a bare (unscoped) entry for this PCC is served
                return entries.TryGetValue(q, out e) && string.IsNullOrEmpty(e.Server) ? e : null;
            });
        }

        /// <summary>
        /// Keys to try for an authenticated call: every distinct key visible to our site, then
        /// the legacy key last unless it has been purged.
        /// </summary>
        public List<string> CandidateKeys()
        {
            return WithLock(() =>
            {
                Sync();
                List<string> list = new List<string>();
                foreach (ApiKeyEntry e in VisibleByPcc().Values)
                    if (!string.IsNullOrEmpty(e.ApiKey) && !list.Contains(e.ApiKey))
                        list.Add(e.ApiKey);
                if (!string.IsNullOrEmpty(legacyKey) && !list.Contains(legacyKey) && !rejected.Contains(legacyKey))
                    list.Add(legacyKey);
                return list;
            });
        }

        public void Set(string pcc, string apiKey, int orgId, string orgName)
        {
            string q = Normalize(pcc);
            // Empty PCC or key is ignored silently; nothing is written.
            if (string.IsNullOrEmpty(q) || string.IsNullOrEmpty(apiKey)) return;
            WithLock(() =>
            {
                Sync();
                bool changed = false;
                string storageKey = KeyFor(q);
                ApiKeyEntry cur;
                // Writes and stamps SavedAt only on a real change, so repeated Sets do not rewrite
                // the file.
                if (!entries.TryGetValue(storageKey, out cur) || cur.ApiKey != apiKey ||
                    cur.OrgId != orgId || (cur.OrgName ?? string.Empty) != (orgName ?? string.Empty))
                {
                    entries[storageKey] = new ApiKeyEntry
                    {
                        ApiKey = apiKey,
                        OrgId = orgId,
                        OrgName = orgName ?? string.Empty,
                        SavedAt = DateTime.UtcNow.ToString("o"),
                        Server = server
                    };
                    changed = true;
                }
                // a site-scoped entry supersedes a bare one for the same PCC
                ApiKeyEntry legacyEntry;
                // storageKey equals q only when the server is unknown; then the entry just written
                // must not be removed.
                if (storageKey != q && entries.TryGetValue(q, out legacyEntry) &&
                    string.IsNullOrEmpty(legacyEntry.Server))
                {
                    entries.Remove(q);
                    changed = true;
                }
                // Setting the sentinel itself must not delete the entry it just stored.
                if (q != ApiKeyStore.UnboundPcc)
                {
                    // a real PCC's key supersedes any visible sentinel entry holding the same key value
                    foreach (string sentinelKey in new string[] { KeyFor(ApiKeyStore.UnboundPcc), ApiKeyStore.UnboundPcc })
                    {
                        ApiKeyEntry sentinel;
                        if (entries.TryGetValue(sentinelKey, out sentinel) && Visible(sentinel) &&
                            sentinel.ApiKey == apiKey)
                        { entries.Remove(sentinelKey); changed = true; }
                    }
                }
                if (changed) Save();
            });
        }

        /// <summary>Drop one PCC's key: our site-scoped entry and a bare one.</summary>
        public void Remove(string pcc)
        {
            string q = Normalize(pcc);
            WithLock(() =>
            {
                Sync();
                bool removed = entries.Remove(KeyFor(q));
                ApiKeyEntry bare;
                if (entries.TryGetValue(q, out bare) && string.IsNullOrEmpty(bare.Server))
                    removed |= entries.Remove(q);
                // Saves only if something was removed, keeping the file untouched for unknown
                // PCCs.
                if (removed) Save();
            });
        }

        /// <summary>
        /// Drop every mapping visible to our site whose key value equals <paramref name="apiKey"/>,
        /// for when only the key value is known. Other sites' mappings are left alone.
        /// </summary>
        public void RemoveKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey)) return;
            WithLock(() =>
            {
                Sync();
                List<string> toRemove = new List<string>();
                foreach (KeyValuePair<string, ApiKeyEntry> kv in entries)
                    if (apiKey == kv.Value.ApiKey && Visible(kv.Value)) toRemove.Add(kv.Key);
                foreach (string k in toRemove) entries.Remove(k);
                // the legacy key is purged too and kept from being offered again
                if (apiKey == legacyKey) { legacyKey = null; rejected.Add(apiKey); }
                if (toRemove.Count > 0) Save();
                else Restamp();
            });
        }

        public void Clear()
        {
            WithLock(() =>
            {
                entries.Clear();
                legacyKey = null;
                rejected.Clear();
                // Both files are deleted so a later Sync cannot bring back the legacy key.
                TryDelete(PathFor(KeyringFile));
                TryDelete(PathFor(LegacyFile));
                Restamp();
                // Marked loaded so the next call does not reload from the now-missing files.
                loaded = true;
            });
        }

        /// <summary>
        /// Re-read from disk when either file has changed since the last load.
        /// </summary>
        private void Sync()
        {
            DateTime disk = StampOf(KeyringFile);
            DateTime legacyDisk = StampOf(LegacyFile);
            // Either file changing forces a full reload of both, since Load clears all state
            // first.
            if (loaded && disk == keyringStamp && legacyDisk == legacyStamp) return;
            Load();
        }

        private void Load()
        {
            entries.Clear();
            legacyKey = null;
            try
            {
                string path = PathFor(LegacyFile);
                if (File.Exists(path))
                {
                    legacyKey = Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path))).Trim();
                    // A whitespace-only file, or a key that RemoveKey purged, counts as no legacy key.
                    if (legacyKey.Length == 0 || rejected.Contains(legacyKey)) legacyKey = null;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("ApiKeyStore.Load (legacy)", ex);
                // An unreadable legacy file is deleted rather than retried on every call.
                TryDelete(PathFor(LegacyFile));
            }
            try
            {
                string path = PathFor(KeyringFile);
                if (File.Exists(path))
                {
                    JObject wrapper = JObject.Parse(Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path))));
                    foreach (JProperty prop in wrapper.Properties())
                    {
                        if (prop.Value == null || prop.Value.Type != JTokenType.Object) continue;
                        JObject e = (JObject)prop.Value;
                        string ak = e["api_key"] != null ? e["api_key"].ToString() : null;
                        // Entries with no key value are dropped, and the next Save drops them from
                        // disk too.
                        if (string.IsNullOrEmpty(ak)) continue;
                        int orgId = 0;
                        // An unparseable org_id quietly stays 0.
                        if (e["org_id"] != null) int.TryParse(e["org_id"].ToString(), out orgId);
                        // entries without a server load as bare keys
                        string entryServer = e["server"] != null ? e["server"].ToString() : string.Empty;
                        // the stored 'server' decides the storage key, not the text after '@'
                        string storageKey = entryServer.Length == 0
                            ? Normalize(PccOf(prop.Name))
                            : Normalize(PccOf(prop.Name)) + "@" + entryServer;
                        entries[storageKey] = new ApiKeyEntry
                        {
                            ApiKey = ak,
                            OrgId = orgId,
                            OrgName = e["org_name"] != null ? e["org_name"].ToString() : string.Empty,
                            SavedAt = e["saved_at"] != null ? e["saved_at"].ToString() : string.Empty,
                            Server = entryServer
                        };
                    }
                }
            }
            // Undecryptable keyring (e.g. a profile from another machine): delete it.
            catch (CryptographicException cex)
            {
                DiagnosticLog.Error("ApiKeyStore.Load (keyring, undecryptable)", cex);
                // Clears any entries parsed before the failure, so a partial keyring is never
                // served.
                entries.Clear();
                TryDelete(PathFor(KeyringFile));
            }
            // Malformed JSON: quarantine the file for diagnostics.
            catch (JsonException jex)
            {
                DiagnosticLog.Error("ApiKeyStore.Load (keyring, corrupt)", jex);
                entries.Clear();
                TryQuarantine(PathFor(KeyringFile));
            }
            // Any other failure may be transient: keep the file and retry on the next call.
            catch (Exception ex)
            {
                DiagnosticLog.Error("ApiKeyStore.Load (keyring, transient - file kept)", ex);
                entries.Clear();
                // Returns before Restamp so the stamps stay stale and the next Sync retries.
                loaded = false; // re-read next call
                return;
            }
            Restamp();
            loaded = true;
        }

        private void Save()
        {
            // A keyring whose read failed (logged by Load) is kept, not overwritten with the
            // few entries in memory; the next Sync reads it again.
            if (!loaded) return;
            JObject wrapper = new JObject();
            foreach (KeyValuePair<string, ApiKeyEntry> kv in entries)
            {
                JObject e = new JObject();
                e["api_key"] = kv.Value.ApiKey;
                e["org_id"] = kv.Value.OrgId;
                e["org_name"] = kv.Value.OrgName ?? string.Empty;
                e["saved_at"] = kv.Value.SavedAt ?? string.Empty;
                // Bare entries are written without 'server' so Load reads them back as bare.
                if (!string.IsNullOrEmpty(kv.Value.Server)) e["server"] = kv.Value.Server;
                wrapper[kv.Key] = e;
            }
            try
            {
                byte[] data = System.Security.Cryptography.ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(wrapper.ToString(Formatting.None)),
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string path = PathFor(KeyringFile);
                string tmp = path + ".tmp";
                // Atomic swap: a crash mid-write can never leave a torn keyring.
                File.WriteAllBytes(tmp, data);
                // File.Replace needs an existing target; the first save moves the temp file into
                // place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // Restamps after our own write so the next Sync does not reload what we just
                // wrote.
                Restamp();
            }
            catch (Exception ex)
            {
                // On failure the old file stays and memory holds the newer state until the next
                // reload.
                DiagnosticLog.Error("ApiKeyStore.Save (in-memory state kept)", ex);
            }
        }

        private void Restamp()
        {
            keyringStamp = StampOf(KeyringFile);
            legacyStamp = StampOf(LegacyFile);
        }

        private static DateTime StampOf(string file)
        {
            try
            {
                string p = PathFor(file);
                return File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue;
            }
            catch (Exception ex)
            {
                // MaxValue = "can't read it = assume changed = re-Load"
                DiagnosticLog.Error("ApiKeyStore.StampOf", ex, new { file });
                // MaxValue never equals a real stamp, so Sync reloads.
                return DateTime.MaxValue;
            }
        }

        private static void TryQuarantine(string path)
        {
            try
            {
                string dest = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                if (File.Exists(path)) File.Move(path, dest);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("ApiKeyStore.TryQuarantine", ex, new { path });
                // If the move fails, the corrupt file is deleted so it is not parsed again each
                // call.
                TryDelete(path);
            }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) { DiagnosticLog.Error("ApiKeyStore.TryDelete", ex, new { path }); }
        }

        private static void WithLock(Action body)
        {
            WithLock<bool>(() => { body(); return true; });
        }

        private static T WithLock<T>(Func<T> body)
        {
            bool have = false;
            try
            {
                try { have = FileLock.WaitOne(LockTimeoutMs); }
                // an abandoned mutex is still acquired by this thread
                catch (AbandonedMutexException) { have = true; }
                // Logged at Info only; the body still runs, so two hosts may write at once.
                if (!have) DiagnosticLog.Info("ApiKeyStore: keyring lock timed out, proceeding unlocked", new { timeoutMs = LockTimeoutMs });
                return body();
            }
            finally
            {
                // Released only when acquired, since releasing an unowned mutex throws.
                if (have) { try { FileLock.ReleaseMutex(); } catch (Exception ex) { DiagnosticLog.Error("ApiKeyStore.ReleaseMutex", ex); } }
            }
        }

        /// <summary>
        /// Decrypts with DPAPI for the current user.
        /// </summary>
        private static byte[] Unprotect(byte[] encrypted)
        {
            return System.Security.Cryptography.ProtectedData.Unprotect(encrypted, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        internal static string PathFor(string file)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorrefenAgency");
            // Creates the folder on every path lookup, so reads and writes never fail on a missing
            // directory.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, file);
        }
    }
}
