/*
 * Draws the date widget with the text formatted by the config, and draws nothing when the widget
 * is under 8 px or the text is empty. The "minimal" style draws only spaced, centred text. The
 * other styles add a tilted weekday signature, gold date text and a thin accent rule between them.
 * A panel background is added only when background opacity is above 0.02.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace ZenmeRa.Widgets;

internal static class DatePainter
{
    public static void Paint(Graphics g, Size size, WidgetConfig c)
    {
        int w = size.Width, h = size.Height;
        if (w < 8 || h < 8) return;
        DateTime now = DateTime.Now;
        string text = c.FormatDate(now);
        if (string.IsNullOrEmpty(text)) return;

        // 自绘底板：仅在背景不透明度 >0 时补一层半透明底，让文字在花哨壁纸上也清晰。
        if (c.BgAlpha > 0.02)
            PaintKit.DrawPanelBackground(g, w, h, c);

        string family = (c.DateFormat == "en" || c.DateFormat == "enWeek") ? "Bodoni MT" : c.FontFamily;
        // Opacity in the config is a 0–1 fraction and is converted to 0–255; the minimal style
        // also caps it at 230.
        int textA = (int)Math.Round(Math.Clamp(c.TextAlpha, 0, 1) * 255);
        if (c.Style == "minimal")
        {
            using var font = PaintKit.FitFont(g, text, family, FontStyle.Regular, c.FontSize, w * 0.88f, 9);
            float textH = font.GetHeight(g);
            PaintKit.DrawSpacedText(g, text, font, PaintKit.Alpha(c.Text, Math.Min(230, textA)),
                w / 2f, (h - textH) / 2f, 1.6f);
            return;
        }

        int sigA = (int)Math.Round(Math.Clamp(c.SignatureAlpha, 0, 1) * 255);
        // 日期之上的歪体签名行只显示星期名
        string signature = now.ToString("dddd", CultureInfo.InvariantCulture);
        using var sigFont = PaintKit.FitFont(g, signature, PaintKit.ScriptFamily, FontStyle.Italic, h * 0.66f, w * 0.9f, 9);
        // The −4° rotation is wrapped in Save and Restore so only the signature is tilted and the
        // date below stays level.
        var sigState = g.Save();
        g.RotateTransform(-4f);
        PaintKit.DrawText(g, signature, sigFont, PaintKit.Alpha(c.Signature, sigA),
            new RectangleF(w * 0.03f, -h * 0.01f, w * 0.94f, h * 0.72f), StringAlignment.Near, StringAlignment.Center);
        g.Restore(sigState);

        using var dateFont = PaintKit.FitFont(g, text, family, FontStyle.Regular, c.FontSize * 0.95f, w * 0.78f, 9);
        PaintKit.DrawGoldText(g, text, dateFont, new RectangleF(0, h * 0.52f, w, dateFont.GetHeight(g)), StringAlignment.Center, StringAlignment.Center, textA);
        using var pen = new Pen(PaintKit.Alpha(c.Accent, 160), 1.2f);
        g.DrawLine(pen, w * 0.32f, h * 0.48f, w * 0.68f, h * 0.48f);
    }
}
