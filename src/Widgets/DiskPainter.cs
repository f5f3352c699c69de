/*
 * Draws a disk-usage widget onto a supplied Graphics, either as horizontal bars or as a donut
 * chart, depending on the config style. Paint draws the shared panel background, then reads the
 * latest monitor snapshot. If that snapshot lists no disks, it uses the demo snapshot's disks
 * instead. Either painter is then called with that list. Both painters colour disks by index: the
 * first two use the config's accent colours and later ones come from a fixed palette.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenmeRa.Widgets;

internal static class DiskPainter
{
    /// <summary>
    /// Colours for disks from index 2 onward, picked by index modulo its six entries, so index 2
    /// gets the third colour.
    /// </summary>
    static readonly Color[] Palette = { Color.FromArgb(236, 72, 153), Color.FromArgb(59, 130, 246), Color.FromArgb(52, 211, 153), Color.FromArgb(251, 191, 36), Color.FromArgb(167, 139, 250), Color.FromArgb(244, 114, 182) };

    public static void Paint(Graphics g, Size size, WidgetConfig c)
    {
        var w = size.Width; var h = size.Height;
        PaintKit.DrawPanelBackground(g, w, h, c);
        var snap = SystemMonitor.Snapshot;
        // Falling back to demo data keeps the widget from rendering empty when no real disks were
        // read.
        var disks = snap.Disks.Count > 0 ? snap.Disks : SystemMonitor.Demo.Disks;
        // Any style other than "donut", including an unset one, draws bars.
        if (c.Style == "donut") PaintDonut(g, w, h, c, disks);
        else PaintBars(g, w, h, c, disks);
    }

    static void PaintBars(Graphics g, int w, int h, WidgetConfig c, List<DiskSnapshot> disks)
    {
        // Padding is 5% of width but never under 10 px, so widths up to 200 get exactly 10.
        var pad = Math.Max(10f, w * 0.05f);
        using var nameFont = PaintKit.CreateFont(c.FontFamily, Math.Max(9f, c.FontSize * 0.27f), FontStyle.Bold);
        using var numberFont = PaintKit.CreateFont(c.FontFamily, Math.Max(8f, c.FontSize * 0.22f));
        // At most five disks are shown, and the remaining height is split evenly among them. For
        // example, h=200, pad=10 and 3 disks give rows of (200-20)/3 = 60 px. Math.Max avoids
        // dividing by zero when the list is empty.
        var count = Math.Min(disks.Count, 5);
        var rowHeight = (h - pad * 2) / Math.Max(1, count);
        for (var i = 0; i < count; i++)
        {
            var d = disks[i];
            var y = pad + i * rowHeight;
            var title = d.Name + (string.IsNullOrWhiteSpace(d.Label) ? "" : "  " + d.Label);
            PaintKit.DrawText(g, title, nameFont, PaintKit.Alpha(c.Text, 190), new RectangleF(pad, y, w * 0.55f, 16), StringAlignment.Near, StringAlignment.Center);
            PaintKit.DrawText(g, $"{d.UsedGb:0} / {d.TotalGb:0} GB", numberFont, PaintKit.Alpha(c.Text, 110), new RectangleF(w * 0.45f, y, w * 0.5f - pad, 16), StringAlignment.Far, StringAlignment.Center);
            // The track sits 19 px below the row top, under the 16 px text line. Its height is 16%
            // of the row, at least 4 px; a 60 px row gives 9.6 px.
            var track = new RectangleF(pad, y + 19, w - pad * 2, Math.Max(4f, rowHeight * 0.16f));
            using (var path = Round.Create(Rectangle.Round(track), (int)(track.Height / 2)))
            using (var brush = new SolidBrush(PaintKit.Alpha(c.Text, 24))) g.FillPath(brush, path);
            var fill = track;
            // Percent is clamped to 0–100 before scaling, so out-of-range readings never overflow
            // the track.
            fill.Width = track.Width * Math.Clamp(d.Percent / 100f, 0f, 1f);
            // Fills of 1 px or less are skipped, so a near-empty disk shows only the track.
            if (fill.Width > 1f)
            {
                var color = i switch { 0 => c.Accent, 1 => c.Accent2, _ => Palette[i % Palette.Length] };
                using var path = Round.Create(Rectangle.Round(fill), (int)(track.Height / 2));
                using var brush = new SolidBrush(color);
                g.FillPath(brush, path);
            }
        }
    }

    static void PaintDonut(Graphics g, int w, int h, WidgetConfig c, List<DiskSnapshot> disks)
    {
        // The outer radius is the smaller of 22% width and 36% height, at least 24 px. The ring is
        // drawn toward the left edge so the legend fits on the right.
        var outer = Math.Max(24f, Math.Min(w * 0.22f, h * 0.36f));
        var cx = outer + Math.Max(18f, w * 0.08f);
        var cy = h / 2f;
        var stroke = Math.Max(8f, outer * 0.34f);
        var rect = new RectangleF(cx - outer, cy - outer, outer * 2, outer * 2);
        using (var track = new Pen(PaintKit.Alpha(c.Text, 22), stroke)) g.DrawEllipse(track, rect);
        // Slices are proportional to each disk's total capacity, not its usage. The 0.01 floor
        // avoids dividing by zero when all totals are zero.
        var total = Math.Max(0.01, disks.Sum(d => d.TotalGb));
        var used = disks.Sum(d => d.UsedGb);
        // Drawing starts at the top of the circle (-90°) and proceeds clockwise. Each arc is inset
        // 1.5° at both ends to leave a 3° gap, but keeps at least 1° of sweep. For example, disks
        // of 500 and 1500 GB get sweeps of 90° and 270°. The first arc is then drawn from -88.5°
        // for 87°.
        var start = -90f;
        for (var i = 0; i < disks.Count; i++)
        {
            var sweep = (float)(disks[i].TotalGb / total * 360);
            var color = i switch { 0 => c.Accent, 1 => c.Accent2, _ => Palette[i % Palette.Length] };
            using (var pen = new Pen(color, stroke) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
                g.DrawArc(pen, rect, start + 1.5f, Math.Max(1f, sweep - 3));
            start += sweep;
        }
        using var centerFont = PaintKit.CreateFont(c.FontFamily, Math.Max(10f, outer * 0.3f), FontStyle.Bold);
        // The centre figure is the used space summed over all disks, not a percentage.
        PaintKit.DrawText(g, $"{used:0}G", centerFont, c.Text, new RectangleF(cx - outer, cy - outer * 0.4f, outer * 2, outer * 0.7f), StringAlignment.Center, StringAlignment.Center);
        using var subFont = PaintKit.CreateFont(c.FontFamily, Math.Max(7f, outer * 0.17f));
        PaintKit.DrawText(g, "已用", subFont, PaintKit.Alpha(c.Text, 100), new RectangleF(cx - outer, cy + outer * 0.06f, outer * 2, 14), StringAlignment.Center, StringAlignment.Center);
        // The legend starts right of the ring plus one stroke width and a 16 px margin. It is
        // skipped entirely when less than 61 px of width remains, and shows at most four disks.
        var legendX = cx + outer + stroke + 16f;
        var legendW = w - legendX - 10;
        var rows = Math.Min(disks.Count, 4);
        for (var i = 0; i < rows && legendW > 60; i++)
        {
            var y = h * 0.24f + i * (h * 0.16f);
            var color = i switch { 0 => c.Accent, 1 => c.Accent2, _ => Palette[i % Palette.Length] };
            using (var brush = new SolidBrush(color)) g.FillRectangle(brush, legendX, y + 5, 7, 7);
            PaintKit.DrawText(g, disks[i].Name + "  " + disks[i].TotalGb.ToString("0") + "G", subFont, PaintKit.Alpha(c.Text, 150), new RectangleF(legendX + 12, y, legendW, 18), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
