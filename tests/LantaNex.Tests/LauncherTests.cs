using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LantaNex.Common;
using SmartpointStandIn;
using Travelport.Smartpoint.Helpers.Core;
using Xunit;

namespace LantaNex.Tests
{
    public class LauncherTests : TestHome
    {
        [Fact]
        public void Start_ShowsCachedMenuLogsAndRefreshesOnReady()
        {
            CacheMenu("Cached", "Old entry", "OLD");
            Keyring().Set(Pcc, "lrf-demo-key", 0, "");

            Program.Load(typeof(Plugin).Assembly.Location);
            // Before any refresh the cached group shows, followed by the Enter API key... entry
            // that every menu here ends with.
            Assert.Equal("Cached:Old entry;Enter API key...", MenuText());
            Assert.Contains("INFO LantaNex starting {\"version\":\"1.00\"}", Log());

            // The host's ready event starts a refresh in the background, so the menu is polled
            // until the API's menu replaces the cached one.
            CoreHelper.Instance.RaiseReady();
            Assert.True(SpinWait.SpinUntil(() => MenuText() == DemoMenu, 10000));
        }

        [Fact]
        public void ErrorWithData_ReachesLogFile()
        {
            DiagnosticLog.Error("Boom", new InvalidOperationException("bad"), new { pcc = Pcc });

            // The data follows the message as JSON, then comes the exception's text in quotes.
            Assert.Contains(" ERROR Boom {\"pcc\":\"LRF1A\"} \"System.InvalidOperationException: bad\"", Log());
        }

        [Fact]
        public async Task Refresh_ShowsAndCachesOrgMenuAndSavesKeyWithOrg()
        {
            Keyring().Set(Pcc, "lrf-demo-key", 0, "");

            await ShellHelper.RefreshInBackground();

            Assert.Equal(DemoMenu, MenuText());
            ShellHelper.ShowCachedMenu();
            // Showing the cache again gives the same text, so the refresh also saved the menu.
            Assert.Equal(DemoMenu, MenuText());
            ApiKeyEntry saved = Keyring().Get(Pcc);
            // OrgId and OrgName come from the auth response and replace the 0 and the empty name
            // the key was set with.
            Assert.Equal(7, saved.OrgId);
            Assert.Equal("Lorrefen Agency", saved.OrgName);
        }

        [Fact]
        public void ChoosingAnEntry_SendsItsCommandToTheTerminal()
        {
            CacheMenu("Cached", "Queue count", "QCA");
            ShellHelper.ShowCachedMenu();

            Choose("Queue count");

            // Terminal holds the console output that TestHome redirects, so the chosen command
            // shows up there.
            Assert.Contains("TERMINAL> QCA", Terminal.ToString());
        }

        [Fact]
        public async Task Refresh_RecoversFromRefusedKeyAndToken_AndKeepsCacheWhenApiDown()
        {
            // A refused key is dropped and the next candidate used.
            Keyring().Set(Pcc, "wrong-key", 0, "");
            Keyring().Set("OTHER", "lrf-north-key", 8, "Lorrefen North");
            await ShellHelper.RefreshInBackground();
            Assert.Equal("North desk:Sign-on status;Enter API key...", MenuText());
            // After wrong-key is refused, the other saved key is tried, and once it is accepted it
            // is saved for Pcc too.
            Assert.Equal("lrf-north-key", Keyring().Get(Pcc).ApiKey);
            Assert.DoesNotContain("wrong-key", Keyring().CandidateKeys());

            // A refused token is reset and the login redone.
            PccSession session = ShellHelper.Sessions[Pcc];
            session.Token = "stale";
            session.HttpClient = new ApiHttpClient(ShellHelper.ApiUrl, "stale");
            session.LauncherActions.Clear();
            await ShellHelper.RefreshInBackground();
            Assert.NotEqual("stale", session.Token);
            Assert.Single(session.LauncherActions);

            // The API down: the cached menu stays, and the log says why.
            ShellHelper.Sessions.Clear();
            // With the sessions cleared, the refresh must log in again, which fails once the
            // listener is closed.
            Api.Stop();
            ShellHelper.ShowCachedMenu();
            await ShellHelper.RefreshInBackground();
            Assert.Equal("North desk:Sign-on status;Enter API key...", MenuText());
            Assert.Contains("ShellHelper.Refresh failed, cached menu kept", Log());
        }

        [Fact]
        public void EnterApiKey_SavesAcceptedKeyForPccAndRefreshes()
        {
            Assert.True(ShellHelper.EnterApiKey("lrf-demo-key"));

            Assert.Equal("Lorrefen Agency", Keyring().Get(Pcc).OrgName);
            Assert.True(SpinWait.SpinUntil(() => MenuText() == DemoMenu, 10000));
        }

        [Fact]
        public async Task EnterApiKey_BeforePccKnown_BindsToPccAtFirstRefresh()
        {
            CoreHelper.Instance.CurrentPcc = null;
            Assert.True(ShellHelper.EnterApiKey("lrf-demo-key"));
            // With no PCC known, the accepted key goes under the sentinel.
            Assert.Equal("lrf-demo-key", Keyring().Get(ApiKeyStore.UnboundPcc).ApiKey);

            CoreHelper.Instance.CurrentPcc = Pcc;
            await ShellHelper.RefreshInBackground();

            Assert.Equal("lrf-demo-key", Keyring().Get(Pcc).ApiKey);
            Assert.Null(Keyring().Get(ApiKeyStore.UnboundPcc));
        }

        [Fact]
        public void EnterApiKey_RefusedKeyIsNotSaved()
        {
            Assert.False(ShellHelper.EnterApiKey("unknown-key"));

            Assert.False(Keyring().HasAnyKey);
            Assert.False(File.Exists(ApiKeyStore.PathFor("launcher_menu.json")));
        }
    }
}
