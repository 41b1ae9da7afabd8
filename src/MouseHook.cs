/*
 * Reports the pointer position of every move and wheel event to the engine, and turns wheel turns
 * made while Ctrl and Alt are held into zoom steps. Only those wheel events are swallowed.
 */
using System;
using System.Runtime.InteropServices;

namespace LowVisionZoom
{
    // Follows the pointer, and zooms on Ctrl+Alt+wheel.
    public sealed class MouseHook : LowLevelHook
    {
        public MouseHook(ZoomEngine engine) : base(engine, NativeMethods.WH_MOUSE_LL)
        {
        }

        protected override bool Handle(int message, IntPtr lParam)
        {
            if (message != NativeMethods.WM_MOUSEMOVE && message != NativeMethods.WM_MOUSEWHEEL) return false;

            var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
            // Runs before the modifier check, so the engine keeps tracking the pointer during zoom
            // wheel events too.
            Engine.MovePointer(info.x, info.y);
            if (message != NativeMethods.WM_MOUSEWHEEL || !NativeMethods.CtrlAltDown()) return false;

            // The wheel delta is the high word of mouseData.
            if ((short)(info.mouseData >> 16) > 0) Engine.ZoomIn();
            else Engine.ZoomOut();
            // Swallowed so the window under the pointer does not also scroll.
            return true;
        }
    }
}
