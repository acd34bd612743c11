using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LantaNex.Common;
using LauncherApiStandIn;
using Travelport.Smartpoint.Helpers.Core;
using Xunit;

// The plug-in, the keyring and the host keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaNex.Tests
{
    /// <summary>
    /// Each test gets its own LocalApplicationData, a fresh launcher button for the signed-on PCC
    /// LRF1A, the launcher API stand-in at the configured launcher_api_url and the terminal's output.
    /// </summary>
    public abstract class TestHome : IDisposable
    {
        protected const string Pcc = "LRF1A";
        protected const string DemoMenu = "Queues:Queue count,Open queue 10;Fares:Fare display LON-NYC;Enter API key...";
        /// <summary>
        /// Listens on the port of ShellHelper.ApiUrl so the plug-in's requests reach it. The data
        /// file is found relative to the working directory and is read here, before the constructor
        /// body runs.
        /// </summary>
        internal readonly LauncherApiServer Api = new LauncherApiServer(new Uri(ShellHelper.ApiUrl).Port, "launcher_api.json");
        protected readonly StringWriter Terminal = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly string home = Path.Combine(Path.GetTempPath(), "lantanex-" + Guid.NewGuid().ToString("N"));

        protected TestHome()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            ShellHelper.Sessions.Clear();
            CoreHelper.Instance.CurrentPcc = Pcc;
            // Menu() takes the last toolbar button, so it relies on this button being the newest
            // one.
            ShellHelper.AddLauncherToolBarButton();
            Api.Start();
            Console.SetOut(Terminal);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Api.Stop();
            Directory.Delete(home, true);
        }

        internal static ApiKeyStore Keyring()
        {
            return new ApiKeyStore(ShellHelper.ApiUrl);
        }

        protected static string Log()
        {
            string path = ApiKeyStore.PathFor("lantanex.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        protected static void CacheMenu(string group, string label, string command)
        {
            // The JSON is built by concatenation without escaping, so the arguments must not hold
            // quotes or backslashes.
            File.WriteAllText(ApiKeyStore.PathFor("launcher_menu.json"),
                "[{\"Group\":\"" + group + "\",\"Items\":[{\"Label\":\"" + label + "\",\"Command\":\"" + command + "\"}]}]");
        }

        private static List<MenuEntry> Menu()
        {
            return CoreHelper.Instance.ToolBar.Last().Menu;
        }

        /// <summary>The launcher menu as "Group:Label,Label;Group:Label;Entry".</summary>
        protected static string MenuText()
        {
            // A group with items gives "Queues:Queue count,Open queue 10", and an entry without
            // items gives just its text, as with "Enter API key...".
            return string.Join(";", Menu().Select(e => e.Items.Count == 0 ? e.Text
                : e.Text + ":" + string.Join(",", e.Items.Select(i => i.Text))));
        }

        protected static void Choose(string label)
        {
            // Sub-items are searched before top-level entries, and First throws when no entry has
            // the label.
            Menu().SelectMany(e => e.Items).Concat(Menu()).First(e => e.Text == label).Click();
        }
    }
}
