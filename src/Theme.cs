using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LowVisionZoom
{
    // Follows the user's app theme: dark when AppsUseLightTheme is 0, light otherwise.
    internal static class Theme
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private static readonly Color DarkBack = Color.FromArgb(32, 32, 32);
        private static readonly Color DarkFore = Color.FromArgb(240, 240, 240);

        public static bool IsDark
        {
            get
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
                    return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        // Colours the control, its children and a tool strip's items. Light is Color.Empty, which
        // gives each control its system colours back.
        public static void Apply(Control control)
        {
            bool dark = IsDark;
            Paint(control, dark ? DarkBack : Color.Empty, dark ? DarkFore : Color.Empty);
        }

        private static void Paint(Control control, Color back, Color fore)
        {
            control.BackColor = back;
            control.ForeColor = fore;
            if (control is ToolStrip strip)
            {
                // Mono's ToolStrip keeps colours of its own, and paints Empty as it is.
                strip.BackColor = back.IsEmpty ? SystemColors.Control : back;
                strip.ForeColor = fore.IsEmpty ? SystemColors.ControlText : fore;
                foreach (ToolStripItem item in strip.Items)
                {
                    item.BackColor = back;
                    item.ForeColor = fore;
                }
            }
            foreach (Control child in control.Controls)
            {
                Paint(child, back, fore);
            }
        }

        public static void ApplyTitleBar(Form form)
        {
            try
            {
                int dark = IsDark ? 1 : 0;
                NativeMethods.DwmSetWindowAttribute(form.Handle, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            }
            catch
            {
                // An older Windows without the attribute keeps its default title bar.
            }
        }
    }
}
