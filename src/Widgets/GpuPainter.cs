using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenmeRa.Widgets;

/// <summary>
/// Draws a GPU widget from the current monitor snapshot. When no GPU is available, it shows only a
/// centred title and a hint line. Otherwise the config style chooses one of three layouts: "ring"
/// gives a half-gauge, "info" gives text rows, and anything else gives a headline number with two
/// usage bars. The bar layout uses DrawUsageRow for core load and for video memory. Each row has a
/// label, a right-aligned value and a rounded progress bar.
/// </summary>
internal static class GpuPainter
{
    public static void Paint(Graphics g, Size size, WidgetConfig c)
    {
        var w = size.Width; var h = size.Height;
        PaintKit.DrawPanelBackground(g, w, h, c);
        var snap = SystemMonitor.Snapshot;
        if (!snap.GpuAvailable)
        {
            using var title = PaintKit.CreateFont(c.FontFamily, Math.Max(11f, c.FontSize * 0.42f), FontStyle.Bold);
            using var hint = PaintKit.CreateFont(c.FontFamily, Math.Max(8f, c.FontSize * 0.24f));
            PaintKit.DrawText(g, "GPU", title, PaintKit.Alpha(c.Text, 190), new RectangleF(0, h * 0.32f, w, 24), StringAlignment.Center, StringAlignment.Center);
            PaintKit.DrawText(g, "未检测到可读取的显卡", hint, PaintKit.Alpha(c.Text, 100), new RectangleF(0, h * 0.5f, w, 18), StringAlignment.Center, StringAlignment.Center);
            // Returning here means the layout painters never see a snapshot without a GPU.
            return;
        }
        switch (c.Style)
        {
            case "ring": PaintRing(g, w, h, c, snap); break;
            case "info": PaintInfo(g, w, h, c, snap); break;
            default: PaintBars(g, w, h, c, snap); break;
        }
    }

    static void PaintBars(Graphics g, int w, int h, WidgetConfig c, MonitorSnapshot snap)
    {
        var pad = Math.Max(10f, w * 0.06f);
        using var label = PaintKit.CreateFont(c.FontFamily, Math.Max(8f, c.FontSize * 0.26f));
        using var big = PaintKit.CreateFont(c.FontFamily, Math.Max(14f, c.FontSize * 0.95f), FontStyle.Bold);
        // The headline prefers temperature and shows load only when no positive temperature was
        // read. The unit label on the next draw follows the same test, so number and unit always
        // match.
        var headline = snap.GpuTempC > 0 ? Math.Round(snap.GpuTempC).ToString("0") : Math.Round(snap.GpuPercent).ToString("0");
        // The headline rectangle takes the font's own line height, so large font sizes are not
        // clipped.
        var headHeight = big.GetHeight(g);
        PaintKit.DrawText(g, headline, big, c.Text, new RectangleF(pad, h * 0.08f, w - pad * 2, headHeight), StringAlignment.Near, StringAlignment.Center);
        PaintKit.DrawText(g, snap.GpuTempC > 0 ? "°C" : "%", label, c.Accent, new RectangleF(pad + 52, h * 0.12f, 40, headHeight), StringAlignment.Near, StringAlignment.Center);
        using (var nameFont = PaintKit.CreateFont(c.FontFamily, Math.Max(8f, c.FontSize * 0.22f)))
        {
            PaintKit.DrawText(g, string.IsNullOrWhiteSpace(snap.GpuName) ? "GPU" : snap.GpuName, nameFont, PaintKit.Alpha(c.Text, 100), new RectangleF(w * 0.45f, h * 0.14f, w * 0.49f - pad, 18), StringAlignment.Far, StringAlignment.Center);
        }
        var rowY = h * 0.46f;
        // The two rows sit at 46% and 70% of the height. Each uses the same inner width as the
        // header.
        DrawUsageRow(g, pad, rowY, w - pad * 2, h * 0.1f, "核心占用", Math.Round(snap.GpuPercent).ToString() + "%", snap.GpuPercent / 100f, c.Accent, label, c.Text);
        // Memory percentage is 0 when the total is unknown or zero, which avoids a division by
        // zero. With 3 of 8 GB used, the bar fills 37.5%.
        var memPercent = snap.GpuMemTotalGb > 0 ? snap.GpuMemUsedGb / snap.GpuMemTotalGb * 100 : 0;
        DrawUsageRow(g, pad, rowY + h * 0.24f, w - pad * 2, h * 0.1f, "显存", $"{snap.GpuMemUsedGb:0.0} / {snap.GpuMemTotalGb:0} GB", (float)memPercent / 100f, c.Accent2, label, c.Text);
    }

    /// <summary>
    /// Splits the width in half for the label (left) and the value (right) on one 16 px text line.
    /// It then draws an empty rounded track 18 px lower with the filled part over it. The fraction
    /// is clamped to 0–1, and fills of 1 px or less are not drawn.
    /// </summary>
    static void DrawUsageRow(Graphics g, float x, float y, float width, float height, string label, string value, float percent, Color color, Font font, Color textColor)
    {
        PaintKit.DrawText(g, label, font, PaintKit.Alpha(textColor, 150), new RectangleF(x, y, width * 0.5f, 16), StringAlignment.Near, StringAlignment.Center);
        PaintKit.DrawText(g, value, font, PaintKit.Alpha(textColor, 120), new RectangleF(x + width * 0.5f, y, width * 0.5f, 16), StringAlignment.Far, StringAlignment.Center);
        // Track thickness is 28% of the given height, never under 3 px.
        var track = new RectangleF(x, y + 18, width, Math.Max(3f, height * 0.28f));
        using (var path = Round.Create(Rectangle.Round(track), (int)(track.Height / 2)))
        using (var brush = new SolidBrush(PaintKit.Alpha(textColor, 26))) g.FillPath(brush, path);
        var fill = track; fill.Width = track.Width * Math.Clamp(percent, 0f, 1f);
        if (fill.Width > 1f)
        {
            using var path = Round.Create(Rectangle.Round(fill), (int)(track.Height / 2));
            using var brush = new SolidBrush(color);
            g.FillPath(brush, path);
        }
    }

    static void PaintRing(Graphics g, int w, int h, WidgetConfig c, MonitorSnapshot snap)
    {
        // The gauge centre sits at 58% of the height, so the upper half-circle drawn below stays
        // inside the panel.
        var outer = Math.Max(24f, Math.Min(w * 0.34f, h * 0.42f));
        var cx = w / 2f;
        var cy = h * 0.58f;
        var stroke = Math.Max(4f, outer * 0.16f);
        var rect = new RectangleF(cx - outer, cy - outer, outer * 2, outer * 2);
        // GDI+ angles run clockwise from the positive x-axis with y pointing down. Starting at
        // 180° and sweeping 180° therefore traces the top half from left to right.
        using (var track = new Pen(PaintKit.Alpha(c.Text, 24), stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(track, rect, 180, 180);
        using (var arc = new Pen(c.Accent, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(arc, rect, 180, Math.Clamp(snap.GpuPercent, 0f, 100f) * 1.8f);
        using var big = PaintKit.CreateFont(c.FontFamily, Math.Max(12f, outer * 0.4f), FontStyle.Bold);
        PaintKit.DrawText(g, Math.Round(snap.GpuPercent).ToString() + "%", big, c.Text, new RectangleF(cx - outer, cy - outer * 0.55f, outer * 2, outer * 0.7f), StringAlignment.Center, StringAlignment.Center);
        using var sub = PaintKit.CreateFont(c.FontFamily, Math.Max(8f, c.FontSize * 0.24f));
        // The temperature is included in the subtitle only when a positive reading exists;
        // otherwise only memory use is shown.
        var tail = snap.GpuTempC > 0 ? Math.Round(snap.GpuTempC).ToString() + "°C · 显存 " + snap.GpuMemUsedGb.ToString("0.0") + "G" : "显存 " + snap.GpuMemUsedGb.ToString("0.0") + "G";
        PaintKit.DrawText(g, tail, sub, PaintKit.Alpha(c.Text, 110), new RectangleF(0, cy + 8, w, 18), StringAlignment.Center, StringAlignment.Center);
    }

    static void PaintInfo(Graphics g, int w, int h, WidgetConfig c, MonitorSnapshot snap)
    {
        var pad = Math.Max(10f, w * 0.06f);
        using var name = PaintKit.CreateFont(c.FontFamily, Math.Max(9f, c.FontSize * 0.34f), FontStyle.Bold);
        using var line = PaintKit.CreateFont(c.FontFamily, Math.Max(8f, c.FontSize * 0.25f));
        PaintKit.DrawText(g, string.IsNullOrWhiteSpace(snap.GpuName) ? "GPU" : snap.GpuName, name, c.Text, new RectangleF(pad, h * 0.1f, w - pad * 2, 22), StringAlignment.Near, StringAlignment.Center);
        // The temperature row shows "--" instead of a number when no positive reading exists,
        // keeping all three rows present.
        var rows = new[]
        {
            "占用   " + Math.Round(snap.GpuPercent).ToString() + "%",
            "温度   " + (snap.GpuTempC > 0 ? Math.Round(snap.GpuTempC).ToString() + " °C" : "--"),
            "显存   " + snap.GpuMemUsedGb.ToString("0.0") + " / " + snap.GpuMemTotalGb.ToString("0") + " GB"
        };
        for (var i = 0; i < rows.Length; i++)
            PaintKit.DrawText(g, rows[i], line, PaintKit.Alpha(c.Text, 150), new RectangleF(pad, h * 0.38f + i * h * 0.19f, w - pad * 2, 18), StringAlignment.Near, StringAlignment.Center);
    }
}
