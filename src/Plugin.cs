/*
 * Smartpoint host plugin entry point: Execute installs the global exception handler, logs startup,
 * adds the launcher toolbar button and shows the cached menu, then subscribes so a background
 * refresh starts once Smartpoint reports ready.
 */
using System;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Helpers.Core;
using LantaNex.Common;

namespace LantaNex
{
    [SmartPointPlugin(
        Developer = "Sample Vendor",
        Company = "Sample Vendor Ltd",
        Description = "Lorrefen Agency unified Smartpoint launcher",
        Version = "1.00",
        Build = "000"
    )]
    public class Plugin : HostPlugin
    {
        public override void Execute()
        {
            // Runs first, so the handler is in place before the later setup steps.
            GlobalExceptionHandler.Install();
            DiagnosticLog.Info("LantaNex starting", new { version = "1.00" });

            ShellHelper.AddLauncherToolBarButton();
            ShellHelper.ShowCachedMenu();
            CoreHelper.Instance.OnSmartpointReady += OnSmartpointReady;
        }

        private void OnSmartpointReady(object sender, CoreHelperEventArgs e)
        {
            ShellHelper.RefreshInBackground();
        }
    }
}
