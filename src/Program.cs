/*
 * Keeps one running instance per user session: a named mutex marks the first launch, which runs
 * the tray context with two named auto-reset events to wait on. A later launch signals one of
 * those events and exits. After an activation link it stages the key and sets Activate; otherwise
 * it sets ShowAbout.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LowVisionZoom
{
    internal static class Program
    {
        /// <summary>
        /// Everything after this prefix is URL-unescaped into the key, so %2B becomes +; the prefix
        /// itself is matched without regard to case.
        /// </summary>
        private const string ActivationPrefix = "lowvisionzoom://activate?key=";

        [STAThread]
        private static void Main(string[] args)
        {
            // A purchase page's link hands the key over as the first argument.
            string? key = args.Length > 0 && args[0].StartsWith(ActivationPrefix, StringComparison.OrdinalIgnoreCase)
                ? Uri.UnescapeDataString(args[0].Substring(ActivationPrefix.Length))
                : null;

            // first is true only in the process that created the mutex; any later launch sees it
            // already exists.
            using var instance = new Mutex(true, @"Local\LowVisionZoom.Instance", out bool first);
            using var showAbout = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LowVisionZoom.ShowAbout");
            // Auto-reset, so each signal is consumed by the one wait it releases.
            using var activate = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LowVisionZoom.Activate");

            // A second launch hands its work to the running instance and leaves.
            if (!first)
            {
                if (key is not null)
                {
                    LicenseService.StagePendingActivation(key);
                    activate.Set();
                }
                else
                {
                    showAbout.Set();
                }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApplicationContext(Settings.Load(), showAbout, activate, key));
        }
    }
}
