// Stand-in for the Smartpoint host: not the real terminal. It holds only the Travelport.Smartpoint
// types and members that the LantaNex plug-in calls, loads the plug-in DLL named on its command
// line, raises the ready event, shows the toolbar menu as text and prints each terminal entry.
using System;
using System.Collections.Generic;
using System.Reflection;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Helpers.Core;

namespace Travelport.Smartpoint.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SmartPointPluginAttribute : Attribute
    {
        public string Developer { get; set; }
        public string Company { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string Build { get; set; }
    }

    public abstract class HostPlugin
    {
        public abstract void Execute();
    }
}

namespace Travelport.Smartpoint.Helpers.Core
{
    public class CoreHelperEventArgs : EventArgs
    {
    }

    public class MenuEntry
    {
        public string Text;
        /// <summary>Runs when the entry is chosen; null for a group heading.</summary>
        public Action Click;
        public List<MenuEntry> Items = new List<MenuEntry>();

        public MenuEntry(string text, Action click)
        {
            Text = text;
            Click = click;
        }
    }

    public class ToolBarButton
    {
        private List<MenuEntry> menu = new List<MenuEntry>();
        public string Text;

        /// <summary>Setting the menu shows it at once.</summary>
        public List<MenuEntry> Menu
        {
            get { return menu; }
            set { menu = value; CoreHelper.Instance.ShowToolBar(); }
        }
    }

    public class CoreHelper
    {
        public static readonly CoreHelper Instance = new CoreHelper();
        public event EventHandler<CoreHelperEventArgs> OnSmartpointReady;
        /// <summary>The signed-on office; null while none is known.</summary>
        public string CurrentPcc;
        public readonly List<ToolBarButton> ToolBar = new List<ToolBarButton>();
        /// <summary>The entries that can be chosen, numbered as last shown.</summary>
        public List<MenuEntry> Choices = new List<MenuEntry>();
        private readonly object gate = new object();

        public ToolBarButton AddToolBarButton(string text)
        {
            ToolBarButton button = new ToolBarButton { Text = text };
            lock (gate) ToolBar.Add(button);
            return button;
        }

        public void SendTerminalEntry(string entry)
        {
            Console.WriteLine("TERMINAL> " + entry);
        }

        public void RaiseReady()
        {
            EventHandler<CoreHelperEventArgs> ready = OnSmartpointReady;
            if (ready != null) ready(this, new CoreHelperEventArgs());
        }

        /// <summary>Prints every button's menu, numbering the entries that can be chosen.</summary>
        public void ShowToolBar()
        {
            List<MenuEntry> choices = new List<MenuEntry>();
            lock (gate)
            {
                foreach (ToolBarButton button in ToolBar)
                {
                    Console.WriteLine("[" + button.Text + "]");
                    Print(button.Menu, "  ", choices);
                }
                Choices = choices;
            }
        }

        private static void Print(List<MenuEntry> entries, string indent, List<MenuEntry> choices)
        {
            foreach (MenuEntry e in entries)
            {
                if (e.Click != null) choices.Add(e);
                Console.WriteLine(indent + (e.Click != null ? choices.Count + ". " : "") + e.Text);
                Print(e.Items, indent + "  ", choices);
            }
        }
    }
}

namespace SmartpointStandIn
{
    public static class Program
    {
        /// <summary>Usage: Smartpoint.exe PLUGIN.dll [--pcc PCC]</summary>
        public static void Main(string[] args)
        {
            int p = Array.IndexOf(args, "--pcc");
            if (p >= 0 && p + 1 < args.Length) CoreHelper.Instance.CurrentPcc = args[p + 1];
            Load(args[0]);
            CoreHelper.Instance.RaiseReady();
            Console.WriteLine("Type a number to choose, an empty line to show the menu, q to quit.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "q")
            {
                List<MenuEntry> choices = CoreHelper.Instance.Choices;
                int n;
                if (int.TryParse(line.Trim(), out n) && n >= 1 && n <= choices.Count) choices[n - 1].Click();
                else CoreHelper.Instance.ShowToolBar();
            }
        }

        /// <summary>Creates and executes each HostPlugin subclass marked [SmartPointPlugin].</summary>
        public static void Load(string pluginPath)
        {
            foreach (Type type in Assembly.LoadFrom(pluginPath).GetTypes())
                if (type.IsSubclassOf(typeof(HostPlugin)) && type.IsDefined(typeof(SmartPointPluginAttribute), false))
                    ((HostPlugin)Activator.CreateInstance(type)).Execute();
        }
    }
}
