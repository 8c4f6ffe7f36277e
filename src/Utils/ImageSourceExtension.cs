/*
 * Converts a System.Drawing icon into a WPF ImageSource by way of a GDI bitmap handle, which it
 * releases before returning.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tallenia.Utils
{
    public static class ImageSourceExtension
    {
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);
        public static ImageSource ToImageSource(this System.Drawing.Icon icon)
        {
            if (icon == null)
            {
                return null;
            }
            // GetHbitmap creates a GDI bitmap that the caller owns, so it is released with
            // DeleteObject once WPF has built its source. A failed release throws with the error
            // code recorded for the import.
            IntPtr hBmp = icon.ToBitmap().GetHbitmap();
            ImageSource imageSource = Imaging.CreateBitmapSourceFromHBitmap(
                hBmp,
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions()
            );
            if (!DeleteObject(hBmp))
            {
                throw new Win32Exception();
            }
            return imageSource;
        }
    }
}
