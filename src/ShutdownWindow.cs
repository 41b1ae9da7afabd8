/*
 * Creates an invisible native window that handles end-of-session messages. It lets the session
 * end, and raises CloseRequested on WM_CLOSE or once the session really ends. All other messages
 * get default handling, and Dispose destroys the handle.
 */
using System;
using System.Windows.Forms;

namespace LowVisionZoom
{
    // A hidden top-level window, so that Windows and installers can ask this window-less tray
    // program to close.
    internal sealed class ShutdownWindow : NativeWindow, IDisposable
    {
        private const int WM_CLOSE = 0x0010;
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;

        public event Action? CloseRequested;

        public ShutdownWindow()
        {
            CreateHandle(new CreateParams { Caption = "LowVisionZoom.Shutdown" });
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_QUERYENDSESSION:
                    // Returning 1 allows the logoff or shutdown to go ahead.
                    m.Result = (IntPtr)1;
                    return;
                // A zero WParam means the session is not ending after all, so that case falls
                // through to default handling.
                case WM_ENDSESSION when m.WParam != IntPtr.Zero:
                case WM_CLOSE:
                    CloseRequested?.Invoke();
                    return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            DestroyHandle();
        }
    }
}
