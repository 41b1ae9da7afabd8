/*
 * Runs a screen magnifier from the notification area. The constructor wires a zoom engine to mouse
 * and keyboard hooks, a license service, a shutdown window and a tray icon with its menu, then
 * picks at most one startup window or balloon. Two optional wait handles let another process ask
 * for the About window or for a staged activation; their thread-pool callbacks post onto the UI
 * context captured at construction. One shared balloon plus _balloonAction decides what a balloon
 * click does, so every balloon sets both. Cleanup runs once, guarded by _cleaned, from exit, a
 * system close, ApplicationExit or Dispose, and posted callbacks check _cleaned before touching
 * the tray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LowVisionZoom
{
    public sealed class TrayApplicationContext : ApplicationContext
    {
        private readonly Settings _settings;
        private readonly ZoomEngine _engine;
        private readonly LicenseService _license;
        private readonly MouseHook _mouseHook;
        private readonly KeyboardHook _keyboardHook;
        private readonly ShutdownWindow _shutdownWindow;
        private readonly NotifyIcon _tray;
        private readonly ToolStripMenuItem _enableItem;
        private readonly ToolStripMenuItem _startupItem;
        private readonly ToolStripMenuItem _licenseStatusItem;
        private readonly ToolStripMenuItem _buyItem;
        private readonly ToolStripMenuItem _enterKeyItem;
        private readonly ToolStripSeparator _licenseSeparator;
        private readonly UpdateService _updateService = new UpdateService();
        /// <summary>
        /// What the next click on the tray balloon does. The icon has one balloon and one click
        /// event shared by every message, so each ShowBalloonTip call sets this first.
        /// </summary>
        private BalloonAction _balloonAction = BalloonAction.None;
        /// <summary>
        /// UI-thread context captured in the constructor. Thread-pool and system-event callbacks
        /// post through it, and the ?. skips them when no context was current.
        /// </summary>
        private readonly SynchronizationContext? _sync;
        private readonly RegisteredWaitHandle? _showAboutWait;
        private readonly RegisteredWaitHandle? _activateWait;
        private AboutForm? _aboutForm;
        private TrialExpiredDialog? _trialExpiredForm;
        /// <summary>
        /// Set once by Cleanup. It stops a second teardown and keeps posted or late callbacks away
        /// from disposed tray objects.
        /// </summary>
        private bool _cleaned;
        /// <summary>
        /// MinValue makes the first zoom-limit balloon show at once, because its distance from now
        /// is far more than an hour.
        /// </summary>
        private DateTime _lastLimitNagUtc = DateTime.MinValue;

        public TrayApplicationContext(Settings settings, WaitHandle? showAboutSignal = null, WaitHandle? activateSignal = null, string? pendingActivationKey = null)
        {
            _settings = settings;
            _engine = new ZoomEngine();
            _engine.Unavailable += OnEngineUnavailable;
            _engine.ZoomLimitHit += OnZoomLimitHit;
            _mouseHook = new MouseHook(_engine);
            _keyboardHook = new KeyboardHook(_engine);
            _shutdownWindow = new ShutdownWindow();
            _shutdownWindow.CloseRequested += OnSystemCloseRequested;
            _license = new LicenseService(settings);
            _license.Activated += OnLicenseActivated;
            // The zoom cap comes from the license and is refreshed in OnLicenseActivated.
            _engine.MaxZoomLimit = _license.MaxZoomAllowed;

            _enableItem = new ToolStripMenuItem(Strings.Tray_Enabled, null, OnToggleEnabled)
            {
                Checked = true,
                CheckOnClick = true
            };

            _startupItem = new ToolStripMenuItem(Strings.Tray_StartWithWindows, null, OnToggleStartup)
            {
                Checked = _settings.StartOnStartup,
                CheckOnClick = true
            };

            // The disabled item serves as a read-only status line, and its text is read only here.
            _licenseStatusItem = new ToolStripMenuItem(_license.StatusText) { Enabled = false };
            _buyItem = new ToolStripMenuItem(Strings.Common_BuyLicense, null, OnBuyLicense);
            _enterKeyItem = new ToolStripMenuItem(Strings.Common_EnterLicenseKey, null, OnEnterLicenseKey);
            // These four items are kept as fields so OnLicenseActivated can remove them from the
            // menu by reference.
            _licenseSeparator = new ToolStripSeparator();

            // The license block shows only while unlicensed.
            var menu = BuildTrayMenu(_enableItem, _startupItem,
                _license.IsLicensed ? null : (_licenseStatusItem, _buyItem, _enterKeyItem, _licenseSeparator),
                OnAbout, OnCheckForUpdates, OnExit);

            // Captured on the constructing UI thread, so the wait callbacks and the preference
            // handler below can get back onto it.
            _sync = SynchronizationContext.Current;

            _tray = new NotifyIcon
            {
                Icon = IconFactory.GetTrayIcon(enabled: true),
                Text = Strings.Tray_TooltipReady,
                Visible = true,
                ContextMenuStrip = menu
            };
            _tray.DoubleClick += OnTrayDoubleClick;
            _tray.BalloonTipClicked += OnBalloonTipClicked;

            // Each hook installs on its own. The app stays usable with either one, and zooming is
            // switched off only when both fail.
            bool mouseHooked = _mouseHook.Install();
            bool keyboardHooked = _keyboardHook.Install();
            bool anyInputHooked = mouseHooked || keyboardHooked;

            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

            // Covers exits that don't pass through OnExit or OnSystemCloseRequested; the _cleaned
            // guard makes a repeated Cleanup do nothing.
            Application.ApplicationExit += (_, _) => Cleanup();

            // Wire up the optional "show About" signal. The second instance
            // (which exits immediately after signalling) triggers this.
            if (showAboutSignal is not null)
            {
                // Because executeOnlyOnce is false, every signal of the handle shows About again
                // until Cleanup unregisters the wait.
                _showAboutWait = ThreadPool.RegisterWaitForSingleObject(
                    showAboutSignal,
                    (_, _) =>
                    {
                        _sync?.Post(_ =>
                        {
                            // A signal can arrive after Cleanup has disposed the tray, so the
                            // posted work returns without acting.
                            if (_cleaned) return;
                            ShowAbout();
                        }, null);
                    },
                    state: null,
                    millisecondsTimeOutInterval: Timeout.Infinite,
                    executeOnlyOnce: false);
            }

            // Wire up the protocol activation signal, raised by a second instance that was launched to handle a protocol activation.
            if (activateSignal is not null)
            {
                _activateWait = ThreadPool.RegisterWaitForSingleObject(
                    activateSignal,
                    (_, _) =>
                    {
                        _sync?.Post(_ =>
                        {
                            if (_cleaned) return;
                            // Pick up the activation staged by the second instance, if any.
                            var key = LicenseService.TakePendingActivation();
                            // A null key means nothing was staged, and the signal is ignored.
                            if (key != null) ActivateFromProtocol(key);
                        }, null);
                    },
                    state: null,
                    millisecondsTimeOutInterval: Timeout.Infinite,
                    executeOnlyOnce: false);
            }

            // With neither hook installed, zooming can't be triggered. The engine is turned off,
            // the Enabled item is locked unchecked, and the icon, tooltip and balloon say why.
            if (!anyInputHooked)
            {
                _engine.IsEnabled = false;
                _enableItem.Checked = false;
                _enableItem.Enabled = false;
                _tray.Icon = IconFactory.GetTrayIcon(enabled: false);
                _tray.Text = Strings.Tray_TooltipHooksFailed;
                _tray.BalloonTipTitle = "Low Vision Zoom";
                _tray.BalloonTipText = Strings.Balloon_HooksFailed;
                // None, because a click has nothing useful to open here.
                _balloonAction = BalloonAction.None;
                _tray.ShowBalloonTip(4000);
            }
            else if (!mouseHooked || !keyboardHooked)
            {
                _tray.BalloonTipTitle = "Low Vision Zoom";
                // Only one hook failed. If mouseHooked is true, the keyboard hook is the failed
                // one, so the keyboard message is shown; otherwise the mouse message is.
                _tray.BalloonTipText = mouseHooked
                    ? Strings.Balloon_KeyboardHookFailed
                    : Strings.Balloon_MouseHookFailed;
                _balloonAction = BalloonAction.None;
                _tray.ShowBalloonTip(4000);
            }

            // Persist the default for "start with Windows" the first time the app runs, so the
            // stored value always matches the checkbox in the tray menu.
            if (_settings.IsFirstRun)
            {
                _settings.Save();
                // Re-reading the setting after Save makes the checkbox show the value as stored.
                _startupItem.Checked = _settings.StartOnStartup;
            }

            // A trial that has run out opens its own notice window, once per expiry.
            bool showExpired = !_license.IsLicensed && _license.IsTrialExpired && !_settings.TrialExpiredDialogShown;

            // A protocol activation takes priority over every startup window.
            if (pendingActivationKey is not null)
            {
                // Exactly one branch of this chain runs, so at most one startup window or balloon
                // appears.
                ActivateFromProtocol(pendingActivationKey);
            }
            else if (showExpired)
            {
                // The flag is saved before the notice opens, so it won't come back on a later
                // start even if this run ends while the notice is open.
                _settings.TrialExpiredDialogShown = true;
                _settings.SaveFileOnly();
                ShowTrialExpired();
            }
            else if (_settings.IsFirstRun || !_settings.StartOnStartup)
            {
                // About opens on the first run or whenever start-with-Windows is off.
                ShowAbout();
            }
            else if (anyInputHooked)
            {
                // Running silently with "start with Windows" on: say once, here, how to get at
                // the app. From three days on this one is the trial-ending notice instead.
                bool trialReminder = _license.IsTrialExpired
                    || (!_license.IsLicensed && _license.TrialDaysRemaining <= 3);
                // trialReminder is true when the trial has expired, or when the app is unlicensed
                // with three days or fewer left. For example, 3 days left gives the trial-ending
                // text and 4 gives the how-to text. The expired text is tested first, so it wins.
                _tray.BalloonTipTitle = Strings.Balloon_RunningTitle;
                _tray.BalloonTipText = _license.IsTrialExpired
                    ? Strings.Balloon_TrialExpired
                    : trialReminder
                        ? Strings.Balloon_TrialEnding(_license.StatusText)
                        : Strings.Balloon_HowToZoom;
                // Trial balloons click through to the license dialog; the plain one opens About.
                _balloonAction = trialReminder ? BalloonAction.OpenLicenseDialog : BalloonAction.ShowAbout;
                _tray.ShowBalloonTip(4000);
            }
        }

        /// <summary>
        /// Builds the tray menu from the given items. Returns a new menu the caller owns.
        /// </summary>
        internal static ContextMenuStrip BuildTrayMenu(ToolStripMenuItem enableItem,
            ToolStripMenuItem startupItem,
            (ToolStripMenuItem Status, ToolStripMenuItem Buy, ToolStripMenuItem Enter, ToolStripSeparator Separator)? licenseItems,
            EventHandler? onAbout = null, EventHandler? onCheckForUpdates = null, EventHandler? onExit = null)
        {
            var menu = new ContextMenuStrip();
            // The menu is not mirrored for right-to-left languages unless told so explicitly.
            if (Strings.IsRightToLeft)
            {
                // Sets the menu's text direction from Strings.IsRightToLeft.
                menu.RightToLeft = RightToLeft.Yes;
            }

            // Enabled is a state, not a command: it sits apart from actions with a separator.
            menu.Items.Add(enableItem);
            menu.Items.Add(new ToolStripSeparator());

            // A null tuple (licensed at start) skips the block. The positional pattern
            // deconstructs the nullable tuple only when it has a value.
            if (licenseItems is var (licenseStatus, buy, enter, separator))
            {
                menu.Items.Add(licenseStatus);
                menu.Items.Add(buy);
                menu.Items.Add(enter);
                menu.Items.Add(separator);
            }

            menu.Items.Add(startupItem);
            menu.Items.Add(new ToolStripMenuItem(Strings.Tray_About, null, onAbout));
            menu.Items.Add(new ToolStripMenuItem(Strings.Tray_CheckForUpdates, null, onCheckForUpdates));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(Strings.Tray_Exit, null, onExit));

            // Pad the menu and its items so items aren't flush against the menu edges.
            menu.Padding = new Padding(4, 6, 4, 6);
            // The type test skips separators, so only menu items, license items included, get the
            // wider padding.
            foreach (ToolStripItem item in menu.Items)
            {
                if (item is ToolStripMenuItem)
                {
                    item.Padding = new Padding(8, 7, 24, 7);
                }
            }

            // Reapplied on every opening so a theme change since the last open is picked up; the
            // call below themes the menu at once.
            menu.Opening += (_, _) => Theme.Apply(menu);

            Theme.Apply(menu);

            return menu;
        }

        private void OnEnterLicenseKey(object? sender, EventArgs e)
        {
            using var dlg = new LicenseDialog(_license);
            dlg.ShowDialog();
        }

        private void OnBuyLicense(object? sender, EventArgs e)
        {
            try
            {
                // The shell opens the purchase URL with the default handler. Any failure is
                // swallowed, so the click then does nothing visible.
                Process.Start(new ProcessStartInfo(LicenseService.GetPurchaseUrl("app-menu", true)) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void OnBalloonTipClicked(object? sender, EventArgs e)
        {
            if (_cleaned) return;

            // With None no case matches, so the click does nothing.
            switch (_balloonAction)
            {
                case BalloonAction.OpenLicenseDialog:
                    OnEnterLicenseKey(sender, e);
                    break;

                case BalloonAction.ShowAbout:
                    ShowAbout();
                    break;
            }
        }

        private void ActivateFromProtocol(string key)
        {
            // Failure is reported in a balloon; success is the Activated event's job,
            // so there is no second announcement here.
            if (_license.TryActivate(key, out var message))
            {
                return;
            }

            _tray.BalloonTipTitle = "Low Vision Zoom";
            _tray.BalloonTipText = message;
            // Clicking the failure balloon opens the key dialog for a manual retry.
            _balloonAction = BalloonAction.OpenLicenseDialog;
            _tray.ShowBalloonTip(4000);
        }

        private void OnLicenseActivated()
        {
            // The raised zoom cap applies to the running engine at once.
            _engine.MaxZoomLimit = _license.MaxZoomAllowed;

            var menu = _tray.ContextMenuStrip;
            if (menu is not null)
            {
                // Only the four license entries are removed, by reference; the rest of the menu
                // stays.
                menu.Items.Remove(_licenseStatusItem);
                menu.Items.Remove(_buyItem);
                menu.Items.Remove(_enterKeyItem);
                menu.Items.Remove(_licenseSeparator);
            }

            _tray.BalloonTipTitle = "Low Vision Zoom";
            _tray.BalloonTipText = Strings.Balloon_LicenseActivated;
            _balloonAction = BalloonAction.None;
            _tray.ShowBalloonTip(4000);
        }

        private void OnZoomLimitHit()
        {
            // One balloon an hour is enough to keep the option discoverable without
            // pestering anyone mid-use.
            if ((DateTime.UtcNow - _lastLimitNagUtc).TotalHours < 1)
            {
                // Inside the hour window: a limit hit at 10:00 shows a balloon, hits until 10:59
                // return here, and the next balloon can show from 11:00.
                return;
            }
            // The timestamp moves only when a balloon is actually shown.
            _lastLimitNagUtc = DateTime.UtcNow;

            _tray.BalloonTipTitle = Strings.Balloon_ZoomLimitTitle;
            _tray.BalloonTipText = Strings.Balloon_ZoomLimitBody;
            _balloonAction = BalloonAction.OpenLicenseDialog;
            _tray.ShowBalloonTip(4000);
        }

        private void OnToggleEnabled(object? sender, EventArgs e)
        {
            // CheckOnClick has already flipped Checked before Click fires, so it holds the new
            // state.
            SetEnabled(_enableItem.Checked);
        }

        private void OnTrayDoubleClick(object? sender, EventArgs e)
        {
            // Double-click does nothing while the magnifier is unavailable or no hook is
            // installed, the same states in which the Enabled item is locked.
            if (!_engine.IsAvailable || (!_mouseHook.IsInstalled && !_keyboardHook.IsInstalled)) return;
            bool newState = !_engine.IsEnabled;
            // Setting Checked in code doesn't raise Click, so OnToggleEnabled isn't re-entered.
            _enableItem.Checked = newState;
            SetEnabled(newState);
        }

        private void SetEnabled(bool enabled)
        {
            _engine.IsEnabled = enabled;
            // The icon looks enabled only if the engine is also available, but the tooltip follows
            // the requested state alone.
            _tray.Icon = IconFactory.GetTrayIcon(enabled && _engine.IsAvailable);
            _tray.Text = enabled ? Strings.Tray_TooltipReady : Strings.Tray_TooltipDisabled;
        }

        private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            // Only colour, visual-style and general changes can affect the icon's look, so all
            // other categories return early.
            if (e.Category != UserPreferenceCategory.Color
                && e.Category != UserPreferenceCategory.VisualStyle
                && e.Category != UserPreferenceCategory.General) return;

            // Posted to the UI thread, and skipped once Cleanup has run.
            _sync?.Post(_ =>
            {
                if (_cleaned) return;
                _tray.Icon = IconFactory.GetTrayIcon(_engine.IsEnabled && _engine.IsAvailable);
            }, null);
        }

        private void OnToggleStartup(object? sender, EventArgs e)
        {
            SetStartOnStartup(_startupItem.Checked);
        }

        private void SetStartOnStartup(bool value)
        {
            // The tray checkbox and the About form both pass through here. After Save, the stored
            // value is read back and both controls show it. For example, a request for true that
            // is stored as false unchecks the box and raises the startup-failed balloon.
            _settings.StartOnStartup = value;
            _settings.Save();
            bool actual = _settings.StartOnStartup;

            if (_startupItem.Checked != actual)
            {
                _startupItem.Checked = actual;
            }

            // Keeps an open About form's own toggle in step with the stored value.
            _aboutForm?.SetStartOnStartup(actual);

            // Only a failed turn-on is reported; a failed turn-off shows no balloon.
            if (value && !actual)
            {
                _tray.BalloonTipTitle = "Low Vision Zoom";
                _tray.BalloonTipText = Strings.Balloon_StartupFailed;
                _balloonAction = BalloonAction.None;
                _tray.ShowBalloonTip(4000);
            }
        }

        private void OnAbout(object? sender, EventArgs e)
        {
            ShowAbout();
        }

        private void ShowAbout()
        {
            // If the window is already open, just bring it forward instead of stacking duplicates.
            if (_aboutForm is not null && !_aboutForm.IsDisposed)
            {
                // Brings the open About form forward and returns.
                _aboutForm.Activate();
                return;
            }

            // The About checkbox goes through SetStartOnStartup, the same path as the tray item.
            _aboutForm = new AboutForm(_settings.StartOnStartup, _license);
            _aboutForm.StartOnStartupChanged += SetStartOnStartup;
            // Clearing the field on close lets the next ShowAbout build a fresh form.
            _aboutForm.FormClosed += (_, _) => _aboutForm = null;
            _aboutForm.Show();
            _aboutForm.Activate();
        }

        private void ShowTrialExpired()
        {
            // Already open: bring it forward instead of stacking duplicates, matching ShowAbout above.
            if (_trialExpiredForm is not null && !_trialExpiredForm.IsDisposed)
            {
                _trialExpiredForm.Activate();
                return;
            }

            _trialExpiredForm = new TrialExpiredDialog(_license);
            _trialExpiredForm.FormClosed += (_, _) => _trialExpiredForm = null;
            _trialExpiredForm.Show();
            _trialExpiredForm.Activate();
        }

        private async void OnCheckForUpdates(object? sender, EventArgs e)
        {
            // Works only when raised by a menu item, because that item is reused to show progress.
            if (sender is not ToolStripMenuItem item) return;

            string originalText = item.Text ?? Strings.Tray_CheckForUpdates;
            // Disabled while the check runs, so repeated clicks can't start overlapping checks.
            item.Enabled = false;
            item.Text = Strings.Tray_CheckingForUpdates;

            try
            {
                var result = await _updateService.CheckAsync();
                // Any outcome other than the two named ones is logged as a failure with its
                // reason.
                Diag.Log(result.Outcome switch
                {
                    UpdateOutcome.UpToDate => "update check: up-to-date",
                    UpdateOutcome.UpdateAvailable => $"update check: update available {result.Info?.Version}",
                    _ => $"update check failed: {result.FailureReason}"
                });
                // If Cleanup ran during the await, no dialog is shown.
                if (_cleaned) return;

                using var dialog = new UpdateDialog(result);
                dialog.ShowDialog();
            }
            catch
            {
                // Never let an update check failure bubble up through the tray message loop.
            }
            finally
            {
                // The item is restored only while the tray still exists.
                if (!_cleaned && !item.IsDisposed)
                {
                    item.Text = originalText;
                    item.Enabled = true;
                }
            }
        }

        private void OnEngineUnavailable()
        {
            // Once the engine reports the magnifier unusable, the Enabled item is locked for the
            // rest of the run, and the IsAvailable check in OnTrayDoubleClick blocks double-click
            // as well.
            _tray.Icon = IconFactory.GetTrayIcon(enabled: false);
            _tray.Text = Strings.Tray_TooltipMagUnavailable;
            _tray.BalloonTipTitle = "Low Vision Zoom";
            _tray.BalloonTipText = Strings.Balloon_MagUnavailable;
            _balloonAction = BalloonAction.None;
            _tray.ShowBalloonTip(4000);
            _enableItem.Checked = false;
            _enableItem.Enabled = false;
        }

        private void OnExit(object? sender, EventArgs e)
        {
            // Cleanup runs before the message loop ends, so the zoom is reset first.
            Cleanup();
            ExitThread();
        }

        private void OnSystemCloseRequested()
        {
            // Raised by the ShutdownWindow when Windows asks the app to close (installer or session end).
            // Cleanup() before Exit, so the magnification is reset and released.
            Diag.Log("close requested by Windows (installer/session end) — exiting cleanly");
            Cleanup();
            Application.Exit();
        }

        private void Cleanup()
        {
            // Order matters. Events and waits are dropped first so no new callbacks start. The
            // zoom is reset while the engine still exists, and the hooks are disposed before the
            // engine they were built on. Then the transform is set back to scale 1 with no offset,
            // the magnification API is uninitialized, and the tray icon goes last. Each fragile
            // step sits in its own try, so one failure doesn't stop the rest.
            if (_cleaned) return;
            _cleaned = true;

            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

            try { _showAboutWait?.Unregister(null); } catch { }
            try { _activateWait?.Unregister(null); } catch { }

            _license.Activated -= OnLicenseActivated;

            _engine.ZoomLimitHit -= OnZoomLimitHit;
            // Reset the zoom before disposing the engine.
            try { _engine.ResetInstant(); } catch { }

            _mouseHook.Dispose();
            _keyboardHook.Dispose();
            _engine.Dispose();
            _shutdownWindow.CloseRequested -= OnSystemCloseRequested;
            try { _shutdownWindow.Dispose(); } catch { }
            try { NativeMethods.MagSetFullscreenTransform(1.0f, 0, 0); } catch { }
            try { NativeMethods.MagUninitialize(); } catch { }
            // Hiding before Dispose takes the icon out of the notification area at once.
            _tray.Visible = false;
            _tray.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // Teardown runs only on the managed-dispose path.
            if (disposing)
            {
                Cleanup();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// What a balloon click opens, and it is set along with each balloon.
        /// </summary>
        private enum BalloonAction
        {
            None,
            OpenLicenseDialog,
            ShowAbout
        }
    }
}
