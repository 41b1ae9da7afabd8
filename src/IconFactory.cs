/*
 * Paints the magnifying glass with GDI+, at 16 pixels for the tray or 32 for windows, and picks
 * its colour from the enabled state and the current theme. Icons are cached by size, enabled state
 * and theme, so a theme switch builds and keeps a new icon.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LowVisionZoom
{
    // Draws the magnifying-glass icon: dark on a light theme, light on a dark one, grey when
    // disabled. Each look is drawn once and kept.
    internal static class IconFactory
    {
        private static readonly Dictionary<(int Size, bool Enabled, bool Dark), Icon> Cache = new();

        public static Icon GetTrayIcon(bool enabled) => Get(16, enabled);

        public static Icon GetAppIcon() => Get(32, enabled: true);

        private static Icon Get(int size, bool enabled)
        {
            // Theme.IsDark is read on every call, so the key follows a theme change; with two
            // sizes, at most eight icons exist.
            var look = (size, enabled, Theme.IsDark);
            if (Cache.TryGetValue(look, out var icon)) return icon;

            var color = !enabled ? Color.Gray : look.IsDark ? Color.White : Color.Black;
            using var bitmap = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(color, size / 8f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // For 16 pixels: a pen 2 wide, a lens 9.6 across from (1,1), then a handle 3.2
                // wide from (9.92,9.92) to (14.08,14.08).
                float lens = size * 0.6f;
                g.DrawEllipse(pen, size / 16f, size / 16f, lens, lens);
                pen.Width = size / 5f;
                pen.StartCap = pen.EndCap = LineCap.Round;
                g.DrawLine(pen, size * 0.62f, size * 0.62f, size * 0.88f, size * 0.88f);
            }

            icon = Icon.FromHandle(bitmap.GetHicon());
            Cache[look] = icon;
            return icon;
        }
    }
}
