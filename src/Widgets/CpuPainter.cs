/*
 * Draws the CPU monitor widget from the current SystemMonitor snapshot. It falls back to the demo
 * snapshot while live data is not ready or reports no cores. After the shared panel background it
 * picks a layout from Style: "ring" draws a usage arc with labels, "cores" draws a tile per core,
 * and any other value draws a big percentage with a history graph. CpuPercent and history use a
 * 0–100 scale, while per-core loads use 0–1.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenmeRa.Widgets;

/// <summary>CPU 监控小组件。</summary>
internal static class CpuPainter
{
    public static void Paint(Graphics g, Size size, WidgetConfig c)
    {
        MonitorSnapshot m = SystemMonitor.Snapshot;
        if (!m.Ready || m.CpuCores.Length == 0) m = SystemMonitor.Demo;
        int w = size.Width, h = size.Height;
        PaintKit.DrawPanelBackground(g, w, h, c);
        switch (c.Style)
        {
            case "ring": PaintRing(g, w, h, c, m); break;
            case "cores": PaintCores(g, w, h, c, m); break;
            default: PaintLine(g, w, h, c, m); break;
        }
    }

    private static void PaintLine(Graphics g, int w, int h, WidgetConfig c, MonitorSnapshot m)
    {
        float pad = Math.Max(10f, w * 0.06f);
        using var smallFont = PaintKit.CreateFont(c.FontFamily, Math.Max(9f, c.FontSize * 0.28f));
        // The font is sized to fit "100" so three digits never overflow, and about 30 px is
        // reserved on the right for the percent sign.
        using var bigFont = PaintKit.FitFont(g, "100", c.FontFamily, FontStyle.Bold, Math.Min(c.FontSize * 1.5f, h * 0.34f), w - pad * 2 - 30, 9f);
        PaintKit.DrawText(g, "CPU", smallFont, PaintKit.Alpha(c.Text, 150),
            new RectangleF(pad, h * 0.06f, w * 0.4f, 16), StringAlignment.Near, StringAlignment.Center);
        float bigTop = h * 0.14f;
        float bigHeight = bigFont.GetHeight(g);
        PaintKit.DrawText(g, Math.Round(m.CpuPercent).ToString("0"), bigFont, c.Text,
            new RectangleF(pad, bigTop, w - pad * 2 - 28, bigHeight), StringAlignment.Near, StringAlignment.Center);
        // The digits are measured with the typographic format so the "%" sits 3 px after the
        // actual glyphs rather than after padding.
        float percentW = g.MeasureString(Math.Round(m.CpuPercent).ToString("0"), bigFont, PointF.Empty, StringFormat.GenericTypographic).Width;
        using (var pctFont = PaintKit.CreateFont(c.FontFamily, Math.Max(11f, c.FontSize * 0.42f)))
            PaintKit.DrawText(g, "%", pctFont, c.Accent, new RectangleF(pad + percentW + 3, bigTop, 28, bigHeight),
                StringAlignment.Near, StringAlignment.Center);
        string threads = $"{m.Threads} 线程";
        PaintKit.DrawText(g, threads, smallFont, PaintKit.Alpha(c.Text, 120),
            new RectangleF(w * 0.42f, h * 0.16f, w * 0.52f, bigHeight), StringAlignment.Far, StringAlignment.Center);
        // 历史折线
        var historyRect = new RectangleF(pad, h * 0.58f, w - pad * 2, Math.Max(12, h * 0.32f));
        DrawHistory(g, historyRect, m.CpuHistory, c.Accent);
    }

    private static void DrawHistory(Graphics g, RectangleF rect, float[] history, Color accent)
    {
        // At least two samples are needed, because x is spread as i / (Length − 1). For example,
        // 101 samples over 200 px gives a 2 px step.
        if (history.Length < 2) return;
        using var line = new GraphicsPath();
        using var fill = new GraphicsPath();
        for (int i = 0; i < history.Length; i++)
        {
            float x = rect.Left + i / (float)(history.Length - 1) * rect.Width;
            float y = rect.Bottom - Math.Clamp(history[i], 0f, 100f) / 100f * rect.Height;
            // Each point is a zero-length line; consecutive lines in one figure are joined, which
            // builds the polyline. The fill figure starts at the bottom so it can close along the
            // baseline.
            if (i == 0) { line.AddLine(x, y, x, y); fill.AddLine(x, rect.Bottom, x, y); }
            else { line.AddLine(x, y, x, y); fill.AddLine(x, y, x, y); }
        }
        fill.AddLine(rect.Right, rect.Bottom, rect.Left, rect.Bottom);
        fill.CloseFigure();
        // An angle of 90° runs the gradient top to bottom, so the fill is strongest near the top
        // and fades out at the baseline.
        using (var brush = new LinearGradientBrush(rect, PaintKit.Alpha(accent, 88), PaintKit.Alpha(accent, 0), 90f))
            g.FillPath(brush, fill);
        using var pen = new Pen(accent, 1.6f) { LineJoin = LineJoin.Round };
        g.DrawPath(pen, line);
    }

    private static void PaintRing(Graphics g, int w, int h, WidgetConfig c, MonitorSnapshot m)
    {
        // The radius is at least 18 px, and the centre is kept at least r + 8 px from the left
        // edge so the ring is not clipped.
        float r = Math.Max(18f, Math.Min(w * 0.3f, h * 0.4f));
        float cx = Math.Max(r + 8, w * 0.26f);
        float cy = h / 2f;
        using (var track = new Pen(PaintKit.Alpha(c.Text, 24), Math.Max(4, r * 0.16f)))
            g.DrawEllipse(track, cx - r, cy - r, r * 2, r * 2);
        using (var ring = new Pen(c.Accent, Math.Max(4, r * 0.16f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(ring, cx - r, cy - r, r * 2, r * 2, -90f, Math.Clamp(m.CpuPercent, 0f, 100f) * 3.6f);
        using var numberFont = PaintKit.CreateFont(c.FontFamily, Math.Max(11f, r * 0.44f), FontStyle.Bold);
        PaintKit.DrawText(g, Math.Round(m.CpuPercent) + "%", numberFont, c.Text, new RectangleF(cx - r, cy - r, r * 2, r * 2),
            StringAlignment.Center, StringAlignment.Center);
        float tx = cx + r + 14;
        float tw = w - tx - 10;
        // The side labels are drawn only when more than 60 px remain to the right of the ring;
        // otherwise only the ring and number show.
        if (tw <= 60) return;
        using var titleFont = PaintKit.CreateFont(c.FontFamily, Math.Max(10f, c.FontSize * 0.38f), FontStyle.Bold);
        using var subFont = PaintKit.CreateFont(c.FontFamily, Math.Max(8f, c.FontSize * 0.24f));
        PaintKit.DrawText(g, "CPU", titleFont, c.Text, new RectangleF(tx, h * 0.3f, tw, 20), StringAlignment.Near, StringAlignment.Center);
        PaintKit.DrawText(g, m.Threads + " 线程", subFont, PaintKit.Alpha(c.Text, 120), new RectangleF(tx, h * 0.46f, tw, 18), StringAlignment.Near, StringAlignment.Center);
        PaintKit.DrawText(g, string.IsNullOrWhiteSpace(m.CpuName) ? "处理器" : m.CpuName, subFont, PaintKit.Alpha(c.Text, 90), new RectangleF(tx, h * 0.62f, tw, 18), StringAlignment.Near, StringAlignment.Center);
    }

    private static void PaintCores(Graphics g, int w, int h, WidgetConfig c, MonitorSnapshot m)
    {
        float pad = Math.Max(10f, w * 0.05f);
        using var font = PaintKit.CreateFont(c.FontFamily, Math.Max(9f, c.FontSize * 0.28f));
        PaintKit.DrawText(g, "CPU " + Math.Round(m.CpuPercent) + "%", font, PaintKit.Alpha(c.Text, 170),
            new RectangleF(pad, h * 0.06f, w - pad * 2, 16), StringAlignment.Near, StringAlignment.Center);
        PaintKit.DrawText(g, m.CpuCores.Length + " 核心", font, PaintKit.Alpha(c.Text, 100),
            new RectangleF(pad, h * 0.06f, w - pad * 2, 16), StringAlignment.Far, StringAlignment.Center);
        int count = Math.Max(1, m.CpuCores.Length);
        // The grid is wider than it is tall and limited to 3–8 columns. For 8 cores, √13.6 ≈ 3.69
        // gives 4 columns and 2 rows; for 16 cores, √27.2 ≈ 5.2 gives 6 columns and 3 rows.
        int columns = Math.Clamp((int)Math.Ceiling(Math.Sqrt(count * 1.7)), 3, 8);
        int rows = (int)Math.Ceiling(count / (double)columns);
        float top = h * 0.24f;
        float height = h - top - pad;
        float tileW = (w - pad * 2) / columns;
        float tileH = height / rows;
        float gap = Math.Min(5, tileW * 0.18f);
        for (int i = 0; i < count; i++)
        {
            int cx = i % columns, cy = i / columns;
            var rect = new RectangleF(pad + cx * tileW + gap / 2, top + cy * tileH + gap / 2, tileW - gap, tileH - gap);
            float load = Math.Clamp(m.CpuCores[i], 0f, 1f);
            // Loads above 0.72 use a fixed colour, loads above 0.4 use Accent2, and the rest use
            // Accent. Opacity rises with load from 70 up to 240.
            Color color = load > 0.72f ? Color.FromArgb(239, 113, 113) : load > 0.4f ? c.Accent2 : c.Accent;
            using var fill = new SolidBrush(PaintKit.Alpha(color, (int)(70 + load * 170)));
            using var path = Round.Create(Rectangle.Round(rect), 3);
            g.FillPath(fill, path);
        }
    }
}
