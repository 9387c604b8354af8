using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Argus;

namespace TorlaVel.Scanner;

internal static class ScreenGrabber
{
    /// <summary>Cells captured each way from the cursor: room for a large item and its tooltip.</summary>
    private const int Reach = 4;

    /// <summary>
    /// A square of <see cref="Reach"/> cells each way around the cursor, cut to the game's client
    /// area, e.g. 504 x 504 px at 1080 p with the cursor away from the edges.
    /// </summary>
    public static Rectangle Area(Rectangle game, Point cursor, double pitch)
    {
        int half = (int)Math.Ceiling(Reach * pitch);
        return Rectangle.Intersect(game, new Rectangle(cursor.X - half, cursor.Y - half, 2 * half, 2 * half));
    }

    /// <summary>Copies the screen pixels of <paramref name="area"/> into a frame (B, G, R, A per pixel).</summary>
    public static PixelFrame Grab(Rectangle area)
    {
        using var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bitmap))
            g.CopyFromScreen(area.Location, Point.Empty, area.Size);
        BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, area.Size), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            int row = area.Width * 4;
            var pixels = new byte[row * area.Height];
            // Stride may be padded, so rows are copied one by one.
            for (int y = 0; y < area.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * row, row);
            return new PixelFrame(area.Width, area.Height, pixels);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
