/*
 * Paints a 32 by 32 bitmap on the first read of Value and turns it into an Icon. If drawing fails,
 * the error is logged and the stock application icon is used instead.
 */
using System.Drawing.Drawing2D;

namespace ZenmeRa;

/// <summary>The window icon, drawn in code so that no binary file ships with the source.</summary>
internal static class AppIcon
{
    static Icon? _value;

    /// <summary>
    /// The result, fallback included, is cached in _value, so later reads reuse it instead of
    /// drawing again.
    /// </summary>
    public static Icon Value => _value ??= Draw();

    static Icon Draw()
    {
        try
        {
            using var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var back = new LinearGradientBrush(new Rectangle(0, 0, 32, 32),
                    Color.FromArgb(59, 130, 246), Color.FromArgb(139, 92, 246), 45f);
                g.FillEllipse(back, 1, 1, 30, 30);
                using var pen = new Pen(Color.White, 3.2f) { LineJoin = LineJoin.Round };
                // The four points make three strokes: across the top, diagonally down to the left,
                // then across the bottom.
                g.DrawLines(pen, new[] { new Point(10, 10), new Point(22, 10), new Point(10, 22), new Point(22, 22) });
            }
            return Icon.FromHandle(bitmap.GetHicon());
        }
        catch (Exception ex)
        {
            Log.Write("绘制图标失败: " + ex.Message);
            return SystemIcons.Application;
        }
    }
}
