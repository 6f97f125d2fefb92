/*
 * Draws the tray icon in code: a plain placeholder, as the program ships no artwork.
 */
using System.Drawing;

internal static class TrayIcon
{
    public static Icon Create()
    {
        using (var bmp = new Bitmap(16, 16))
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.FillRectangle(Brushes.SteelBlue, 1, 3, 14, 10);
            g.FillRectangle(Brushes.Gold, 3, 6, 4, 4);
            return Icon.FromHandle(bmp.GetHicon());
        }
    }
}
