/*
 * Drives whole jobs of the tray application through a TrayApplicationContext started by Host, and
 * checks what a user or the system would see. That covers menu items, balloon text, open forms,
 * registry values, saved settings and the engine's level. Private fields are read by reflection,
 * and asynchronous results are awaited by pumping the message loop for up to ten seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LowVisionZoom.Tests
{
    // One test a job, through the tray context as Main builds it.
    public class AppTests
    {
        public AppTests() => Host.Reset();

        [Fact]
        public void FirstStartShowsMenuAndAbout_AndTheShowAboutSignalBringsItBack()
        {
            using var showAbout = new AutoResetEvent(false);
            using var context = Host.Start(showAbout: showAbout);
            // A fresh settings folder gives 14 trial days and exactly these eight items, in this
            // order.
            Assert.Equal(new[] { "Enabled", "Trial: 14 days left", "Buy license", "Enter license key", "Start with Windows", "About", "Check for updates", "Exit" },
                Host.Menu(context));

            // About is already open on first start; closing it first means only the signalled wait
            // handle can reopen it.
            Host.Open<AboutForm>()!.Close();
            showAbout.Set();
            Assert.True(Host.Pump(() => Host.Open<AboutForm>() is not null));
        }

        [Fact]
        public void StartWithWindowsThatCannotBeWrittenShowsTheBalloonAndStaysUnticked()
        {
            using var context = Host.Start();
            var item = Host.Item(context, "Start with Windows");
            // First run turns the option on, so this click turns it off before the key tree is
            // removed.
            item.PerformClick();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft", false);
            // A plain file where the key's folder goes makes Mono's registry write fail.
            string blocker = Environment.GetEnvironmentVariable("HOME") + "/.mono/registry/CurrentUser/software/microsoft";
            File.WriteAllText(blocker, "");
            try
            {
                // This click tries to turn it back on; after the failed write the item, the saved
                // setting and the balloon must all report it off.
                item.PerformClick();
                Assert.False(item.Checked);
                Assert.False(Settings.Load().StartOnStartup);
                Assert.Equal(Strings.Balloon_StartupFailed, Host.Tray(context).BalloonTipText);
            }
            finally
            {
                // Removed in finally so the blocking file cannot break registry writes in later
                // tests.
                File.Delete(blocker);
            }
        }

        [Fact]
        public void ZoomFollowsTheWheelAndKeys_AndDisablingResetsAndLetsTheWheelThrough()
        {
            using var context = Host.Start();
            var engine = Host.Field<ZoomEngine>(context, "_engine");
            try
            {
                // A wheel notch of 120 at 400,300 with the two keys held should give one step, to
                // 1.25.
                Input("key 0x11 down", "key 0x12 down", "wheel 120 400 300");
                Assert.True(Host.Pump(() => engine.Level == 1.25f));
                Input("key 0xBB down");
                Assert.True(Host.Pump(() => engine.Level == 1.25f * 1.25f));

                // Unticking Enabled resets the level at once. The same wheel input afterwards must
                // leave it at 1, and the pause gives that input time to arrive.
                Host.Item(context, "Enabled").PerformClick();
                Assert.Equal(1f, engine.Level);
                Input("wheel 120 400 300");
                Thread.Sleep(300);
                Assert.Equal(1f, engine.Level);
            }
            finally
            {
                // Released in finally so the held keys do not outlast a failed assertion.
                Input("key 0x11 up", "key 0x12 up");
            }
        }

        // Input for the stand-in's hooks, through the FIFO that the test command made.
        private static void Input(params string[] lines)
        {
            // FileMode.Open needs the FIFO to exist already. Each call writes one line per event
            // and closes it when the writer is disposed.
            using var fifo = new StreamWriter(new FileStream(Environment.GetEnvironmentVariable("WINHOST_INPUT")!, FileMode.Open, FileAccess.Write));
            foreach (var line in lines) fifo.WriteLine(line);
        }

        [Fact]
        public void ExpiredTrialShowsItsNoticeOnce_AndCapsTheZoom()
        {
            var settings = Settings.Load();
            // Twenty days back is past the 14-day trial, so startup must show the notice and cap
            // zoom at 2.
            settings.TrialStartUtc = DateTime.UtcNow.AddDays(-20);
            settings.SaveFileOnly();
            using (var context = Host.Start())
            {
                Assert.NotNull(Host.Open<TrialExpiredDialog>());
                Assert.Contains("Trial expired", Host.Menu(context));
                Assert.Equal(2f, Host.Field<ZoomEngine>(context, "_engine").MaxZoomLimit);
            }

            // Settings are not reset between the two starts, so the second start sees the notice
            // as already shown.
            Host.Open<TrialExpiredDialog>()!.Dispose();
            using (Host.Start())
            {
                Assert.Null(Host.Open<TrialExpiredDialog>());
            }
        }

        [Fact]
        public void ActivationLinkWithABadKeyIsRefused_AtStartAndWhenStagedBySecondLaunch()
        {
            using var activate = new AutoResetEvent(false);
            // The key passed at start is refused, and clicking the balloon is then set to open the
            // license dialog.
            using var context = Host.Start("XYZ", activate: activate);
            var tray = Host.Tray(context);
            Assert.Equal(Strings.License_Invalid, tray.BalloonTipText);
            Assert.Equal("OpenLicenseDialog", Host.Field<object>(context, "_balloonAction").ToString());

            // Cleared so the wait below can only succeed on a fresh refusal.
            tray.BalloonTipText = "";
            // Stages a key as a second launch would; the staged key must be consumed and the trial
            // left in place.
            LicenseService.StagePendingActivation("XYZ");
            activate.Set();
            Assert.True(Host.Pump(() => tray.BalloonTipText == Strings.License_Invalid));
            Assert.Null(LicenseService.TakePendingActivation());
            Assert.Contains("Trial: 14 days left", Host.Menu(context));
        }

        [Fact]
        public void LicenseDialogRefusesAnythingButAProductSignedKeyAndStaysOpen()
        {
            var settings = Settings.Load();
            var license = new LicenseService(settings);
            bool activated = false;
            license.Activated += () => activated = true;
            using var dialog = new LicenseDialog(license);
            dialog.Show();

            // Has two dot-separated base64 parts, so only the signature check can turn it down.
            string forged = Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "." + Convert.ToBase64String(new byte[256]);
            foreach (var (key, message) in new[] { (" ", Strings.License_EnterKey), ("abc.d!f", Strings.License_Invalid), (forged, Strings.License_Invalid) })
            {
                Host.Field<TextBox>(dialog, "_keyBox").Text = key;
                ((Button)dialog.AcceptButton).PerformClick();
                Assert.Equal(message, Host.Field<Label>(dialog, "_message").Text);
                Assert.True(dialog.Visible);
            }
            // None of the three keys may raise Activated or store a key.
            Assert.False(activated);
            Assert.Null(settings.LicenseKey);
        }

        [Fact]
        public void StartWithWindowsIsSavedOnFirstRun_AndFollowedByTheTrayAndAbout()
        {
            using var context = Host.Start();
            var about = Host.Open<AboutForm>()!;
            Host.Item(context, "About").PerformClick();
            // Choosing About again must reuse the open form rather than create a second one.
            Assert.Same(about, Assert.Single(Application.OpenForms.OfType<AboutForm>()));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(Host.RunKey)!.GetValue("LowVisionZoom"));

            var box = Host.Field<CheckBox>(about, "_startup");
            // Unticking in About must update the tray item, remove the Run value and save the
            // setting, clearing first-run too.
            box.Checked = false;
            Assert.False(Host.Item(context, "Start with Windows").Checked);
            Assert.Null(Registry.CurrentUser.OpenSubKey(Host.RunKey)!.GetValue("LowVisionZoom"));
            var settings = Settings.Load();
            Assert.False(settings.IsFirstRun || settings.StartOnStartup);

            Host.Item(context, "Start with Windows").PerformClick();
            Assert.True(box.Checked);
            Assert.True(Settings.Load().StartOnStartup);
        }

        [Fact]
        public void CheckForUpdatesShowsTheNewerVersion()
        {
            Host.Manifest("new.txt", "9.9.9\nhttps://lowvisionzoom.example/dl\n");
            using var context = Host.Start();
            var item = Host.Item(context, "Check for updates");
            string? shown = null;
            // The dialog is modal, so a timer inside its own loop inspects and closes it.
            Host.CloseWhenShown<UpdateDialog>(dialog => shown = dialog.Message);

            item.PerformClick();
            // The text changes before the check completes, so the click does not wait for the
            // network.
            Assert.Equal(Strings.Tray_CheckingForUpdates, item.Text);
            Assert.True(Host.Pump(() => shown is not null && item.Enabled));
            Assert.Equal("Version 9.9.9 is available.", shown);
            Assert.Equal(Strings.Tray_CheckForUpdates, item.Text);
            // The outcome is also written to diag.log in the settings folder.
            Assert.Contains("update check: update available 9.9.9", File.ReadAllText(Settings.Folder + "/diag.log"));
        }

        [Fact]
        public void DarkThemeColoursTheMenuAndWindows_AndLightRestoresTheSystemColours()
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            key.SetValue("AppsUseLightTheme", 0);
            using var context = Host.Start();
            var menu = Host.Tray(context).ContextMenuStrip;
            Assert.Equal(Color.FromArgb(32, 32, 32), menu.BackColor);
            Assert.Equal(Color.FromArgb(32, 32, 32), Host.Open<AboutForm>()!.BackColor);

            key.SetValue("AppsUseLightTheme", 1);
            // Applied directly after switching to light, so the test does not depend on the app
            // noticing the change.
            Theme.Apply(menu);
            Assert.Equal(SystemColors.ControlText, menu.ForeColor);
        }

        [Fact]
        public void ExitFromTheMenuOrASystemCloseRequestCleansUp()
        {
            using (var context = Host.Start())
            {
                Host.Item(context, "Exit").PerformClick();
                Assert.True(Host.Field<bool>(context, "_cleaned"));
                Assert.False(Host.Tray(context).Visible);
            }

            using (var context = Host.Start())
            {
                var window = Host.Field<NativeWindow>(context, "_shutdownWindow");
                var wndProc = typeof(NativeWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!;
                // The private shutdown window's protected WndProc is reached by reflection; the
                // message must trigger the same cleanup as Exit.
                wndProc.Invoke(window, new object[] { Message.Create(window.Handle, 0x0010, IntPtr.Zero, IntPtr.Zero) });
                Assert.True(Host.Field<bool>(context, "_cleaned"));
            }
        }
    }
}
