/*
 * Holds the options and the trial and licence data, stored as XML through XmlSerializer. Load
 * returns the file's values, or, with no file, new settings marked as a first run whose trial
 * starts now. Save applies StartOnStartup to the user's Run key and then writes the file;
 * SaveFileOnly only writes the file. Write failures are logged, not thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace LowVisionZoom
{
    // The program's stored state, settings.xml in its folder under ApplicationData.
    public sealed class Settings
    {
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), nameof(LowVisionZoom));

        private static string FilePath => Path.Combine(Folder, "settings.xml");
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Settings));

        /// <summary>
        /// The default applies only to a new object; a loaded file supplies its own value when the
        /// element is present.
        /// </summary>
        public bool StartOnStartup { get; set; } = true;
        public bool TrialExpiredDialogShown { get; set; }
        public DateTime TrialStartUtc { get; set; }
        public string? LicenseKey { get; set; }

        /// <summary>
        /// Not stored, so deserialized settings always have it false; only Load's no-file path sets
        /// it.
        /// </summary>
        [XmlIgnore]
        public bool IsFirstRun { get; private set; }

        public static Settings Load()
        {
            if (!File.Exists(FilePath))
            {
                return new Settings { IsFirstRun = true, TrialStartUtc = DateTime.UtcNow };
            }
            using var stream = File.OpenRead(FilePath);
            return (Settings)Serializer.Deserialize(stream);
        }

        // A failed apply to the user's Run key leaves StartOnStartup false.
        public void Save()
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (StartOnStartup)
                {
                    // Quoted so that a path with spaces still starts the program.
                    key.SetValue(nameof(LowVisionZoom), $"\"{Application.ExecutablePath}\"");
                }
                else
                {
                    key.DeleteValue(nameof(LowVisionZoom), throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                Diag.Log($"start with Windows not applied: {ex.Message}");
                // Set to false so the file written next does not record startup as on.
                StartOnStartup = false;
            }

            SaveFileOnly();
        }

        public void SaveFileOnly()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                using var stream = File.Create(FilePath);
                Serializer.Serialize(stream, this);
            }
            catch (Exception ex)
            {
                Diag.Log($"settings not saved: {ex.Message}");
            }
        }
    }
}
