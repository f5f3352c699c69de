/*
 * Draws a picture widget from the image paths in the config, skipping paths whose files do not
 * exist. With none left, it draws a dashed placeholder. Otherwise the style chooses a side-by-side
 * grid of up to three images, a carousel driven by elapsed seconds, or the first image alone. Each
 * image is cropped to fill its cell inside a rounded clip. Bitmaps are loaded through a small
 * cache guarded by a lock.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenmeRa.Widgets;

internal static class ImagePainter
{
    static readonly object Gate = new();
    /// <summary>
    /// Keys compare case-insensitively, so differently cased spellings of one path share an entry.
    /// A failed load is stored as null and is not retried while the entry remains.
    /// </summary>
    static readonly Dictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static void Paint(Graphics g, Size size, WidgetConfig c, double seconds)
    {
        var w = size.Width; var h = size.Height;
        PaintKit.DrawPanelBackground(g, w, h, c);
        var images = c.Images.Where(File.Exists).ToList();
        if (images.Count == 0)
        {
            DrawPlaceholder(g, new RectangleF(6, 6, w - 12, h - 12), c);
            return;
        }
        var bounds = new RectangleF(6, 6, w - 12, h - 12);
        // The corner radius follows the config but is capped at 18% of the shorter side and
        // floored at 2. For bounds of 188×88 and a configured 20, this gives 15.
        var radius = Math.Max(2, Math.Min(c.Radius, (int)(Math.Min(bounds.Width, bounds.Height) * 0.18f)));
        switch (c.Style)
        {
            case "grid":
            {
                // Only the first three existing images are shown, in equal columns with 5 px gaps.
                var columns = Math.Min(3, images.Count);
                var gap = 5f;
                var cell = (bounds.Width - gap * (columns - 1)) / columns;
                for (var i = 0; i < columns; i++)
                {
                    var rect = new RectangleF(bounds.Left + i * (cell + gap), bounds.Top, cell, bounds.Height);
                    DrawCover(g, images[i], rect, radius);
                }
                break;
            }
            case "carousel":
            {
                // Each image stays for the configured interval, at least 2 seconds, then the index
                // wraps. With a 5 s interval, 3 images and 13 seconds elapsed, image 2 is shown.
                var index = (int)(seconds / Math.Max(2, c.CarouselSeconds)) % images.Count;
                DrawCover(g, images[index], bounds, radius);
                break;
            }
            default:
                DrawCover(g, images[0], bounds, radius);
                break;
        }
    }

    static void DrawCover(Graphics g, string path, RectangleF rect, int radius)
    {
        var bitmap = Load(path);
        if (bitmap == null) return;
        using var clip = Round.Create(Rectangle.Round(rect), radius);
        g.SetClip(clip);
        // Takes the larger scale factor so the image covers the whole rectangle, then crops a
        // centred source region of matching aspect. A 400×200 bitmap in a 100×100 cell gives scale
        // 0.5 and a 200×200 source starting at x=100.
        var scale = Math.Max(rect.Width / bitmap.Width, rect.Height / bitmap.Height);
        var drawW = rect.Width / scale;
        var drawH = rect.Height / scale;
        var sourceX = (bitmap.Width - drawW) / 2;
        var sourceY = (bitmap.Height - drawH) / 2;
        g.DrawImage(bitmap, rect, new RectangleF(sourceX, sourceY, drawW, drawH), GraphicsUnit.Pixel);
        // Resetting clears the whole clip region, not only the rounded clip set above.
        g.ResetClip();
    }

    static Bitmap? Load(string path)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(path, out var cached)) return cached;
            Bitmap? bitmap = null;
            try
            {
                using var image = Image.FromFile(path);
                // Copying into a new Bitmap lets the file-backed Image be disposed at once. GDI+
                // otherwise keeps the file open for the image's lifetime.
                bitmap = new Bitmap(image);
            }
            catch (Exception ex) { Log.Write("加载组件图片失败: " + ex.Message); }
            // Once more than 24 entries exist, the whole cache is emptied before the new entry is
            // added. This bounds memory at the cost of reloading the other images.
            if (Cache.Count > 24)
            {
                Cache.Clear();
            }
            Cache[path] = bitmap;
            return bitmap;
        }
    }

    static void DrawPlaceholder(Graphics g, RectangleF rect, WidgetConfig c)
    {
        using (var pen = new Pen(PaintKit.Alpha(c.Text, 70), 1.2f) { DashStyle = DashStyle.Dash })
        using (var path = Round.Create(Rectangle.Round(rect), Math.Max(2, c.Radius)))
            g.DrawPath(pen, path);
        using var hint = PaintKit.CreateFont(c.FontFamily, Math.Max(9f, c.FontSize * 0.28f));
        PaintKit.DrawText(g, "编辑时选择图片", hint, PaintKit.Alpha(c.Text, 95), rect, StringAlignment.Center, StringAlignment.Center);
    }
}
