/*
 * Builds a dialog on DialogBase with one message per update-check outcome. A second button appears
 * only when the result carries update info; it opens the download address and closes the dialog.
 */
using System.Windows.Forms;

namespace LowVisionZoom
{
    // Tells the outcome of an update check, with a Download button when a newer version exists.
    public sealed class UpdateDialog : DialogBase
    {
        public UpdateDialog(UpdateCheckResult result) : base(Strings.Update_Title)
        {
            // Info is dereferenced only for UpdateAvailable, which UpdateService always builds
            // with an UpdateInfo. Every other outcome falls to the failure text. The shown text is
            // kept in Message so tests can read it.
            Message = AddText(result.Outcome switch
            {
                UpdateOutcome.UpToDate => Strings.Update_UpToDate(UpdateService.CurrentVersion.ToString(3)),
                UpdateOutcome.UpdateAvailable => Strings.Update_Available(result.Info!.Version.ToString()),
                _ => Strings.Update_Failed(result.FailureReason)
            }).Text;

            var ok = AddButton(Strings.Common_OK, null, DialogResult.OK);
            AcceptButton = ok;
            CancelButton = ok;
            if (result.Info is { } info)
            {
                AddButton(Strings.Update_Download, () =>
                {
                    OpenInBrowser(info.DownloadUrl);
                    Close();
                });
            }
        }

        internal string Message { get; }
    }
}
