/*
 * Loads the program's own executable icon at a requested pixel size as a Bitmap and paints it into
 * a rectangle. Get extracts a native icon handle, copies it into a managed bitmap and then
 * destroys the handle; Draw picks the pixel size from the target width and reports through its
 * return value whether an icon was drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class AppIco
{
    [DllImport("user32", EntryPoint = "PrivateExtractIcons", CharSet = CharSet.Unicode)]
    private static extern int PrivateExtractIcons(string path, int index, int cx, int cy, IntPtr[] icons, int[] ids, int count, int flags);

    [DllImport("user32", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Returns null when extraction fails or throws; the caller owns and disposes the bitmap.
    /// </summary>
    public static Bitmap Get(int px)
    {
        try
        {
            IntPtr[] icons = new IntPtr[1];
            int[] ids = new int[1];
            if (PrivateExtractIcons(Application.ExecutablePath, 0, px, px, icons, ids, 1, 0) > 0 && icons[0] != IntPtr.Zero)
            {
                try
                {
                    // Icon.FromHandle does not take ownership of the handle, so ToBitmap copies
                    // the pixels before the finally block destroys it.
                    using (Icon icon = Icon.FromHandle(icons[0]))
                    {
                        return icon.ToBitmap();
                    }
                }
                finally
                {
                    DestroyIcon(icons[0]);
                }
            }
        }
        catch
        {
        }
        return null;
    }

    public static bool Draw(Graphics g, RectangleF r, float scale)
    {
        // Pixel size is width times scale, never below 16: a 104-wide box at scale 1 asks for 104
        // px.
        int size = Math.Max(16, (int)Math.Round((double)(r.Width * scale)));
        using (Bitmap bmp = Get(size))
        {
            // False tells the caller to draw its own substitute.
            if (bmp == null)
                return false;
            InterpolationMode previous = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, r);
            g.InterpolationMode = previous;
            return true;
        }
    }
}
