/*
 * Works out trial and licence state from Settings: the trial runs 14 days from TrialStartUtc,
 * after which zoom is capped at 2 unless a stored key verifies. A key verifies when its second
 * part is a valid RSA-SHA256 signature, under the built-in public key, over the bytes of its first
 * part. TryActivate stores a verified key and raises Activated, and a second process hands a key
 * over through a pending file.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace LowVisionZoom
{
    // The 14-day trial, its zoom cap, and licence keys: base64(payload) "." base64(RSA-SHA256
    // signature), checked offline against the product's public key.
    public sealed class LicenseService
    {
        private const int TrialDays = 14;
        private const float ExpiredMaxZoom = 2f;
        private const string PurchaseUrl = "https://lowvisionzoom.example/buy";
        private const string PublicModulus =
            "oMG580QsyAA+f+drjKdFm5iL1U7mZhq4NiXtQHuBWKyjiXwtmgU98SPwvnOz94dj28VP8vC0pLaU6IwklGXT4QxJ1CCnTnS1bLjfbgBfDiCm61m9dBYyw9MLH03IIlKUM3RnS9XuoJMdducB8qBOcsI35MkITWR2UZPYvTbF3Hn2o7W1v3Z9bFh2PCIxxSM+n5KhXrSdQFcB+abyst8HzU5kyzbBlXrlEWBojISTUZE4akAa6d8KyWB7BVMu83bT8zwFIAQ8tf0zkskLWjxI4QHgYhgkoO416C4ABKJsXxU/+Bt+sBSxFvo4Pvo62AAGlEsPv8kqF45XCtKu97gsDQ==";

        private static string PendingPath => Path.Combine(Settings.Folder, "activation.pending");

        private readonly Settings _settings;

        public event Action? Activated;

        public LicenseService(Settings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// The stored key is verified again on every read; no licensed flag is kept.
        /// </summary>
        public bool IsLicensed => Verify(_settings.LicenseKey);

        public int TrialDaysRemaining
        {
            get
            {
                // Example: 2.3 days in, left is 11.7 and rounds up to 12; at 13.5 days it is still
                // 1. The clamp gives 0 after the end and 14 if the start lies in the future.
                double left = TrialDays - (DateTime.UtcNow - _settings.TrialStartUtc).TotalDays;
                return (int)Math.Max(0, Math.Min(TrialDays, Math.Ceiling(left)));
            }
        }

        public bool IsTrialExpired => !IsLicensed && TrialDaysRemaining == 0;

        public string StatusText => IsLicensed ? Strings.License_Licensed
            : IsTrialExpired ? Strings.License_TrialExpired
            : Strings.License_TrialDaysLeft(TrialDaysRemaining);

        public float MaxZoomAllowed => IsTrialExpired ? ExpiredMaxZoom : ZoomEngine.MaxZoom;

        public bool TryActivate(string key, out string message)
        {
            // Trimming runs before both the empty check and verification, and the trimmed key is
            // the one stored.
            key = key.Trim();
            if (key.Length == 0)
            {
                message = Strings.License_EnterKey;
                return false;
            }
            if (!Verify(key))
            {
                message = Strings.License_Invalid;
                return false;
            }

            // Writes the file without touching the Run key; a failed write is only logged, so
            // activation still succeeds for this session.
            _settings.LicenseKey = key;
            _settings.SaveFileOnly();
            message = Strings.License_Activated;
            Activated?.Invoke();
            return true;
        }

        private static bool Verify(string? key)
        {
            // A null key, or one without exactly one dot, fails before any cryptography; "a.b.c"
            // splits into three parts and is rejected.
            var parts = key?.Split('.');
            if (parts is null || parts.Length != 2) return false;
            try
            {
                using var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(PublicModulus),
                    Exponent = new byte[] { 1, 0, 1 }
                });
                return rsa.VerifyData(Convert.FromBase64String(parts[0]), "SHA256", Convert.FromBase64String(parts[1]));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // With includeSource the page learns where the buyer came from.
        public static string GetPurchaseUrl(string source, bool includeSource) =>
            includeSource ? $"{PurchaseUrl}?source={Uri.EscapeDataString(source)}" : PurchaseUrl;

        // A second launch leaves a link's key here for the running instance.
        public static void StagePendingActivation(string key)
        {
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllText(PendingPath, key);
        }

        public static string? TakePendingActivation()
        {
            try
            {
                // Reads the key and then deletes the file, so each staged key is taken once; a
                // missing file throws FileNotFoundException, an IOException, and returns null.
                string key = File.ReadAllText(PendingPath);
                File.Delete(PendingPath);
                return key;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
