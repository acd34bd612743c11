using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LantaNex.Models;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.Core;

namespace LantaNex.Common
{
    /// <summary>
    /// The launcher button and its menu: the cached menu at start, the office's menu from the
    /// launcher API on refresh, and the API key entry.
    /// </summary>
    internal static class ShellHelper
    {
        private const string SettingsFile = "LantaNex.json";
        private const string MenuCacheFile = "launcher_menu.json";

        /// <summary>
        /// The configured launcher_api_url, from the settings file beside LantaNex.dll (CodeBase,
        /// as Location is a shadow copy's when the host shadow-copies plug-ins).
        /// </summary>
        internal static readonly string ApiUrl = (string)JObject.Parse(File.ReadAllText(Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(ShellHelper).Assembly.CodeBase).LocalPath), SettingsFile)))["launcher_api_url"];
        private static readonly ApiKeyStore Keys = new ApiKeyStore(ApiUrl);
        /// <summary>One session per PCC; also the lock that runs one login or refresh at a time.</summary>
        internal static readonly Dictionary<string, PccSession> Sessions =
            new Dictionary<string, PccSession>(StringComparer.OrdinalIgnoreCase);
        private static ToolBarButton button;

        public static void AddLauncherToolBarButton()
        {
            button = CoreHelper.Instance.AddToolBarButton("LantaNex");
        }

        /// <summary>Shows the menu saved by the last refresh; an empty one when there is none.</summary>
        public static void ShowCachedMenu()
        {
            List<LauncherActionGroup> groups = null;
            string path = ApiKeyStore.PathFor(MenuCacheFile);
            try
            {
                if (File.Exists(path))
                    groups = JsonConvert.DeserializeObject<List<LauncherActionGroup>>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("ShellHelper.ShowCachedMenu (cache unreadable)", ex, new { path });
            }
            ShowMenu(groups ?? new List<LauncherActionGroup>());
        }

        public static Task RefreshInBackground()
        {
            return Task.Run(() => Refresh());
        }

        private static void Refresh()
        {
            string pcc = CurrentPcc();
            try
            {
                lock (Sessions)
                {
                    PccSession session = SessionFor(pcc);
                    // A refused token is reset and the login redone once.
                    for (int attempt = 0; ; attempt++)
                    {
                        if (!session.IsAuthenticated && !Login(session))
                        {
                            DiagnosticLog.Info("ShellHelper.Refresh: no API key was accepted, cached menu kept", new { pcc });
                            return;
                        }
                        try
                        {
                            session.LauncherActions = session.HttpClient.GetLauncherActions();
                            break;
                        }
                        catch (UnauthorizedAccessException) when (attempt == 0)
                        {
                            session.ResetToken();
                        }
                    }
                    File.WriteAllText(ApiKeyStore.PathFor(MenuCacheFile), JsonConvert.SerializeObject(session.LauncherActions));
                    ShowMenu(session.LauncherActions);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("ShellHelper.Refresh failed, cached menu kept", ex, new { pcc });
            }
        }

        /// <summary>The PCC's own key first, then every candidate key, until one is accepted.</summary>
        private static bool Login(PccSession session)
        {
            ApiKeyEntry own = Keys.Get(session.Pcc);
            if (own != null && TryKey(session, own.ApiKey)) return true;
            foreach (string key in Keys.CandidateKeys())
                if (TryKey(session, key)) return true;
            return false;
        }

        /// <summary>
        /// Logs the session in with <paramref name="apiKey"/> and saves the key for its PCC; a key
        /// the API refuses is dropped from the keyring.
        /// </summary>
        private static bool TryKey(PccSession session, string apiKey)
        {
            JObject auth = ApiHttpClient.Authenticate(ApiUrl, apiKey, session.Pcc);
            if (auth == null)
            {
                DiagnosticLog.Info("ShellHelper: API key refused, dropped", new { pcc = session.Pcc });
                Keys.RemoveKey(apiKey);
                return false;
            }
            session.ApiKey = apiKey;
            session.Token = (string)auth["token"];
            session.TokenExpiry = DateTime.UtcNow.AddSeconds((double)auth["expires_in"]);
            session.OrgId = (int)auth["org_id"];
            session.OrgName = (string)auth["org_name"];
            session.HttpClient = new ApiHttpClient(ApiUrl, session.Token);
            Keys.Set(session.Pcc, apiKey, session.OrgId, session.OrgName);
            return true;
        }

        /// <summary>
        /// The flow behind the key dialog: a key the API accepts is saved for the current PCC and
        /// the menu refreshes; false when it is refused or the API cannot be reached.
        /// </summary>
        internal static bool EnterApiKey(string apiKey)
        {
            string pcc = CurrentPcc();
            try
            {
                lock (Sessions)
                {
                    if (!TryKey(SessionFor(pcc), apiKey)) return false;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("ShellHelper.EnterApiKey failed", ex, new { pcc });
                return false;
            }
            RefreshInBackground();
            return true;
        }

        private static void AskForApiKey()
        {
            string apiKey = Interaction.InputBox("Launcher API key for " + CurrentPcc() + ":", "LantaNex").Trim();
            if (apiKey.Length > 0 && !EnterApiKey(apiKey))
                Interaction.MsgBox("The launcher API did not accept this key; it was not saved.", MsgBoxStyle.Exclamation, "LantaNex");
        }

        private static string CurrentPcc()
        {
            string pcc = ApiKeyStore.Normalize(CoreHelper.Instance.CurrentPcc);
            return pcc.Length > 0 ? pcc : ApiKeyStore.UnboundPcc;
        }

        private static PccSession SessionFor(string pcc)
        {
            PccSession session;
            if (!Sessions.TryGetValue(pcc, out session))
                Sessions[pcc] = session = new PccSession { Pcc = pcc };
            return session;
        }

        /// <summary>One group per LauncherActionGroup; choosing an action sends its Command to the
        /// terminal. The key entry always comes last.</summary>
        private static void ShowMenu(List<LauncherActionGroup> groups)
        {
            List<MenuEntry> menu = new List<MenuEntry>();
            foreach (LauncherActionGroup group in groups)
            {
                MenuEntry entry = new MenuEntry(group.Group, null);
                foreach (LauncherAction action in group.Items)
                    entry.Items.Add(new MenuEntry(action.Label, () => CoreHelper.Instance.SendTerminalEntry(action.Command)));
                menu.Add(entry);
            }
            menu.Add(new MenuEntry("Enter API key...", AskForApiKey));
            button.Menu = menu;
        }
    }
}
