using System;
using System.IO;

namespace LowVisionZoom
{
    // A plain diagnostic log, diag.log in the program's folder.
    internal static class Diag
    {
        public static void Log(string message)
        {
            // Called from the tray's message loop: a failed write must never throw into it.
            try
            {
                Directory.CreateDirectory(Settings.Folder);
                File.AppendAllText(Path.Combine(Settings.Folder, "diag.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
