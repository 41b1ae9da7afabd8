/*
 * Each test builds the engine or a service directly, without the tray context, after Host.Reset
 * clears saved state. Update checks go to the local test server chosen through Host.Manifest, and
 * each check is run to completion synchronously.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace LowVisionZoom.Tests
{
    // The rules the jobs rest on: zoom bounds and cap, the trial, update outcomes.
    public class RuleTests
    {
        public RuleTests() => Host.Reset();

        [Fact]
        public void ZoomStaysBetweenOneAndItsLimit_AndOnlyACapBelowTheMaximumIsReported()
        {
            using var engine = new ZoomEngine();
            int hits = 0;
            engine.ZoomLimitHit += () => hits++;
            engine.ZoomOut();
            Assert.Equal(1f, engine.Level);
            // Twenty steps is more than enough. 1.25 to the twelfth power is about 14.55, so the
            // thirteenth step is clamped to 16, and that default cap raises nothing.
            for (int i = 0; i < 20; i++) engine.ZoomIn();
            Assert.Equal(ZoomEngine.MaxZoom, engine.Level);
            for (int i = 0; i < 20; i++) engine.ZoomOut();
            Assert.Equal(1f, engine.Level);
            Assert.Equal(0, hits);

            engine.MaxZoomLimit = 2f;
            // With a cap of 2 the fourth step reaches 2. The fifth hits the cap, which is below
            // MaxZoom and so is reported.
            for (int i = 0; i < 5; i++) engine.ZoomIn();
            Assert.Equal(2f, engine.Level);
            Assert.True(hits > 0);
        }

        [Fact]
        public void FailingMagnificationMakesTheEngineUnavailableOnce()
        {
            // Set only for the first ZoomIn; the second call shows the engine stays unavailable
            // even when magnification could work again.
            Environment.SetEnvironmentVariable("WINHOST_MAG_FAIL", "1");
            using var engine = new ZoomEngine();
            int raised = 0;
            engine.Unavailable += () => raised++;
            engine.ZoomIn();
            Environment.SetEnvironmentVariable("WINHOST_MAG_FAIL", null);
            engine.ZoomIn();
            Assert.False(engine.IsAvailable);
            Assert.Equal(1f, engine.Level);
            Assert.Equal(1, raised);
        }

        [Fact]
        public void TrialDaysRoundUpSoTheLastDayIsStillUncapped()
        {
            // With 13.9 of 14 days used, the remaining 0.1 days rounds up to one day, so the trial
            // still runs uncapped.
            var license = new LicenseService(new Settings { TrialStartUtc = DateTime.UtcNow.AddDays(-13.9) });
            Assert.Equal("Trial: 1 day left", license.StatusText);
            Assert.Equal(ZoomEngine.MaxZoom, license.MaxZoomAllowed);
        }

        [Fact]
        public void PurchaseUrlNamesItsSourceOnlyWhenAsked()
        {
            Assert.EndsWith("?source=app-menu", LicenseService.GetPurchaseUrl("app-menu", true));
            Assert.DoesNotContain("source", LicenseService.GetPurchaseUrl("app-menu", false));
        }

        [Fact]
        public void UpdateCheckTellsUpToDateFromEachFailure()
        {
            // Not newer than the test build, so this counts as up to date.
            Host.Manifest("same.txt", "1.0.0\nhttps://lowvisionzoom.example/dl\n");
            Assert.Equal(UpdateOutcome.UpToDate, Check().Outcome);
            Host.Manifest("missing.txt");
            Assert.Contains("404", Check().FailureReason);
            // One line is too few, so parsing fails before any version comparison.
            Host.Manifest("bad.txt", "latest\n");
            Assert.Equal("The update information could not be read.", Check().FailureReason);
            // Nothing is expected to answer here, so the request itself fails.
            Environment.SetEnvironmentVariable("LOWVISIONZOOM_UPDATE_URL", "http://127.0.0.1:9/");
            Assert.Contains("could not be reached", Check().FailureReason);
        }

        // Off this thread, so that no test's UI context is asked to run the continuations.
        private static UpdateCheckResult Check() => Task.Run(() => new UpdateService().CheckAsync()).GetAwaiter().GetResult();
    }
}
