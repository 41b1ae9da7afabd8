/*
 * Fetches a two-line text manifest over HTTP, takes the newest version and its download address
 * from it, and compares that version with the running assembly's to produce an UpdateCheckResult.
 * CheckAsync reports bad status codes, unreachable servers and unreadable manifests as a Failed
 * outcome with a readable reason rather than throwing. UpdateDialog then turns that result into a
 * message. An environment variable can replace the manifest address, and the tests use it to point
 * at a local server.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace LowVisionZoom
{
    public enum UpdateOutcome
    {
        UpToDate,
        UpdateAvailable,
        Failed
    }

    public sealed class UpdateInfo
    {
        public UpdateInfo(Version version, string downloadUrl) => (Version, DownloadUrl) = (version, downloadUrl);

        public Version Version { get; }
        public string DownloadUrl { get; }
    }

    public sealed class UpdateCheckResult
    {
        public UpdateCheckResult(UpdateOutcome outcome, UpdateInfo? info = null, string? failureReason = null) =>
            (Outcome, Info, FailureReason) = (outcome, info, failureReason);

        public UpdateOutcome Outcome { get; }
        public UpdateInfo? Info { get; }
        public string? FailureReason { get; }
    }

    // The manifest's first line is the newest version, its second the download address.
    public sealed class UpdateService
    {
        private const string ManifestUrl = "https://lowvisionzoom.example/update/latest.txt";
        /// <summary>
        /// One client is shared by every check. A request still running after 15 seconds is
        /// cancelled, which surfaces as TaskCanceledException and is reported as unreachable.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version;

        public async Task<UpdateCheckResult> CheckAsync()
        {
            string url = Environment.GetEnvironmentVariable("LOWVISIONZOOM_UPDATE_URL") ?? ManifestUrl;
            string manifest;
            try
            {
                using var response = await Http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    return Failed($"The update server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                }
                manifest = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return Failed($"The update server could not be reached ({ex.GetBaseException().Message}).");
            }

            // Blank lines and surrounding whitespace, including the carriage return of CRLF
            // endings, are dropped. So a version line, an empty line and an address line still
            // give exactly two entries.
            var lines = manifest.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            // The address only has to parse as absolute; it is passed on unchanged as lines[1].
            if (lines.Length < 2 || !Version.TryParse(lines[0], out var version)
                || !Uri.TryCreate(lines[1], UriKind.Absolute, out _))
            {
                return Failed("The update information could not be read.");
            }

            // Versions compare component by component, so 9.9.9 beats 1.0.0. An equal or older
            // manifest version counts as up to date.
            return version > CurrentVersion
                ? new UpdateCheckResult(UpdateOutcome.UpdateAvailable, new UpdateInfo(version, lines[1]))
                : new UpdateCheckResult(UpdateOutcome.UpToDate);
        }

        private static UpdateCheckResult Failed(string reason) =>
            new UpdateCheckResult(UpdateOutcome.Failed, failureReason: reason);
    }
}
