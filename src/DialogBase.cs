/*
 * Base for the program's dialogs: a fixed, auto-sized, centred window holding a top-down panel
 * whose last child is kept as the button row. Subclasses call AddText and AddRow from their
 * constructors to add content above the buttons, and AddButton to fill that row. Theming runs on
 * load, after those calls, and the dark title bar is set once a handle exists.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LowVisionZoom
{
    // The program's own windows, laid out as TrialExpiredDialog is: an AutoSize column of rows
    // with a right-to-left row of buttons at its foot.
    public abstract class DialogBase : Form
    {
        private readonly Font _baseFont = new Font("Segoe UI", 9.0f);
        private readonly FlowLayoutPanel _layout;
        private readonly FlowLayoutPanel _buttons;

        protected DialogBase(string title)
        {
            AutoScaleMode = AutoScaleMode.Font;
            Font = _baseFont;
            Text = title;
            // RightToLeftLayout only takes effect with RightToLeft set to Yes, so both are set for
            // a right-to-left UI culture.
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
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            _layout = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(16)
            };
            // Buttons flow right to left, so each new button lands left of the earlier ones;
            // Anchor Right keeps the row at the column's right edge.
            _buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 12, 0, 0)
            };
            _layout.Controls.Add(_buttons);
            Controls.Add(_layout);
        }

        protected T AddRow<T>(T control) where T : Control
        {
            _layout.Controls.Add(control);
            // Moves the button row back to the end after each new row; without this, later rows
            // would appear below the buttons. E.g. [buttons] plus AddRow(a) gives [buttons, a],
            // reordered to [a, buttons].
            _layout.Controls.SetChildIndex(_buttons, _layout.Controls.Count - 1);
            return control;
        }

        /// <summary>
        /// A MaximumSize of 460 by 0 wraps long text at 460 pixels while the height grows freely.
        /// </summary>
        protected Label AddText(string text, Font? font = null) =>
            AddRow(new Label { Text = text, Font = font ?? Font, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 8) });

        // The first button added sits at the right edge.
        protected Button AddButton(string text, Action? onClick, DialogResult result = DialogResult.None)
        {
            // A DialogResult other than None closes a modal dialog with that result on click even
            // with no action; LicenseDialog's Cancel relies on this.
            var button = new Button { Text = text, DialogResult = result, AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
            if (onClick is not null) button.Click += (_, _) => onClick();
            _buttons.Controls.Add(button);
            return button;
        }

        // As the tray's Buy license does: a browser that fails to open is not an error.
        protected static void OpenInBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Rows are added after this constructor, so theming waits until the window loads.
            Theme.Apply(this);
            base.OnLoad(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Needs the window handle, so it cannot run in the constructor.
            Theme.ApplyTitleBar(this);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _baseFont.Dispose();
            }
        }
    }
}
