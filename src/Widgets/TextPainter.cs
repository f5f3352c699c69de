/*
 * Draws one line of configured text into a widget area, optionally over a rounded card, in a style
 * chosen by c.Style: letter-spaced, glow, outline, or plain centred text in gold or a solid
 * colour. Paint works out the values all styles share (a font fitted to the padded width, an
 * opacity in 0..255 and a vertically centred line box), then hands them to a style branch that
 * draws the text and ends the call.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace ZenmeRa.Widgets;

internal static class TextPainter
{
    public static void Paint(Graphics g, Size size, WidgetConfig c)
    {
        int w = size.Width;
        int h = size.Height;
        // Areas narrower or shorter than 8 pixels draw nothing at all.
        if (w < 8 || h < 8) return;

        // Blank or whitespace-only content falls back to a fixed placeholder string, so the widget
        // never paints empty; other content is trimmed.
        string text = string.IsNullOrWhiteSpace(c.Content) ? "文本" : c.Content.Trim();

        // The card is skipped when background alpha is 0.02 or less, so nearly invisible
        // backgrounds cost nothing.
        if (c.BgAlpha > 0.02)
        {
            PaintKit.DrawCard(g, new Rectangle(0, 0, w - 1, h - 1), c.Radius, c.BgFill, 26);
        }

        // Padding is 6% of the width but at least 8 px on each side; for example, w=300 gives 18,
        // so the font is fitted to 264 px.
        float padX = Math.Max(8, w * 0.06f);
        // Outline text is bold so the stroked glyph edges have more room, and script families also
        // get italic.
        FontStyle style = c.Style == "outline" ? FontStyle.Bold : FontStyle.Regular;
        if (PaintKit.IsScript(c.FontFamily)) style |= FontStyle.Italic;

        using var font = PaintKit.FitFont(g, text, c.FontFamily, style, c.FontSize, w - padX * 2, 9);
        // TextAlpha is clamped to 0..1 before scaling; 0.5 gives 127.5, which Math.Round takes to
        // the even value 128.
        int ta = (int)Math.Round(Math.Clamp(c.TextAlpha, 0, 1) * 255);
        var color = PaintKit.Alpha(c.Text, ta);

        float th = font.GetHeight(g);
        // Centres the font's full line height, not the ink of the glyphs, inside the widget
        // height.
        float top = (h - th) / 2f;

        // Each special style returns here, so the plain drawing below runs only for other style
        // values; letter spacing is 10% of the configured font size.
        if (c.Style == "spaced") { PaintKit.DrawSpacedText(g, text, font, color, w / 2f, top, c.FontSize * 0.1f); return; }
        if (c.Style == "glow") { PaintGlow(g, w, text, font, c, top, th, ta); return; }
        if (c.Style == "outline") { PaintOutline(g, w, text, font, c, top, th, ta); return; }

        var rect = new RectangleF(0, top, w, th);
        if (c.GoldText) PaintKit.DrawGoldText(g, text, font, rect, StringAlignment.Center, StringAlignment.Center, ta);
        else PaintKit.DrawText(g, text, font, color, rect, StringAlignment.Center, StringAlignment.Center);
    }

    private static void PaintGlow(Graphics g, int w, string text, Font font, WidgetConfig c, float top, float th, int alpha)
    {
        // The halo is seven accent copies offset by up to 3 px, with alpha weights 72, 55 or 30
        // scaled by the text alpha; at alpha 128 the centre copy gets 72*128/255 = 36 after
        // integer division.
        var offs = new[] { (0f, 0f, 72), (2f, 0f, 55), (-2f, 0f, 55), (0f, 2f, 55), (0f, -2f, 55), (3f, 3f, 30), (-3f, -3f, 30) };
        var rect = new RectangleF(0, top, w, th);
        foreach (var (ox, oy, a) in offs)
            PaintKit.DrawText(g, text, font, PaintKit.Alpha(c.Accent, a * alpha / 255),
                new RectangleF(rect.X + ox, rect.Y + oy, rect.Width, rect.Height), StringAlignment.Center, StringAlignment.Center);

        // The real text is drawn last so it sits on top of the halo.
        if (c.GoldText) PaintKit.DrawGoldText(g, text, font, rect, StringAlignment.Center, StringAlignment.Center, alpha);
        else PaintKit.DrawText(g, text, font, PaintKit.Alpha(c.Text, alpha), rect, StringAlignment.Center, StringAlignment.Center);
    }

    private static void PaintOutline(Graphics g, int w, string text, Font font, WidgetConfig c, float top, float th, int alpha)
    {
        // The glyphs become a path so they can be centred by their actual ink bounds and stroked
        // rather than filled.
        using var path = new GraphicsPath();
        using (var fmt = new StringFormat(StringFormat.GenericTypographic))
            path.AddString(text, font.FontFamily, (int)font.Style, font.Size, PointF.Empty, fmt);

        RectangleF b = path.GetBounds();
        // For example, w=200 with bounds X=5 and Width=120 gives dx = 40 - 5 = 35, which centres
        // the ink horizontally; dy does the same inside the line box that starts at top.
        float dx = (w - b.Width) / 2f - b.X;
        float dy = top + (th - b.Height) / 2f - b.Y;
        using (var m = new Matrix())
        {
            m.Translate(dx, dy);
            path.Transform(m);
        }

        // The shadow is a copy moved 3 px right and 4 px down and filled before the stroke, so it
        // lies behind the outline.
        using (var shadow = (GraphicsPath)path.Clone())
        {
            using var m = new Matrix();
            m.Translate(3, 4);
            shadow.Transform(m);
            using var sb = new SolidBrush(PaintKit.Alpha(c.Accent, 70 * alpha / 255));
            g.FillPath(sb, shadow);
        }

        // Stroke width is 5% of the font size but at least 1.2; gold mode uses a fixed RGB colour
        // with the text alpha. The glyph interiors stay unfilled.
        using var pen = new Pen(c.GoldText ? Color.FromArgb(alpha, 218, 170, 60) : PaintKit.Alpha(c.Text, alpha), Math.Max(1.2f, c.FontSize * 0.05f));
        g.DrawPath(pen, path);
    }
}
