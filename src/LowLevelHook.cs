using System;
using System.Runtime.InteropServices;

namespace LowVisionZoom
{
    // A desktop-wide low-level input hook that hands its events to the zoom engine.
    public abstract class LowLevelHook : IDisposable
    {
        private readonly int _hookId;
        // Kept in a field: the collector must not take a delegate that native code still calls.
        private readonly NativeMethods.LowLevelProc _proc;
        private IntPtr _handle;

        protected LowLevelHook(ZoomEngine engine, int hookId)
        {
            Engine = engine;
            _hookId = hookId;
            _proc = Proc;
        }

        protected ZoomEngine Engine { get; }

        public bool IsInstalled => _handle != IntPtr.Zero;

        public bool Install()
        {
            if (IsInstalled) return true;
            try
            {
                _handle = NativeMethods.SetWindowsHookEx(_hookId, _proc,
                    Marshal.GetHINSTANCE(typeof(LowLevelHook).Module), 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _handle = IntPtr.Zero;
            }
            return IsInstalled;
        }

        // Handles one event; true swallows it.
        protected abstract bool Handle(int message, IntPtr lParam);

        private IntPtr Proc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // While disabled every event goes on untouched.
            if (nCode >= 0 && Engine.IsEnabled && Handle(wParam.ToInt32(), lParam))
            {
                return (IntPtr)1;
            }
            return NativeMethods.CallNextHookEx(_handle, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            if (!IsInstalled) return;
            try { NativeMethods.UnhookWindowsHookEx(_handle); } catch { }
            _handle = IntPtr.Zero;
        }
    }
}
