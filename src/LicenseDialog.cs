/*
 * Sends the typed key to LicenseService.TryActivate. On success it sets DialogResult to OK and
 * closes; on failure it shows the service's message in a label below the box. Cancel closes
 * through its DialogResult alone.
 */
using System.Windows.Forms;

namespace LowVisionZoom
{
    // Takes a licence key; closes with OK once it activates, else shows why and stays open.
    public sealed class LicenseDialog : DialogBase
    {
        private readonly LicenseService _license;
        private readonly TextBox _keyBox;
        private readonly Label _message;

        public LicenseDialog(LicenseService license) : base(Strings.License_Title)
        {
            _license = license;
            AddText(Strings.License_Prompt);
            _keyBox = AddRow(new TextBox { Width = 400 });
            // Starts empty, and only a failed activation fills it.
            _message = AddText(string.Empty);
            CancelButton = AddButton(Strings.Common_Cancel, null, DialogResult.Cancel);
            AcceptButton = AddButton(Strings.License_Activate, OnActivate);
        }

        private void OnActivate()
        {
            if (_license.TryActivate(_keyBox.Text, out var message))
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _message.Text = message;
        }
    }
}
