/*
 * Turns key-down events made while Ctrl and Alt are held into zoom commands for the engine, and
 * swallows those keys so no window also receives them. The main-keyboard and numeric-keypad forms
 * of plus, minus and zero trigger the same commands.
 */
using System;
using System.Runtime.InteropServices;

namespace LowVisionZoom
{
    // Ctrl+Alt+Plus zooms in, Ctrl+Alt+Minus out, Ctrl+Alt+0 resets.
    public sealed class KeyboardHook : LowLevelHook
    {
        public KeyboardHook(ZoomEngine engine) : base(engine, NativeMethods.WH_KEYBOARD_LL)
        {
        }

        protected override bool Handle(int message, IntPtr lParam)
        {
            // WM_SYSKEYDOWN is accepted too, because keys pressed with Alt held arrive as system
            // key-downs.
            if (message != NativeMethods.WM_KEYDOWN && message != NativeMethods.WM_SYSKEYDOWN) return false;
            // Modifier state comes from live key state, not from the event; a key without the
            // modifiers passes on with false.
            if (!NativeMethods.CtrlAltDown()) return false;

            switch ((int)Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam).vkCode)
            {
                case NativeMethods.VK_OEM_PLUS:
                case NativeMethods.VK_ADD:
                    Engine.ZoomIn();
                    return true;
                case NativeMethods.VK_OEM_MINUS:
                case NativeMethods.VK_SUBTRACT:
                    Engine.ZoomOut();
                    return true;
                case NativeMethods.VK_0:
                case NativeMethods.VK_NUMPAD0:
                    Engine.ResetInstant();
                    return true;
                default:
                    return false;
            }
        }
    }
}
