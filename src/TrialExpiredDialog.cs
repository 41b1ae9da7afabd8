/*
 * Shows a fixed-size notice once the trial has ended, with Buy, Enter key and Not now buttons. It
 * subscribes to the license service's Activated event in the constructor and unsubscribes when
 * closed. Both the key path and the event can close it: _keyDialogOpen makes the event handler
 * yield while the nested key dialog runs, and OnEnterKey then closes the notice if a license is
 * active. Theme and icon are reapplied after system colour or style changes, through a handler
 * registered once the window handle exists.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LowVisionZoom
{
    // The window that opens when the trial runs out: a plain notice with the options to buy
    // a license or enter a key. It closes itself once a license is activated.
    public sealed class TrialExpiredDialog : Form
    {
        private readonly LicenseService _license;
        /// <summary>
        /// The form owns both fonts and disposes them in Dispose.
        /// </summary>
        private readonly Font _baseFont = new Font("Segoe UI", 9.0f);
        private readonly Font _headlineFont = new Font("Segoe UI", 12.0f, FontStyle.Bold);
        /// <summary>
        /// True only while the key dialog from OnEnterKey is open; OnLicenseActivated reads it.
        /// </summary>
        private bool _keyDialogOpen;

        public TrialExpiredDialog(LicenseService license)
        {
            _license = license;

            // Font scaling with an explicit font makes the layout follow the system text size.
            AutoScaleMode = AutoScaleMode.Font;
            Font = _baseFont;

            Text = Strings.TrialDialog_Title;
            if (Strings.IsRightToLeft)
            {
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
            }

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = IconFactory.GetAppIcon();
            // GrowAndShrink lets the form size itself exactly to the content panel.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(16)
            };

            var headline = new Label
            {
                Text = Strings.TrialDialog_Headline,
                Font = _headlineFont,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };

            var body = new Label
            {
                Text = Strings.TrialDialog_Body,
                AutoSize = true,
                MaximumSize = new Size(460, 0),
                Margin = new Padding(0, 0, 0, 20)
            };

            var buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0)
            };

            // The Cancel result plus CancelButton let both Not now and Esc close the notice with
            // no other action.
            var notNow = new Button { Text = Strings.TrialDialog_NotNow, DialogResult = DialogResult.Cancel, AutoSize = true };
            var enterKey = new Button { Text = Strings.Common_EnterLicenseKey, AutoSize = true, Margin = new Padding(0, 0, 8, 0) };
            var buy = new Button { Text = Strings.Common_BuyLicense, AutoSize = true, Margin = new Padding(0, 0, 8, 0) };

            buy.Click += (_, _) => OnBuy();
            enterKey.Click += (_, _) => OnEnterKey();

            // The buttons flow right to left: Not now sits at the right edge, Buy furthest left.
            buttons.Controls.Add(notNow);
            buttons.Controls.Add(enterKey);
            buttons.Controls.Add(buy);

            layout.Controls.Add(headline);
            layout.Controls.Add(body);
            layout.Controls.Add(buttons);
            Controls.Add(layout);

            // Enter triggers Buy.
            AcceptButton = buy;
            CancelButton = notNow;

            // Lets an activation made elsewhere close this notice.
            _license.Activated += OnLicenseActivated;

            Theme.Apply(this);
        }

        private void OnBuy()
        {
            try
            {
                Process.Start(new ProcessStartInfo(LicenseService.GetPurchaseUrl("app-expired", true)) { UseShellExecute = true });
            }
            catch
            {
            }
            // The notice closes even if the browser failed to open.
            Close();
        }

        private void OnEnterKey()
        {
            // Set before the modal dialog opens, so an activation inside it leaves the closing to
            // this method.
            _keyDialogOpen = true;
            try
            {
                using var dlg = new LicenseDialog(_license);
                // Owned by this dialog, so it doesn't show up as its own taskbar entry.
                dlg.ShowDialog(this);
            }
            finally
            {
                _keyDialogOpen = false;
            }

            // A key entered here means this notice has done its job.
            if (_license.IsLicensed)
            {
                // Closing here replaces the event-driven close that was skipped while the key
                // dialog was open.
                Close();
            }
        }

        private void OnLicenseActivated()
        {
            // While the nested key dialog is open, OnEnterKey closes this window itself once it returns.
            // Otherwise marshal the close onto the UI thread.
            if (_keyDialogOpen || IsDisposed) return;
            // BeginInvoke queues the close on the form's thread. If it throws, for example because
            // the window handle is gone, the error is swallowed.
            try { BeginInvoke((Action)(() => { if (!IsDisposed) Close(); })); } catch { }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.ApplyTitleBar(this);
            // Subscribed here and removed in OnFormClosed, so the static event holds no reference
            // to a closed form.
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _license.Activated -= OnLicenseActivated;
            base.OnFormClosed(e);
        }

        private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category != UserPreferenceCategory.Color
                && e.Category != UserPreferenceCategory.VisualStyle
                && e.Category != UserPreferenceCategory.General) return;

            // A disposed form has no handle left to invoke on.
            if (IsDisposed) return;
            try
            {
                // Marshalled to the form's thread, where the theme and icon are reapplied.
                BeginInvoke((Action)(() =>
                {
                    Theme.Apply(this);
                    Icon = IconFactory.GetAppIcon();
                }));
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The fonts are disposed after base disposal, once no control still uses them.
            base.Dispose(disposing);
            if (disposing)
            {
                _baseFont.Dispose();
                _headlineFont.Dispose();
            }
        }
    }
}
