/*
 * Declares the Windows constants, structures and P/Invoke entry points from user32, Magnification
 * and dwmapi that the hooks, the zoom engine and the theme code use. The structs follow the native
 * field order so that Marshal.PtrToStructure can read a hook's lParam. CtrlAltDown reads live key
 * state to gate the shortcuts.
 */
using System;
using System.Runtime.InteropServices;

namespace LowVisionZoom
{
    // Windows' low-level input hooks, the Magnification API and DWM, named as Windows names them.
    internal static class NativeMethods
    {
        public const int WH_KEYBOARD_LL = 13;
        public const int WH_MOUSE_LL = 14;
        public const int WM_KEYDOWN = 0x0100;
        public const int WM_SYSKEYDOWN = 0x0104;
        public const int WM_MOUSEMOVE = 0x0200;
        public const int WM_MOUSEWHEEL = 0x020A;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        public const int VK_0 = 0x30;
        public const int VK_NUMPAD0 = 0x60;
        public const int VK_ADD = 0x6B;
        public const int VK_SUBTRACT = 0x6D;
        public const int VK_OEM_PLUS = 0xBB;
        public const int VK_OEM_MINUS = 0xBD;
        public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        /// <summary>
        /// The low-level hook callback's signature; the delegate passed in must stay referenced
        /// while the hook is installed.
        /// </summary>
        public delegate IntPtr LowLevelProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// In the native order: x and y are screen coordinates, and for WM_MOUSEWHEEL the high word
        /// of mouseData holds the signed wheel delta.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSLLHOOKSTRUCT
        {
            public int x;
            public int y;
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The high bit, 0x8000, of the result is set while the key is down, which is the bit
        /// CtrlAltDown tests.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        [DllImport("Magnification.dll")]
        public static extern bool MagInitialize();

        [DllImport("Magnification.dll")]
        public static extern bool MagUninitialize();

        [DllImport("Magnification.dll")]
        public static extern bool MagSetFullscreenTransform(float magLevel, int xOffset, int yOffset);

        /// <summary>
        /// Returns an HRESULT; value goes by reference because the native call takes a pointer.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // True while both Ctrl and Alt are held, the modifiers of every zoom shortcut.
        public static bool CtrlAltDown() =>
            (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0 && (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
    }
}
