/*
 * Draws the memory widget from SystemMonitor's current snapshot, and uses the fixed Demo snapshot
 * until a sample is ready and reports a positive total. Paint lays down the panel background, then
 * picks a layout from the config's style. "stack" gives a segmented bar with a four-item legend,
 * and any other value gives a ring gauge with a text column and progress bar. Every position and
 * size comes from the widget's width and height, and the painters keep no state between calls.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenmeRa.Widgets;

internal static class MemoryPainter
{
    public static void Paint(Graphics g, Size size, WidgetConfig c)
    {
        var snap = SystemMonitor.Snapshot;
        // The first tick only stores CPU baselines and publishes Ready as false, so the first
        // paints after start show Demo figures instead of an empty gauge.
        if (!snap.Ready || snap.MemTotalGb <= 0) snap = SystemMonitor.Demo;
        var w = size.Width;
        var h = size.Height;

        PaintKit.DrawPanelBackground(g, w, h, c);

        if (c.Style == "stack") PaintStack(g, w, h, c, snap);
        else PaintRing(g, w, h, c, snap);
    }

    private static void PaintRing(Graphics g, int w, int h, WidgetConfig c, MonitorSnapshot snap)
    {
        // Radius is the smaller of 28% of width and 36% of height, and at least 18. For example,
        // 300×120 gives min(84, 43.2) = 43.2 and a line width of about 6.9.
        var radius = Math.Max(18, Math.Min(w * 0.28f, h * 0.36f));
        var lineWidth = Math.Max(4f, radius * 0.16f);
        // The centre sits near a quarter of the width, but at least radius + 8 from the left edge,
        // so the ring keeps an 8 px left margin.
        var cx = Math.Max(radius + 8, w * 0.24f);
        var cy = h / 2f;

        using (var track = new Pen(PaintKit.Alpha(c.Text, 24), lineWidth))
            g.DrawEllipse(track, cx - radius, cy - radius, radius * 2, radius * 2);

        // The arc starts at -90°, the top, and sweeps clockwise 3.6° per percent. Clamping keeps
        // the sweep within 0..360°.
        using (var arc = new Pen(c.Accent, lineWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(arc, cx - radius, cy - radius, radius * 2, radius * 2, -90f, Math.Clamp((float)snap.MemPercent, 0f, 100f) * 3.6f);

        using var valueFont = PaintKit.CreateFont(c.FontFamily, Math.Max(11f, radius * 0.42f), FontStyle.Bold);
        PaintKit.DrawText(g, $"{Math.Round(snap.MemPercent)}%", valueFont, c.Text, new RectangleF(cx - radius, cy - radius, radius * 2, radius * 2), StringAlignment.Center, StringAlignment.Center, false);

        // The text column starts 14 px right of the ring and keeps a 10 px right margin. At 70 px
        // or less, only the ring and its centre figure are drawn.
        var textLeft = cx + radius + 14;
        var textWidth = w - textLeft - 10;
        if (textWidth <= 70) return;

        using var usedFont = PaintKit.CreateFont(c.FontFamily, Math.Max(11f, c.FontSize * 0.46f), FontStyle.Bold);
        using var subFont = PaintKit.CreateFont(c.FontFamily, Math.Max(8f, c.FontSize * 0.24f), FontStyle.Regular);
        PaintKit.DrawText(g, $"{snap.MemUsedGb:0.0} / {snap.MemTotalGb:0} GB", usedFont, c.Text, new RectangleF(textLeft, h * 0.30f, textWidth, 26f), StringAlignment.Near, StringAlignment.Center, false);
        PaintKit.DrawText(g, $"已用 {Math.Round(snap.MemPercent)}%", subFont, PaintKit.Alpha(c.Text, 120), new RectangleF(textLeft, h * 0.46f, textWidth, 18f), StringAlignment.Near, StringAlignment.Center, false);

        var barRect = new RectangleF(textLeft, h * 0.66f, textWidth, Math.Max(4f, h * 0.045f));
        using (var barPath = Round.Create(Rectangle.Round(barRect), (int)(barRect.Height / 2)))
        using (var barBack = new SolidBrush(PaintKit.Alpha(c.Text, 30)))
            g.FillPath(barBack, barPath);

        // The fill covers the used share of the track, so 45% of a 200 px bar is 90 px. At 1 px or
        // less the method ends without drawing the fill.
        var fillRect = barRect; fillRect.Width = (float)(barRect.Width * snap.MemPercent / 100.0);
        if (fillRect.Width <= 1f) return;
        using var fillPath = Round.Create(Rectangle.Round(fillRect), (int)(barRect.Height / 2));
        // The gradient spans the whole track rather than the fill, so each x keeps its colour as
        // usage changes.
        using var fillBrush = new LinearGradientBrush(barRect, c.Accent, c.Accent2, 0f);
        g.FillPath(fillBrush, fillPath);
    }

    private static void PaintStack(Graphics g, int w, int h, WidgetConfig c, MonitorSnapshot snap)
    {
        // This margin is 5.5% of width and at least 10 px. It serves as the left margin, the right
        // margin and the legend's bottom margin.
        var left = Math.Max(10, w * 0.055f);
        var right = left;
        using var smallFont = PaintKit.CreateFont(c.FontFamily, Math.Max(9f, c.FontSize * 0.28f), FontStyle.Regular);

        PaintKit.DrawText(g, $"内存 {Math.Round(snap.MemPercent)}%", smallFont, PaintKit.Alpha(c.Text, 170), new RectangleF(left, h * 0.07f, w - left - right, 16), StringAlignment.Near, StringAlignment.Center, false);
        PaintKit.DrawText(g, $"{snap.MemUsedGb:0.0} / {snap.MemTotalGb:0} GB", smallFont, PaintKit.Alpha(c.Text, 110), new RectangleF(left, h * 0.07f, w - left - right, 16), StringAlignment.Far, StringAlignment.Center, false);

        var barRect = new RectangleF(left, h * 0.24f, w - left - right, Math.Max(10f, h * 0.1f));
        using (var path = Round.Create(Rectangle.Round(barRect), (int)(barRect.Height / 2)))
        using (var track = new SolidBrush(PaintKit.Alpha(c.Text, 22)))
            g.FillPath(track, path);

        var total = Math.Max(0.01, snap.MemTotalGb);
        // Apps is derived the same way as MemAppsGb, and every part is floored at zero. With Demo
        // figures the parts are 4.6, 1.6, 1.0 and 8.8 GB, which add up to the 16 GB total and fill
        // the bar exactly.
        var segments = new[]
        {
            (Value: Math.Max(0, snap.MemUsedGb - snap.MemKernelGb - snap.MemCacheGb), Color: c.Accent),
            (Value: Math.Max(0, snap.MemKernelGb), Color: c.Accent2),
            (Value: Math.Max(0, snap.MemCacheGb), Color: Color.FromArgb(251, 191, 36)),
            (Value: Math.Max(0, snap.MemFreeGb), Color: PaintKit.Alpha(c.Text, 40)),
        };

        var x = barRect.Left;
        using (var clipPath = Round.Create(Rectangle.Round(barRect), (int)(barRect.Height / 2)))
        {
            g.SetClip(clipPath);
            foreach (var seg in segments)
            {
                // Each width is its share of the total; for example, 4.6/16 of 300 px is 86.25 px.
                // Slivers of 0.5 px or less are skipped and do not advance x.
                var width = (float)(seg.Value / total * barRect.Width);
                if (width <= 0.5f) continue;
                using var brush = new SolidBrush(seg.Color);
                g.FillRectangle(brush, x, barRect.Top, width, barRect.Height);
                x += width;
            }
            g.ResetClip();
        }

        var rows = new[]
        {
            (Name: "应用", Value: segments[0].Value, Color: c.Accent),
            (Name: "内核", Value: segments[1].Value, Color: c.Accent2),
            (Name: "缓存", Value: segments[2].Value, Color: segments[2].Color),
            (Name: "可用", Value: segments[3].Value, Color: PaintKit.Alpha(c.Text, 80)),
        };

        var rowTop = barRect.Bottom + Math.Max(8f, h * 0.06f);
        // The space under the bar, minus the bottom margin, is split into two rows of at least 14
        // px. i % 2 picks the column and i / 2 picks the row.
        var rowHeight = Math.Max(14f, (h - rowTop - left) / 2);
        var colWidth = (w - left * 2) / 2;
        for (var i = 0; i < rows.Length; i++)
        {
            var rx = left + (i % 2) * colWidth;
            var ry = rowTop + (i / 2) * rowHeight;
            using (var dot = new SolidBrush(rows[i].Color))
                g.FillRectangle(dot, rx, ry + rowHeight / 2 - 3, 6, 6);
            PaintKit.DrawText(g, $"{rows[i].Name}  {rows[i].Value:0.0} GB", smallFont, PaintKit.Alpha(c.Text, 150), new RectangleF(rx + 11, ry, colWidth - 14, rowHeight), StringAlignment.Near, StringAlignment.Center, false);
        }
    }
}
