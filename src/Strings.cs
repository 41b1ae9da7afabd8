/*
 * Holds the texts the user sees as constants, with small methods for those that take a number,
 * version or status. Balloon_HowToZoom and About_HowToZoom share one shortcut text, so the balloon
 * and the About dialog describe the same keys. IsRightToLeft tells the dialogs when to mirror
 * their layout for the current UI culture.
 */
using System.Globalization;

namespace LowVisionZoom
{
    // Every text the program shows. Tooltips stay under NotifyIcon's 63 characters.
    internal static class Strings
    {
        /// <summary>
        /// Read from the current UI culture on every call, even though every text here is English.
        /// </summary>
        public static bool IsRightToLeft => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

        /// <summary>
        /// The building block for both how-to-zoom texts; it must be changed whenever the keys in
        /// KeyboardHook or MouseHook change.
        /// </summary>
        private const string Shortcuts = "Zoom with Ctrl+Alt+mouse wheel, or Ctrl+Alt+Plus and Ctrl+Alt+Minus; Ctrl+Alt+0 resets.";

        public const string AppName = "Low Vision Zoom";
        public const string Tray_Enabled = "Enabled";
        public const string Tray_StartWithWindows = "Start with Windows";
        public const string Tray_About = "About";
        public const string Tray_CheckForUpdates = "Check for updates";
        public const string Tray_CheckingForUpdates = "Checking for updates...";
        public const string Tray_Exit = "Exit";
        public const string Tray_TooltipReady = "Low Vision Zoom - Ctrl+Alt+wheel to zoom";
        public const string Tray_TooltipDisabled = "Low Vision Zoom - disabled";
        public const string Tray_TooltipHooksFailed = "Low Vision Zoom - shortcuts unavailable";
        /// <summary>
        /// The longest tooltip, this one, is 43 characters.
        /// </summary>
        public const string Tray_TooltipMagUnavailable = "Low Vision Zoom - magnification unavailable";

        public const string Common_BuyLicense = "Buy license";
        public const string Common_EnterLicenseKey = "Enter license key";
        public const string Common_Close = "Close";
        public const string Common_Cancel = "Cancel";
        public const string Common_OK = "OK";

        public const string Balloon_HooksFailed = "The zoom shortcuts could not be installed, so zooming is off.";
        public const string Balloon_MouseHookFailed = "The mouse shortcut could not be installed; the keys still zoom.";
        public const string Balloon_KeyboardHookFailed = "The keyboard shortcuts could not be installed; the wheel still zooms.";
        public const string Balloon_MagUnavailable = "Screen magnification is not available, so zooming is off.";
        public const string Balloon_RunningTitle = "Low Vision Zoom is running";
        /// <summary>
        /// Joined at compile time, so it stays a constant.
        /// </summary>
        public const string Balloon_HowToZoom = Shortcuts + " Right-click the tray icon for the menu.";
        /// <summary>
        /// The 2x here and in the other trial texts matches LicenseService's ExpiredMaxZoom; they
        /// must change together.
        /// </summary>
        public const string Balloon_TrialExpired = "Your trial has ended: zoom stops at 2x until you buy a license.";
        /// <summary>
        /// Example: a status of "Trial: 3 days left" gives "Trial: 3 days left. Click to enter a
        /// license key."
        /// </summary>
        public static string Balloon_TrialEnding(string status) => $"{status}. Click to enter a license key.";
        public const string Balloon_LicenseActivated = "Thank you! Your license is active.";
        public const string Balloon_ZoomLimitTitle = "Zoom limit reached";
        public const string Balloon_ZoomLimitBody = "The trial has ended, so zoom stops at 2x. Click to enter a license key.";
        public const string Balloon_StartupFailed = "Low Vision Zoom could not be set to start with Windows.";

        public const string TrialDialog_Title = "Trial ended";
        public const string TrialDialog_Headline = "Your Low Vision Zoom trial has ended";
        public const string TrialDialog_Body = "Zoom now stops at 2x. Buy a license or enter your key to zoom up to 16x again.";
        public const string TrialDialog_NotNow = "Not now";

        public const string License_Title = "Enter license key";
        public const string License_Prompt = "Paste the license key from your purchase email:";
        public const string License_Activate = "Activate";
        public const string License_EnterKey = "Enter a license key.";
        public const string License_Invalid = "This license key is not valid.";
        public const string License_Activated = "Your license is active.";
        public const string License_Licensed = "Licensed";
        public const string License_TrialExpired = "Trial expired";
        /// <summary>
        /// Singular only for exactly 1. A count of 0 would read "Trial: 0 days left", but
        /// StatusText shows License_TrialExpired instead once the count reaches 0.
        /// </summary>
        public static string License_TrialDaysLeft(int days) => days == 1 ? "Trial: 1 day left" : $"Trial: {days} days left";

        public const string About_Title = "About Low Vision Zoom";
        /// <summary>
        /// Takes the version already formatted: "1.4.2" gives "Version 1.4.2".
        /// </summary>
        public static string About_Version(string version) => $"Version {version}";
        public const string About_HowToZoom = Shortcuts;

        public const string Update_Title = "Check for updates";
        public const string Update_Download = "Download";
        public static string Update_UpToDate(string version) => $"Low Vision Zoom {version} is up to date.";
        public static string Update_Available(string version) => $"Version {version} is available.";
        /// <summary>
        /// A null reason leaves a trailing space after the first sentence.
        /// </summary>
        public static string Update_Failed(string? reason) => $"Could not check for updates. {reason}";
    }
}
