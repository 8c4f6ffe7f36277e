/*
 * Reads the mouse position through the Win32 GetCursorPos call and returns it as a WPF Point.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Tallenia.Utils
{
    public static class CursorUtil
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        /// <summary>
        /// The cursor position in screen device pixels.
        /// </summary>
        public static Point GetCursorPosition()
        {
            // The coordinates are not scaled to WPF device-independent units.
            GetCursorPos(out POINT p);
            return new Point(p.X, p.Y);
        }
    }
}
