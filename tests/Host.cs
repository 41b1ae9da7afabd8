/*
 * Puts the application into a known state and starts its tray context with the same inputs startup
 * passes. It also reads private fields by reflection. Pump and CloseWhenShown keep the message
 * loop turning on the test thread, so timers, posted continuations and modal dialogs make
 * progress. Manifest writes a file for the local web server and points UpdateService at it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LowVisionZoom.Tests
{
    // Starts the tray context as Main does, in the fresh HOME that the test command gives.
    internal static class Host
    {
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void Reset()
        {
            // Disposes a copy of the list, since disposing removes forms from OpenForms during
            // enumeration.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            if (Directory.Exists(Settings.Folder)) Directory.Delete(Settings.Folder, true);
            // With false, a missing tree is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft", false);
        }

        public static TrayApplicationContext Start(string? key = null, WaitHandle? showAbout = null, WaitHandle? activate = null)
        {
            // Main builds the context before Application.Run; its first control installs this.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return new TrayApplicationContext(Settings.Load(), showAbout, activate, key);
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

        public static NotifyIcon Tray(TrayApplicationContext context) => Field<NotifyIcon>(context, "_tray");

        public static string[] Menu(TrayApplicationContext context) =>
            Tray(context).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();

        public static ToolStripMenuItem Item(TrayApplicationContext context, string text) =>
            Tray(context).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

        public static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault();

        public static bool Pump(Func<bool> done)
        {
            // Runs DoEvents every 10 ms until the condition holds or ten seconds pass. The final
            // check lets a last-moment success still count.
            for (var until = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < until; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
            return done();
        }

        // Inspects and closes the next modal T from inside its own message loop.
        public static void CloseWhenShown<T>(Action<T> inspect) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // Ticks before the form opens just return. The timer is disposed first so inspect
                // and close happen once.
                if (Open<T>() is not { } form) return;
                timer.Dispose();
                inspect(form);
                form.Close();
            };
            timer.Start();
        }

        // Points the update check at a manifest that the test command serves from HOME/www.
        public static void Manifest(string name, string? body = null)
        {
            if (body is not null) File.WriteAllText(Environment.GetEnvironmentVariable("HOME") + "/www/" + name, body);
            // With a null body only the address changes, so a test can ask for a file that was
            // never written.
            Environment.SetEnvironmentVariable("LOWVISIONZOOM_UPDATE_URL", "http://127.0.0.1:38517/" + name);
        }
    }
}
