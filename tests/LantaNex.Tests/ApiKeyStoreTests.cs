/*
 * Checks ApiKeyStore against its files in the per-test data folder: keys scoped to a site or bare,
 * PCCs matched without regard to case, the unbound sentinel, the legacy single-key file, and
 * locked, corrupt or undecryptable files. Results are mostly read through a fresh Keyring() or a
 * second live instance, so the assertions see what was saved rather than one instance's memory.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LantaNex.Common;
using Xunit;

namespace LantaNex.Tests
{
    public class ApiKeyStoreTests : TestHome
    {
        /// <summary>
        /// Encrypts with DPAPI for the current user and no entropy, so a test can plant chosen
        /// text, even broken JSON, as a store file.
        /// </summary>
        private static void WriteProtected(string file, string text)
        {
            File.WriteAllBytes(ApiKeyStore.PathFor(file),
                ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        [Fact]
        public void SiteScopedKeyServesItsOwnSite_BareKeyEverySite_ScopedBeatsBare()
        {
            // two differs from one in port, path and host case; the asserts below show that none
            // of one's scoped keys reach it.
            ApiKeyStore one = new ApiKeyStore("https://one.example"), two = new ApiKeyStore("https://TWO.example:8443/api");
            one.Set("P1", "one-key", 1, "One");
            one.Set("P2", "one-only", 1, "One");
            new ApiKeyStore("").Set("p1", "bare-key", 0, "");

            Assert.Equal("one-key", one.Get("p1").ApiKey);
            // bare-key is absent here because one's own P1 shadows the bare p1, while two, having
            // no scoped keys, lists only bare-key.
            Assert.Equal(new[] { "one-key", "one-only" }, one.CandidateKeys().OrderBy(k => k));
            Assert.Equal("bare-key", two.Get("P1").ApiKey);
            Assert.Null(two.Get("P2"));
            Assert.Equal(new[] { "bare-key" }, two.CandidateKeys());
            Assert.Null(new ApiKeyStore("https://one.example:444").Get("P2"));
        }

        [Fact]
        public void SetOfRealPcc_DropsSentinelWithSameKeyOnly()
        {
            ApiKeyStore store = Keyring();
            store.Set(ApiKeyStore.UnboundPcc, "shared", 0, "");
            store.Set("P1", "other", 0, "");
            Assert.Equal("shared", store.Get(ApiKeyStore.UnboundPcc).ApiKey);

            // Giving the sentinel's key to a real PCC removes the sentinel entry, so the key ends
            // up bound only once.
            store.Set("P2", "shared", 7, "Org");

            Assert.Null(store.Get(ApiKeyStore.UnboundPcc));
            Assert.Equal("shared", store.Get("P2").ApiKey);
        }

        [Fact]
        public void RemoveKey_PurgesLegacyKeyFromCandidates()
        {
            // The padding is trimmed, and the legacy key is listed after the keyring's own keys.
            WriteProtected("api_key.dat", " legacy-key \n");
            ApiKeyStore store = Keyring();
            store.Set("P1", "kept", 0, "");
            Assert.Equal(new[] { "kept", "legacy-key" }, store.CandidateKeys());

            store.RemoveKey("legacy-key");
            // Another instance's save makes this one re-read both files, the legacy one too.
            Keyring().Set("P2", "also-kept", 0, "");

            // legacy-key stays gone after the re-read, so its removal was saved; the new key
            // follows the older one.
            Assert.Equal(new[] { "kept", "also-kept" }, store.CandidateKeys());
        }

        [Fact]
        public void SetWhileTheKeyringCannotBeRead_KeepsItsOtherKeys()
        {
            Keyring().Set("P1", "k1", 0, "");
            // A reader that shares the file with no one makes the keyring's read fail for a while.
            using (File.Open(ApiKeyStore.PathFor("api_keys.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
                Keyring().Set("P2", "k2", 0, "");

            // Only k1 is checked: the earlier key must outlast a Set made while the file was
            // locked.
            Assert.Equal("k1", Keyring().Get("P1").ApiKey);
        }

        [Fact]
        public void RemoveDropsOnePcc_ClearDropsAllAndTheLegacyFile()
        {
            WriteProtected("api_key.dat", "legacy-key");
            ApiKeyStore store = Keyring();
            store.Set("P1", "k1", 0, "");
            store.Set("P2", "k2", 0, "");

            store.Remove("p1");
            Assert.Null(store.Get("P1"));
            Assert.Equal("k2", Keyring().Get("P2").ApiKey);

            store.Clear();
            Assert.False(store.HasAnyKey);
            Assert.False(Keyring().HasAnyKey);
        }

        [Fact]
        public void CorruptKeyringIsQuarantined_UndecryptableOneDeleted()
        {
            string path = ApiKeyStore.PathFor("api_keys.dat");
            WriteProtected("api_keys.dat", "{not json");
            Assert.False(Keyring().HasAnyKey);
            Assert.False(File.Exists(path));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "api_keys.dat.corrupt-*"));

            // These are bytes DPAPI cannot decrypt; the file ends up gone, and quarantined copies
            // are not counted again.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.False(Keyring().HasAnyKey);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ChangeSavedByAnotherInstanceIsSeen()
        {
            ApiKeyStore reader = Keyring(), writer = Keyring();
            writer.Set("P1", "first", 0, "");
            Assert.Equal("first", reader.Get("P1").ApiKey);

            writer.Set("P1", "second", 0, "");
            Assert.Equal("second", reader.Get("P1").ApiKey);
        }
    }
}
