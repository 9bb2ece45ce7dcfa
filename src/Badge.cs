/*
 * Draws a numbered red badge in two forms: a 16-pixel WPF image, and a 32-pixel Windows Forms icon
 * that lays the badge over the executable's own icon. Both show "9+" for counts above nine and use
 * a smaller font when the label has two characters.
 */
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using SmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Windows.Point;

namespace Softphone;

/// <summary>Red count badge for the taskbar button and the tray icon.</summary>
public static class Badge
{
    /// <remarks>The handle from GetHicon is not freed by Icon.FromHandle, so it is destroyed once the icon has been cloned.</remarks>
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

    public static ImageSource Create(int count)
    {
        // Counts from 10 up show 9+, so the label never exceeds two characters.
        var text = count > 9 ? "9+" : count.ToString(CultureInfo.InvariantCulture);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            var red = new SolidColorBrush(System.Windows.Media.Color.FromRgb(194, 8, 66)); // SELLEZA red
            ctx.DrawRoundedRectangle(red, null, new System.Windows.Rect(0, 0, 16, 16), 2, 2);
            // Two-character labels use size 9 instead of 11 so they fit the 16-unit square, and
            // the label is centred using its measured size.
            var label = new FormattedText(text, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"), text.Length > 1 ? 9 : 11, Brushes.White, 1.0);
            ctx.DrawText(label, new Point((16 - label.Width) / 2, (16 - label.Height) / 2));
        }
        // At 96 DPI one unit is one pixel, so the 16-unit drawing fills the 16-pixel bitmap
        // exactly.
        var bitmap = new RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable, so it can be shared and used from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The app icon with a red count badge, for the notification area.</summary>
    public static Icon TrayIcon(int count)
    {
        // The icon is requested at 32 by 32, so the badge coordinates below line up with the
        // bitmap.
        using var associated = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        using var icon = new Icon(associated, 32, 32);
        using var bitmap = icon.ToBitmap();
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var red = new SolidBrush(System.Drawing.Color.FromArgb(194, 8, 66));
            // The 18-pixel square starting at 14,14 ends at 32 and fills the bottom-right corner.
            g.FillRectangle(red, 14, 14, 18, 18);
            var text = count > 9 ? "9+" : count.ToString(CultureInfo.InvariantCulture);
            // Sizes are in pixels, 8 for two characters and 11 for one, so the label fits the
            // 18-pixel square.
            using var font = new Font("Segoe UI", text.Length > 1 ? 8 : 11, FontStyle.Bold, GraphicsUnit.Pixel);
            var size = g.MeasureString(text, font);
            g.DrawString(text, font, System.Drawing.Brushes.White, 14 + (18 - size.Width) / 2, 14 + (18 - size.Height) / 2);
        }

        var handle = bitmap.GetHicon();
        try
        {
            using var temp = Icon.FromHandle(handle);
            // The returned clone belongs to the caller, who must dispose it.
            return (Icon)temp.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
}
