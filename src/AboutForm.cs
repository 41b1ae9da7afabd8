/*
 * Builds the About dialog on DialogBase's column: a headline, the version, the shortcut text, a
 * start-with-Windows check box and the licence status, then a Close button, plus key-entry and
 * purchase buttons while unlicensed. A click on the check box is reported through
 * StartOnStartupChanged. SetStartOnStartup lets the owner push a value in without that event
 * firing back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LowVisionZoom
{
    // Name, version, how to zoom, the "Start with Windows" choice and the licence status.
    public sealed class AboutForm : DialogBase
    {
        private readonly Font _headlineFont = new Font("Segoe UI", 12.0f, FontStyle.Bold);
        private readonly LicenseService _license;
        private readonly CheckBox _startup;
        /// <summary>
        /// True only inside SetStartOnStartup, so the CheckedChanged handler can tell a value set
        /// in code from a user's click.
        /// </summary>
        private bool _settingStartup;

        public event Action<bool>? StartOnStartupChanged;

        public AboutForm(bool startOnStartup, LicenseService license) : base(Strings.About_Title)
        {
            _license = license;
            AddText(Strings.AppName, _headlineFont);
            // ToString(3) keeps three version parts, e.g. 1.4.2, and drops the revision.
            AddText(Strings.About_Version(UpdateService.CurrentVersion.ToString(3)));
            AddText(Strings.About_HowToZoom);
            _startup = AddRow(new CheckBox { Text = Strings.Tray_StartWithWindows, Checked = startOnStartup, AutoSize = true });
            _startup.CheckedChanged += (_, _) =>
            {
                if (!_settingStartup) StartOnStartupChanged?.Invoke(_startup.Checked);
            };
            // The status is read once, when the dialog is built.
            AddText(license.StatusText);

            var close = AddButton(Strings.Common_Close, Close);
            // Close is both the Accept and the Cancel button, so Enter and Escape both dismiss the
            // dialog.
            AcceptButton = close;
            CancelButton = close;
            if (!license.IsLicensed)
            {
                AddButton(Strings.Common_EnterLicenseKey, OnEnterKey);
                AddButton(Strings.Common_BuyLicense, () => OpenInBrowser(LicenseService.GetPurchaseUrl("app-about", true)));
            }
        }

        // Shows the tray's value without raising StartOnStartupChanged.
        public void SetStartOnStartup(bool value)
        {
            _settingStartup = true;
            _startup.Checked = value;
            _settingStartup = false;
        }

        private void OnEnterKey()
        {
            using var dlg = new LicenseDialog(_license);
            dlg.ShowDialog(this);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _headlineFont.Dispose();
            }
        }
    }
}
