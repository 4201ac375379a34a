using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelviVan
{
    /// <summary>The few Windows calls the floating windows need. Where the program does not run on
    /// Windows (Mono), user32 is absent and each member does the plain Windows Forms equivalent.</summary>
    internal static class Native
    {
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const int WS_EX_LAYERED = 0x00080000;
        public const int CS_DROPSHADOW = 0x00020000;
        public const int MOD_CONTROL = 0x0002;
        public const int MOD_SHIFT = 0x0004;
        public const int MOD_NOREPEAT = 0x4000;
        public const int WM_HOTKEY = 0x0312;

        static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        [StructLayout(LayoutKind.Sequential)]
        struct Blend { public byte Op, Flags, Alpha, Format; }

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] static extern IntPtr GetForegroundWindow32();
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] static extern bool SetForegroundWindow32(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "IsWindow")] static extern bool IsWindow32(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")] static extern bool IsWindowVisible32(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")] static extern bool RegisterHotKey32(IntPtr hwnd, int id, int modifiers, int key);
        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")] static extern bool UnregisterHotKey32(IntPtr hwnd, int id);
        [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr hwnd, out int processId);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, int flags);
        [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr screenDc, ref Point position, ref Size size,
                                                                          IntPtr sourceDc, ref Point sourcePosition, int key, ref Blend blend, int flags);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static IntPtr GetForegroundWindow()
        {
            if (Windows) return GetForegroundWindow32();
            Form active = Form.ActiveForm;
            return active != null ? active.Handle : IntPtr.Zero;
        }

        public static bool SetForegroundWindow(IntPtr hwnd)
        {
            if (Windows) return SetForegroundWindow32(hwnd);
            Form form = Control.FromHandle(hwnd) as Form;
            if (form != null) form.Activate();
            return form != null;
        }

        public static bool IsWindow(IntPtr hwnd)
        {
            return Windows ? IsWindow32(hwnd) : Control.FromHandle(hwnd) != null;
        }

        public static bool IsWindowVisible(IntPtr hwnd)
        {
            if (Windows) return IsWindowVisible32(hwnd);
            Control control = Control.FromHandle(hwnd);
            return control != null && control.Visible;
        }

        public static bool RegisterHotKey(IntPtr hwnd, int id, int modifiers, int key)
        {
            return Windows && RegisterHotKey32(hwnd, id, modifiers, key);
        }

        public static bool UnregisterHotKey(IntPtr hwnd, int id)
        {
            return Windows && UnregisterHotKey32(hwnd, id);
        }

        /// <summary>Whether the window belongs to this process.</summary>
        public static bool IsOwnWindow(IntPtr hwnd)
        {
            if (!Windows) return Control.FromHandle(hwnd) != null;
            int pid;
            GetWindowThreadProcessId(hwnd, out pid);
            return pid == Process.GetCurrentProcess().Id;
        }

        /// <summary>HWND_TOPMOST without moving, sizing or activating the window.</summary>
        public static void KeepOnTop(IntPtr hwnd)
        {
            if (Windows) { SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); return; }
            Form form = Control.FromHandle(hwnd) as Form;
            if (form != null) form.TopMost = true;
        }

        /// <summary>Rounded corners on Windows 11; ignored where unsupported.</summary>
        public static void RoundCorners(IntPtr hwnd)
        {
            if (!Windows) return;
            int round = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(hwnd, 33, ref round, sizeof(int)); // DWMWA_WINDOW_CORNER_PREFERENCE; an error code before Windows 11
        }

        /// <summary>Shows a 32-bit ARGB bitmap as a layered window's per-pixel alpha content at position.</summary>
        public static void SetLayeredBitmap(IntPtr hwnd, Bitmap bitmap, Point position)
        {
            if (!Windows)
            {
                Control control = Control.FromHandle(hwnd);
                Image old = control.BackgroundImage;
                control.BackgroundImage = new Bitmap(bitmap);
                if (old != null) old.Dispose();
                control.Location = position;
                return;
            }
            IntPtr screen = GetDC(IntPtr.Zero);
            IntPtr memory = CreateCompatibleDC(screen);
            IntPtr hbitmap = bitmap.GetHbitmap(Color.FromArgb(0));
            IntPtr before = SelectObject(memory, hbitmap);
            try
            {
                Size size = bitmap.Size;
                Point source = Point.Empty;
                Blend blend = new Blend { Op = 0, Flags = 0, Alpha = 255, Format = 1 }; // AC_SRC_OVER, AC_SRC_ALPHA
                UpdateLayeredWindow(hwnd, screen, ref position, ref size, memory, ref source, 0, ref blend, 2); // ULW_ALPHA
            }
            finally
            {
                SelectObject(memory, before);
                DeleteObject(hbitmap);
                DeleteDC(memory);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }
    }
}
