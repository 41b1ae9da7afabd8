/*
 * Holds a zoom level between 1 and MaxZoomLimit and multiplies or divides it by 1.25 per step.
 * MovePointer reapplies the offset as the pointer moves, and disabling drops straight back to 1.
 * The native library is initialised lazily by the first transform. If a transform fails, the
 * engine marks itself unavailable, resets to level 1 and raises Unavailable, and CanZoom then
 * blocks further zooming.
 */
using System;

namespace LowVisionZoom
{
    // Full-screen magnification through the Magnification API, keeping the point under the
    // pointer in place.
    public sealed class ZoomEngine : IDisposable
    {
        public const float MaxZoom = 16f;
        private const float Step = 1.25f;
        // Float steps don't land exactly on a bound; within this they count as on it.
        private const float Epsilon = 0.001f;

        private bool _enabled = true;
        private bool _initialized;
        private int _x;
        private int _y;

        public event Action? Unavailable;
        public event Action? ZoomLimitHit;

        /// <summary>
        /// Lowering this below MaxZoom caps ZoomIn, and reaching that cap raises ZoomLimitHit; the
        /// expired-trial test expects a cap of 2.
        /// </summary>
        public float MaxZoomLimit { get; set; } = MaxZoom;
        public float Level { get; private set; } = 1f;
        public bool IsAvailable { get; private set; } = true;

        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (!value) ResetInstant();
            }
        }

        private bool CanZoom => _enabled && IsAvailable;

        public void ZoomIn()
        {
            if (!CanZoom) return;
            if (Level >= MaxZoomLimit - Epsilon)
            {
                // Only a cap below the engine's own maximum is worth telling about.
                if (MaxZoomLimit < MaxZoom) ZoomLimitHit?.Invoke();
                return;
            }
            // With a cap of 2 the levels run 1.25, 1.5625, 1.953125, and then 2 instead of 2.44.
            SetLevel(Math.Min(Level * Step, MaxZoomLimit));
        }

        public void ZoomOut()
        {
            if (!CanZoom) return;
            float level = Level / Step;
            // A quotient within Epsilon of 1 snaps to exactly 1, so the Level > 1 check in
            // MovePointer sees zoom as off.
            SetLevel(level < 1f + Epsilon ? 1f : level);
        }

        public void MovePointer(int x, int y)
        {
            if (x == _x && y == _y) return;
            _x = x;
            _y = y;
            if (CanZoom && Level > 1f) Apply();
        }

        public void ResetInstant()
        {
            Level = 1f;
            if (_initialized && IsAvailable) Transform(1f, 0, 0);
        }

        private void SetLevel(float level)
        {
            Level = level;
            Apply();
        }

        private void Apply() =>
            Transform(Level, (int)(_x - _x / Level), (int)(_y - _y / Level));

        private void Transform(float level, int x, int y)
        {
            bool ok;
            try
            {
                if (!_initialized) _initialized = NativeMethods.MagInitialize();
                ok = _initialized && NativeMethods.MagSetFullscreenTransform(level, x, y);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                ok = false;
            }

            // The IsAvailable test makes only the first failure switch the engine off and raise
            // Unavailable.
            if (!ok && IsAvailable)
            {
                IsAvailable = false;
                Level = 1f;
                Unavailable?.Invoke();
            }
        }

        public void Dispose()
        {
            if (!_initialized) return;
            _initialized = false;
            try { NativeMethods.MagUninitialize(); } catch { }
        }
    }
}
