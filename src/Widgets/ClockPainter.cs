/*
 * Paints one frame of a clock widget with GDI+ onto a caller-supplied Graphics of a given size,
 * picking a look from the config's Style string. Paint reads the clock, builds the formatted time
 * and a combined date-and-weekday line, and hands them to one private painter per style; any
 * unrecognised style gets the glass look. Each painter works out a layout from the width and
 * height alone: most centre a time-plus-date block vertically and draw a background card only when
 * the background alpha exceeds 0.02. No state is kept between frames apart from the static segment
 * table, so the caller must repaint to advance the time.
 */
using System.Drawing.Drawing2D;

namespace ZenmeRa.Widgets;

/// <summary>
/// 时钟组件绘制器（GDI+）
/// 职责：根据当前时间与风格参数绘制时钟（数字/玻璃/霓虹/极简/模拟/拨盘/弧形环/胶囊/LED/海报/描边/签名）。
/// </summary>
internal static class ClockPainter
{
    /// <summary>
    /// Entry point for every style. It gathers the shared inputs once (time string, sub line, date
    /// font) and dispatches on c.Style. Each case returns immediately, so exactly one painter runs
    /// per call.
    /// </summary>
    public static void Paint(Graphics g, Size size, WidgetConfig c)
    {
        var w = size.Width;
        var h = size.Height;
        // Surfaces smaller than 8 px in either direction are skipped entirely. This keeps layout
        // maths such as padding subtraction and font fitting away from near-zero or negative
        // sizes.
        if (w < 8 || h < 8) return;

        var now = DateTime.Now;
        var time = c.FormatTime(now);
        var date = c.FormatDate(now);
        // The weekday is requested only when ShowWeek is set. Otherwise it stays empty and is
        // filtered out of the sub line below.
        var week = c.ShowWeek ? WidgetConfig.Weekday(now.DayOfWeek, false) : "";
        // The sub line exists only when the date is non-blank, so a weekday is never shown on its
        // own. Blank parts are dropped and the rest are joined with two spaces; an empty sub line
        // tells every painter to skip its date row.
        var sub = string.IsNullOrWhiteSpace(date)
            ? ""
            : string.Join("  ", new[] { date, week }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // The date font scales with the main font but never drops below 9. For example, FontSize
        // 48 gives 14.4, while FontSize 20 gives max(9, 6) = 9.
        var dateSize = Math.Max(9f, c.FontSize * 0.30f);

        // Created once here for the painters that take a Font. Flip, analog and signature receive
        // only a size or nothing, and build their own fonts.
        using var dateFont = PaintKit.CreateFont(c.FontFamily, dateSize, FontStyle.Regular);

        switch (c.Style)
        {
            case "flip":
                PaintFlip(g, w, h, c, time, sub, dateSize);
                return;
            case "analog":
                PaintAnalog(g, w, h, c, now, sub, dateSize);
                return;
            case "neon":
                PaintNeon(g, w, h, c, time, sub, dateFont);
                return;
            case "minimal":
                PaintMinimal(g, w, h, c, time, sub, dateFont);
                return;
            case "arc":
                PaintArc(g, w, h, c, now, time, sub, dateFont);
                return;
            case "capsule":
                PaintCapsule(g, w, h, c, time, sub, dateFont);
                return;
            case "led":
                PaintLed(g, w, h, c, time, sub, dateFont);
                return;
            case "poster":
                PaintPoster(g, w, h, c, time, sub, dateFont);
                return;
            case "outline":
                PaintOutline(g, w, h, c, time, sub, dateFont);
                return;
            case "signature":
                PaintSignature(g, w, h, c, time, sub);
                return;
            default:
                PaintGlass(g, w, h, c, time, sub, dateFont);
                return;
        }
    }

    #region 玻璃数字（glass）

    private static void PaintGlass(Graphics g, int w, int h, WidgetConfig c, string time, string sub, Font dateFont)
    {
        // Width and height are reduced by one so the card's outline stays inside the drawable
        // pixels on the right and bottom edges.
        var rect = new Rectangle(0, 0, w - 1, h - 1);
        if (c.BgAlpha > 0.02)
        {
            PaintKit.DrawCard(g, rect, c.Radius, c.BgFill, 34);
            // 顶缘高光
            using var path = Round.Create(rect, c.Radius);
            // The highlight gradient is clipped to the rounded card path so it does not spill into
            // the transparent corners. ResetClip afterwards restores drawing to the full surface
            // for the text.
            g.SetClip(path);
            using var hi = new LinearGradientBrush(rect,
                Color.FromArgb(40, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 118f);
            g.FillRectangle(hi, rect);
            g.ResetClip();
        }

        var pad = w * 0.08f;
        // The digit font is fitted to the width minus 8% padding on each side, starting from the
        // configured size.
        using var digit = PaintKit.FitFont(g, time, c.FontFamily, FontStyle.Bold, c.FontSize, w - pad * 2, 9f);
        var digitH = digit.GetHeight(g);
        var subH = string.IsNullOrEmpty(sub) ? 0f : dateFont.GetHeight(g) + 3f;
        // The gap between time and date is 14% of whatever vertical space is left over, floored at
        // zero on cramped sizes. For example, h=120, digitH=50 and subH=20 leave 50 px, giving a 7
        // px gap, a 77 px block and startY 21.5.
        var subGap = subH > 0 ? Math.Max(0f, (h - digitH - subH) * 0.14f) : 0f;
        var blockH = digitH + subH + subGap;
        var startY = (h - blockH) / 2f;

        PaintKit.DrawText(g, time, digit, c.Text,
            new RectangleF(0, startY, w, digitH), StringAlignment.Center, StringAlignment.Center);
        if (subH > 0)
        {
            // The date is drawn at alpha 168 so it reads as secondary to the full-strength time.
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 168),
                new RectangleF(0, startY + digitH + subGap, w, subH), StringAlignment.Center, StringAlignment.Center);
        }
    }

    #endregion

    #region 拨盘翻牌（flip）

    private static void PaintFlip(Graphics g, int w, int h, WidgetConfig c, string time, string sub, float dateSize)
    {
        // The inset is 6% of the shorter side. The vertical budget uses only 1.2 insets and also
        // subtracts the date block when a sub line exists.
        var inset = Math.Min(w, h) * 0.06f;
        var innerW = w - inset * 2;
        var dateBlockH = string.IsNullOrEmpty(sub) ? 0f : dateSize + 8f;
        var innerH = h - inset * 1.2f - dateBlockH;

        var digitCount = time.Count(char.IsDigit);
        var colonCount = time.Count(ch => ch == ':');
        // A time with no digits has nothing to lay out. Returning here also avoids a zero-width
        // layout in the maths below.
        if (digitCount == 0) return;

        // 以总列数估算数字字高（数字=1.0 列，冒号=0.34 列，内边距=0.14 列）
        var units = digitCount * 1f + colonCount * 0.34f + (digitCount + colonCount - 1) * 0.14f;
        // The column width is limited both by the horizontal fit and by the card aspect ratio
        // (width = 0.72 × height). For example, innerW=196 and innerH=100 give min(40, 72) = 40,
        // then digitH = min(100, 55.6) = 55.6.
        var digitCol = Math.Min(innerW / Math.Max(1f, units), innerH * 0.72f);
        var digitH = Math.Min(innerH, digitCol / 0.72f);
        // The width is recomputed from the final height so every card keeps the 0.72 ratio even
        // when the height was the tighter limit.
        digitCol = digitH * 0.72f;
        var gap = digitCol * 0.14f;
        var colonW = digitCol * 0.34f;
        // The actual row width, rebuilt with the same proportions as the unit count. In the
        // example above it is 160 + 13.6 + 22.4 = 196, so startX centres the row exactly.
        var total = digitCount * digitCol + colonCount * colonW + (digitCount + colonCount - 1) * gap;
        var startX = (w - total) / 2f;
        var dateGap = dateBlockH > 0 ? Math.Max(0f, (h - inset * 1.2f - digitH - dateBlockH) * 0.35f) : 0f;
        var startY = (h - (digitH + dateBlockH + dateGap)) / 2f;

        // Card fill is the background darkened 12% towards black. Its alpha is forced to at least
        // 0.6 × 235 ≈ 141, so cards stay visible even with a faint widget background.
        var cardBg = Color.FromArgb((int)(Math.Max(c.BgAlpha, 0.6) * 235), PaintKit.Blend(c.Bg, Color.Black, 0.12f));

        using var digitFont = PaintKit.CreateFont(c.FontFamily, digitH * 0.74f, FontStyle.Bold);

        var x = startX;
        foreach (var ch in time)
        {
            if (char.IsDigit(ch))
            {
                var card = new RectangleF(x, startY, digitCol, digitH);
                if (c.BgAlpha > 0.02)
                {
                    // The card corner radius is 20% of the column width, capped at 12 px.
                    using var path = Round.Create(Rectangle.Round(card), Math.Min(12, (int)(digitCol * 0.20f)));
                    using var bg = new SolidBrush(cardBg);
                    g.FillPath(bg, path);
                    using var border = new Pen(Color.FromArgb(30, 255, 255, 255), 1f);
                    g.DrawPath(border, path);
                }
                // The glyph rectangle is nudged up by 2% of the card height before centring.
                PaintKit.DrawText(g, ch.ToString(), digitFont, c.Text,
                    new RectangleF(card.X, card.Y - digitH * 0.02f, card.Width, card.Height),
                    StringAlignment.Center, StringAlignment.Center);
                // Only digit and colon characters advance x. Any other character in the time
                // string (such as a space or AM/PM text) is neither drawn nor given space.
                x += digitCol + gap;
            }
            else if (ch == ':')
            {
                var dot = Math.Max(2f, digitCol * 0.09f);
                using var dotBrush = new SolidBrush(PaintKit.Alpha(c.Text, 235));
                var cx = x + colonW / 2f - dot / 2f;
                // The colon is two dots placed at 32% and 64% of the card height, centred within
                // the colon's narrower column.
                g.FillEllipse(dotBrush, cx, startY + digitH * 0.32f, dot, dot);
                g.FillEllipse(dotBrush, cx, startY + digitH * 0.64f, dot, dot);
                x += colonW + gap;
            }
        }
        if (dateBlockH > 0)
        {
            using var dateFont = PaintKit.CreateFont(c.FontFamily, dateSize, FontStyle.Regular);
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 150),
                new RectangleF(0, startY + digitH + 6 + dateGap, w, dateBlockH), StringAlignment.Center, StringAlignment.Center);
        }
    }

    #endregion

    #region 模拟表盘（analog）

    private static void PaintAnalog(Graphics g, int w, int h, WidgetConfig c, DateTime now, string sub, float dateSize)
    {
        // The dial radius is 45% of the shorter side, leaving room for the 6 px outer ring drawn
        // around it.
        var radius = Math.Min(w, h) * 0.45f;
        var cx = w / 2f;
        var cy = h / 2f;
        // The date is shown only if the height has room for the full dial plus the date line plus
        // 10 px. In that case the dial centre moves up by half the date size to make space below
        // it.
        var hasDate = !string.IsNullOrEmpty(sub) && h > radius * 2 + dateSize + 10;
        if (hasDate) cy -= dateSize * 0.5f;

        // 表盘底
        if (c.BgAlpha > 0.02)
        {
            using var bg = new SolidBrush(c.BgFill);
            // The face and its ring extend 6 px beyond the tick radius, so the ticks sit just
            // inside the rim.
            g.FillEllipse(bg, cx - radius - 6, cy - radius - 6, (radius + 6) * 2, (radius + 6) * 2);
            using var ring = new Pen(Color.FromArgb(36, 255, 255, 255), 1);
            g.DrawEllipse(ring, cx - radius - 6, cy - radius - 6, (radius + 6) * 2, (radius + 6) * 2);
        }

        // 刻度
        for (var i = 0; i < 60; i++)
        {
            // The angle starts at −π/2 so index 0 points to 12 o'clock. Because screen y grows
            // downward, increasing the angle turns clockwise.
            var angle = (i / 60f) * (float)Math.PI * 2 - (float)Math.PI / 2;
            // Every fifth tick (12 in total) is a bold hour mark, twice as long (10% of the
            // radius) and thicker than the minute marks (5%).
            var big = i % 5 == 0;
            var outer = radius - (big ? radius * 0.1f : radius * 0.05f);
            using var tick = new Pen(big ? PaintKit.Alpha(c.Text, 200) : PaintKit.Alpha(c.Text, 80), big ? 2f : 1f);
            g.DrawLine(tick,
                cx + (float)Math.Cos(angle) * outer, cy + (float)Math.Sin(angle) * outer,
                cx + (float)Math.Cos(angle) * radius, cy + (float)Math.Sin(angle) * radius);
        }

        // Each hand includes the fractions of the smaller units, so the hands sweep smoothly. At
        // 3:30:00, for example, m = 30 and hr = 3.5, which puts the hour hand halfway between 3
        // and 4.
        var s = now.Second + now.Millisecond / 1000f;
        var m = now.Minute + s / 60f;
        var hr = (now.Hour % 12) + m / 60f;
        DrawHand(g, cx, cy, hr / 12f, radius * 0.50f, radius * 0.04f, c.Text);
        DrawHand(g, cx, cy, m / 60f, radius * 0.72f, radius * 0.026f, c.Text);
        // Hands are drawn hour, minute, second, so the thin accent second hand lies on top; the
        // centre pin drawn next covers where they meet.
        DrawHand(g, cx, cy, s / 60f, radius * 0.82f, radius * 0.012f, c.Accent2); // 秒针

        using var pin = new SolidBrush(c.Accent2);
        g.FillEllipse(pin, cx - radius * 0.035f, cy - radius * 0.035f, radius * 0.07f, radius * 0.07f);

        if (hasDate)
        {
            using var dateFont = PaintKit.CreateFont(c.FontFamily, dateSize, FontStyle.Regular);
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 150),
                new RectangleF(0, cy + radius + 2, w, dateSize + 8), StringAlignment.Center, StringAlignment.Center);
        }
    }

    /// <summary>
    /// Converts a 0–1 progress value into a clockwise angle from 12 o'clock, using the same −π/2
    /// offset as the ticks. Stroke width is floored at 1.2 px so thin hands stay visible on small
    /// dials.
    /// </summary>
    private static void DrawHand(Graphics g, float cx, float cy, float progress, float length, float width, Color color)
    {
        var angle = progress * (float)Math.PI * 2 - (float)Math.PI / 2;
        using var pen = new Pen(color, Math.Max(1.2f, width)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, cx, cy,
            cx + (float)Math.Cos(angle) * length, cy + (float)Math.Sin(angle) * length);
    }

    #endregion

    #region 霓虹 / 极简（neon / minimal）

    private static void PaintNeon(Graphics g, int w, int h, WidgetConfig c, string time, string sub, Font dateFont)
    {
        if (c.BgAlpha > 0.02)
        {
            PaintKit.DrawCard(g, new Rectangle(0, 0, w - 1, h - 1), c.Radius, c.BgFill, 26);
        }

        var pad = w * 0.08f;
        using var digit = PaintKit.FitFont(g, time, c.FontFamily, FontStyle.Bold, c.FontSize, w - pad * 2, 9f);
        var digitH = digit.GetHeight(g);
        var subH = string.IsNullOrEmpty(sub) ? 0f : dateFont.GetHeight(g) + 4f;
        var subGap = subH > 0 ? Math.Max(0f, (h - digitH - subH) * 0.14f) : 0f;
        var blockH = digitH + subH + subGap;
        var startY = (h - blockH) / 2f;
        var digitRect = new RectangleF(0, startY, w, digitH);

        // 霓虹辉光：多层偏移叠绘发光
        foreach (var (ox, oy, al) in new[] { (0f, 0f, 70), (2f, 0f, 55), (-2f, 0f, 55), (0f, 2f, 55), (0f, -2f, 55), (3f, 3f, 30), (-3f, -3f, 30) })
        {
            PaintKit.DrawText(g, time, digit, PaintKit.Alpha(c.Accent, al),
                new RectangleF(digitRect.X + ox, digitRect.Y + oy, digitRect.Width, digitRect.Height),
                StringAlignment.Center, StringAlignment.Center);
        }
        // The solid text goes last so the glow shows only around the glyph edges.
        PaintKit.DrawText(g, time, digit, c.Text, digitRect, StringAlignment.Center, StringAlignment.Center);

        if (subH > 0)
        {
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Accent, 205),
                new RectangleF(0, startY + digitH + subGap, w, subH), StringAlignment.Center, StringAlignment.Center);
        }
    }

    private static void PaintMinimal(Graphics g, int w, int h, WidgetConfig c, string time, string sub, Font dateFont)
    {
        if (c.BgAlpha > 0.02)
        {
            // The card alpha is the background alpha scaled to 150 rather than 255, so this
            // style's card is always lighter than the others at the same setting.
            PaintKit.DrawCard(g, new Rectangle(0, 0, w - 1, h - 1), c.Radius, PaintKit.Alpha(c.Bg, (int)(c.BgAlpha * 150)), 24);
        }

        using var digit = PaintKit.FitFont(g, time, c.FontFamily, FontStyle.Regular, c.FontSize, w * 0.9f, 9f);
        var digitH = digit.GetHeight(g);
        var subH = string.IsNullOrEmpty(sub) ? 0f : dateFont.GetHeight(g) + 8f;
        // The fixed 14 px in the layout covers the 4 px space above the accent line and the 8 px,
        // plus a little extra, between the line and the date row.
        var dateGap = subH > 0 ? Math.Max(0f, (h - digitH - 14f - subH) * 0.16f) : 0f;
        var blockH = digitH + 14f + subH + dateGap;
        var startY = (h - blockH) / 2f;

        // Letter spacing grows with the configured font size: 12% of FontSize is passed as the
        // spacing value.
        PaintKit.DrawSpacedText(g, time, digit, c.Text, w / 2f, startY, c.FontSize * 0.12f);
        var lineY = startY + digitH + 4f;
        using (var line = new Pen(c.Accent, Math.Max(1.5f, c.FontSize * 0.045f)))
        {
            // The accent line is 24% of the width or 1.1 × FontSize, whichever is shorter, and is
            // centred under the time.
            var lineW = Math.Min(w * 0.24f, c.FontSize * 1.1f);
            g.DrawLine(line, w / 2f - lineW / 2, lineY, w / 2f + lineW / 2, lineY);
        }

        if (subH > 0)
        {
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 150),
                new RectangleF(0, lineY + 8 + dateGap, w, subH), StringAlignment.Center, StringAlignment.Center);
        }
    }

    #endregion

    #region 弧形环数字（arc）

    private static void PaintArc(Graphics g, int w, int h, WidgetConfig c, DateTime now, string time, string sub, Font dateFont)
    {
        if (c.BgAlpha > 0.02)
        {
            PaintKit.DrawCard(g, new Rectangle(0, 0, w - 1, h - 1), c.Radius, c.BgFill, 26);
        }

        var cx = w / 2f;
        var cy = h / 2f;
        // The outermost ring radius is 42% of the shorter side, so the widest stroke still fits
        // inside the card.
        var maxR = Math.Min(w, h) * 0.42f;

        // 底轨
        using (var track = new Pen(PaintKit.Alpha(c.Text, 26), Math.Max(2, maxR * 0.075f)))
        {
            g.DrawEllipse(track, cx - maxR, cy - maxR, maxR * 2, maxR * 2);
        }

        // The same fractional time values as the analog dial are used, but shown as arc lengths
        // instead of hand angles.
        var s = now.Second + now.Millisecond / 1000f;
        var m = now.Minute + s / 60f;
        var hr = (now.Hour % 12) + m / 60f;
        // Rings nest from outside in: seconds at the full radius, minutes at 90% and hours at 78%.
        // Strokes get thicker towards the centre (5%, 7%, 9% of the radius).
        DrawArcRing(g, cx, cy, maxR, s / 60f, maxR * 0.05f, c.Accent2);
        DrawArcRing(g, cx, cy, maxR - maxR * 0.10f, m / 60f, maxR * 0.07f, c.Accent);
        DrawArcRing(g, cx, cy, maxR - maxR * 0.22f, hr / 12f, maxR * 0.09f, PaintKit.Blend(c.Text, c.Accent, 0.35f));

        // The time font starts at the smaller of 0.72 × FontSize and 62% of the ring radius and is
        // fitted to 1.1 radii. This keeps the text inside the innermost ring.
        using var digit = PaintKit.FitFont(g, time, c.FontFamily, FontStyle.Bold, Math.Min(c.FontSize * 0.72f, maxR * 0.62f), maxR * 1.1f, 9f);
        PaintKit.DrawText(g, time, digit, c.Text,
            new RectangleF(cx - maxR, cy - maxR * 0.5f, maxR * 2, maxR * 0.8f), StringAlignment.Center, StringAlignment.Center);

        if (!string.IsNullOrEmpty(sub))
        {
            // The date sits in the lower part of the ring area, starting 34% of the radius below
            // centre.
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 150),
                new RectangleF(cx - maxR, cy + maxR * 0.34f, maxR * 2, dateFont.GetHeight(g) + 6),
                StringAlignment.Center, StringAlignment.Center);
        }
    }

    /// <summary>
    /// Draws a clockwise arc from 12 o'clock covering progress × 360°, with progress clamped to
    /// 0–1.
    /// </summary>
    private static void DrawArcRing(Graphics g, float cx, float cy, float radius, float progress, float width, Color color)
    {
        var sweep = Math.Clamp(progress, 0f, 1f) * 360f;
        // Sweeps of 0.5° or less are skipped, so a ring is blank rather than a rounded dot at the
        // very start of its cycle. For seconds, that is roughly the first 0.08 s of each minute.
        if (sweep <= 0.5f) return;
        using var pen = new Pen(color, Math.Max(1.5f, width)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var rect = new RectangleF(cx - radius, cy - radius, radius * 2, radius * 2);
        g.DrawArc(pen, rect, -90f, sweep);
    }

    #endregion

    #region 胶囊（capsule）

    private static void PaintCapsule(Graphics g, int w, int h, WidgetConfig c, string time, string sub, Font dateFont)
    {
        // The side inset is 5% of the width with an 8 px minimum. The further 28 px removed from
        // the text width keeps the digits clear of the rounded ends.
        var inset = Math.Max(8, w * 0.05f);
        var maxW = w - inset * 2 - 28;
        using var digit = PaintKit.FitFont(g, time, c.FontFamily, FontStyle.Bold, c.FontSize, maxW, 9f);
        var textH = digit.GetHeight(g);
        // The capsule is 1.7 times the text height, capped at 60% of the widget height. Half that
        // height is passed as the corner radius.
        var capH = Math.Min(h * 0.6f, textH * 1.7f);
        var subH = string.IsNullOrEmpty(sub) ? 0f : dateFont.GetHeight(g) + 8f;
        var subGap = subH > 0 ? Math.Max(0f, (h - capH - subH) * 0.10f) : 0f;
        var blockH = capH + subH + subGap;
        var startY = (h - blockH) / 2f;
        var rect = new RectangleF(inset, startY, w - inset * 2, capH);
        var radius = capH / 2f;

        // 投影
        using (var shadowPath = Round.Create(Rectangle.Round(new RectangleF(rect.X, rect.Y + 5, rect.Width, rect.Height)), (int)radius))
        using (var shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
        {
            // The shadow is the same shape shifted 5 px down and drawn first. The capsule then
            // covers it except for a dark band along the bottom edge.
            g.FillPath(shadow, shadowPath);
        }

        using var path = Round.Create(Rectangle.Round(rect), (int)radius);
        using (var grad = new LinearGradientBrush(rect, c.Accent, c.Accent2, 22f))
        {
            g.FillPath(grad, path);

            // 顶部高亮
            g.SetClip(path);
            // Vertical white highlight that fades from alpha 52 at the top, to 10 at 55% of the
            // height, to fully clear at the bottom. It is clipped to the capsule path so it
            // follows the rounded ends.
            using var hi = new LinearGradientBrush(rect, Color.White, Color.White, 90f)
            {
                InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.FromArgb(52, 255, 255, 255), Color.FromArgb(10, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) },
                    Positions = new[] { 0f, 0.55f, 1f },
                },
            };
            g.FillRectangle(hi, rect);
            g.ResetClip();
        }

        // The time is always drawn in white, not c.Text, so that it contrasts with the accent
        // gradient fill.
        PaintKit.DrawText(g, time, digit, Color.White, rect, StringAlignment.Center, StringAlignment.Center);
        if (subH > 0)
        {
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 165),
                new RectangleF(0, startY + capH + 6 + subGap, w, subH), StringAlignment.Center, StringAlignment.Center);
        }
    }

    #endregion

    #region LED 七段（led）

    private static void PaintLed(Graphics g, int w, int h, WidgetConfig c, string time, string sub, Font dateFont)
    {
        if (c.BgAlpha > 0.02)
        {
            PaintKit.DrawCard(g, new Rectangle(0, 0, w - 1, h - 1), c.Radius,
                PaintKit.Alpha(c.Bg, (int)(Math.Max(c.BgAlpha, 0.75) * 255)), 30);
        }

        var digits = new List<char>();
        // Only digits and colons are kept. Any other character in the formatted time is ignored,
        // both for layout and for drawing.
        foreach (var ch in time) if (char.IsDigit(ch) || ch == ':') digits.Add(ch);
        if (digits.Count == 0) return;

        var inset = Math.Min(w, h) * 0.08f;
        var innerW = w - inset * 2;
        var subH = string.IsNullOrEmpty(sub) ? 0f : dateFont.GetHeight(g) + 6f;
        var innerH = h - inset * 1.4f - subH;

        var digitCount = digits.Count(ch => ch != ':');
        var colonCount = digits.Count - digitCount;
        // Same column model as the flip style, but digits are narrower (0.58 of the height) and
        // colons and gaps are relatively wider. For "12:34", this gives 4 + 0.4 + 4×0.16 = 5.04
        // units.
        var units = digitCount * 1f + colonCount * 0.40f + (digits.Count - 1) * 0.16f;
        var digitCol = Math.Min(innerW / Math.Max(1f, units), innerH * 0.58f);
        var digitH = Math.Min(innerH, digitCol / 0.58f);
        // The width is recomputed from the final height to hold the 0.58 ratio whichever limit
        // won.
        digitCol = digitH * 0.58f;
        var segGap = digitCol * 0.16f;
        var colonW = digitCol * 0.40f;
        var total = digitCount * digitCol + colonCount * colonW + (digits.Count - 1) * segGap;
        var startX = (w - total) / 2f;
        var dateGap = subH > 0 ? Math.Max(0f, (h - inset * 1.4f - digitH - subH) * 0.35f) : 0f;
        var startY = (h - (digitH + subH + dateGap)) / 2f;

        // Unlit segments are the background blended 12% towards the text colour at alpha 42: a
        // faint ghost of the full 8 pattern.
        var offColor = PaintKit.Alpha(PaintKit.Blend(c.Bg, c.Text, 0.12f), 42);
        // The colon is lit on even seconds and hidden on odd ones, so it blinks only if the widget
        // is repainted at least once a second. Its space is reserved either way, so the digits do
        // not shift.
        var colonOn = DateTime.Now.Second % 2 == 0;

        foreach (var ch in digits)
        {
            if (ch == ':')
            {
                var dot = Math.Max(2.5f, digitCol * 0.13f);
                if (colonOn)
                {
                    using var glow = new SolidBrush(PaintKit.Alpha(c.Accent, 70));
                    using var solid = new SolidBrush(c.Accent);
                    var colonX = startX + colonW / 2f - dot / 2f;
                    // Each colon dot first gets a 3 px larger translucent halo, then the solid dot
                    // on top.
                    g.FillEllipse(glow, colonX - 1.5f, startY + digitH * 0.30f - 1.5f, dot + 3, dot + 3);
                    g.FillEllipse(glow, colonX - 1.5f, startY + digitH * 0.62f - 1.5f, dot + 3, dot + 3);
                    g.FillEllipse(solid, colonX, startY + digitH * 0.30f, dot, dot);
                    g.FillEllipse(solid, colonX, startY + digitH * 0.62f, dot, dot);
                }
                startX += colonW + segGap;
                continue;
            }
            // The segment thickness is 14% of the digit width with a 2 px minimum.
            DrawSevenSegment(g, new RectangleF(startX, startY, digitCol, digitH), ch, c.Accent, offColor, Math.Max(2f, digitCol * 0.14f));
            startX += digitCol + segGap;
        }

        if (subH > 0)
        {
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 140),
                new RectangleF(0, startY + digitH + 6 + dateGap, w, subH), StringAlignment.Center, StringAlignment.Center);
        }
    }

    /// <summary>
    /// Lit segments for each digit, using the usual seven-segment letters as laid out in
    /// DrawSevenSegment: a top, b upper right, c lower right, d bottom, e lower left, f upper left,
    /// g middle.
    /// </summary>
    private static readonly Dictionary<char, string> SegmentMap = new()
    {
        ['0'] = "abcdef",
        ['1'] = "bc",
        ['2'] = "abged",
        ['3'] = "abgcd",
        ['4'] = "fgbc",
        ['5'] = "afgcd",
        ['6'] = "afgecd",
        ['7'] = "abc",
        ['8'] = "abcdefg",
        ['9'] = "abfgcd",
    };

    private static void DrawSevenSegment(Graphics g, RectangleF rect, char digit, Color on, Color off, float thickness)
    {
        // A character missing from the map gets an empty pattern, so it is drawn with all seven
        // segments unlit.
        var litSegments = SegmentMap.TryGetValue(digit, out var v) ? v : "";
        var w = rect.Width;
        var h = rect.Height;
        var t = thickness;
        // The gap of 0.45 × thickness shortens each bar at its ends, so horizontal and vertical
        // segments do not overlap at the corners.
        var gap = t * 0.45f;
        var lx = rect.X;
        var rx = rect.Right - t;
        // Each vertical bar spans half the height minus one thickness and one gap. This leaves
        // room for the top or bottom bar and the middle bar.
        var mh = h / 2 - t - gap;

        (string Name, RectangleF Bar)[] bars =
        {
            ("a", new RectangleF(rect.X + gap, rect.Y, w - gap * 2, t)),
            ("b", new RectangleF(rx, rect.Y + t + gap, t, mh)),
            ("c", new RectangleF(rx, rect.Y + h / 2 + gap, t, mh)),
            ("d", new RectangleF(rect.X + gap, rect.Bottom - t, w - gap * 2, t)),
            ("e", new RectangleF(lx, rect.Y + h / 2 + gap, t, mh)),
            ("f", new RectangleF(lx, rect.Y + t + gap, t, mh)),
            ("g", new RectangleF(rect.X + gap, rect.Y + h / 2 - t / 2, w - gap * 2, t)),
        };

        foreach (var (name, bar) in bars)
        {
            // Segment names are single letters, so this is a check for that letter inside the
            // digit's pattern string.
            var lit = litSegments.Contains(name);
            var color = lit ? on : off;
            if (lit)
            {
                using var glow = new SolidBrush(PaintKit.Alpha(on, 55));
                // Lit segments get a halo 1.4 px larger on every side at alpha 55, drawn before
                // the bar itself.
                using var glowPath = Round.Create(Rectangle.Round(new RectangleF(bar.X - 1.4f, bar.Y - 1.4f, bar.Width + 2.8f, bar.Height + 2.8f)), Math.Max(1, (int)(t / 2)));
                g.FillPath(glow, glowPath);
            }
            using var path = Round.Create(Rectangle.Round(bar), Math.Max(1, (int)(t / 2)));
            using var brush = new SolidBrush(color);
            g.FillPath(brush, path);
        }
    }

    #endregion

    #region 海报（poster）

    private static void PaintPoster(Graphics g, int w, int h, WidgetConfig c, string time, string sub, Font dateFont)
    {
        if (c.BgAlpha > 0.02)
        {
            PaintKit.DrawCard(g, new Rectangle(0, 0, w - 1, h - 1), c.Radius, c.BgFill, 30);
        }

        // Widths of 300 px or more use a side-by-side layout. Narrower widgets stack a small bar,
        // the time and the date vertically.
        var horizontal = w >= 300;
        var inset = Math.Max(10, w * 0.06f);
        var accentW = Math.Max(4, c.FontSize * 0.11f);

        var maxDigit = horizontal ? w * 0.6f : w - inset * 2;
        using var digit = PaintKit.FitFont(g, time, c.FontFamily, FontStyle.Bold, c.FontSize, maxDigit, 9f);
        var digitH = digit.GetHeight(g);
        var subH = string.IsNullOrEmpty(sub) ? 0f : dateFont.GetHeight(g) + 2f;
        // In the horizontal layout the time and date share one row, so the row height is the
        // taller of the two.
        var totalH = Math.Max(digitH, subH);

        if (horizontal)
        {
            var topY = (h - totalH) / 2f;
            // The vertical accent bar runs the full row height at the left inset, with its colour
            // running from Accent2 to Accent.
            var accentRect = new RectangleF(inset, topY, accentW, totalH);
            using (var accentBrush = new LinearGradientBrush(accentRect, c.Accent2, c.Accent, 90f))
            using (var accentPath = Round.Create(Rectangle.Round(accentRect), (int)accentW))
            {
                g.FillPath(accentBrush, accentPath);
            }
            // The time starts 14 px to the right of the accent bar and is left-aligned within at
            // most 60% of the width.
            var digitX = inset + accentW + 14;
            PaintKit.DrawText(g, time, digit, c.Text,
                new RectangleF(digitX, topY + (totalH - digitH) / 2f, maxDigit, digitH), StringAlignment.Near, StringAlignment.Center);
            // The date box is right-aligned against the right inset. Its width is at least 60 px,
            // otherwise whatever remains after the time start and 55% of the width.
            var subW = Math.Max(60, w - digitX - w * 0.55f);
            var subX = w - inset - subW;
            var subY = topY + (totalH - subH) / 2f;
            if (subH > 0)
            {
                PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 170),
                    new RectangleF(subX, subY, subW, subH), StringAlignment.Far, StringAlignment.Center);
            }
        }
        else
        {
            var blockH = digitH + subH + 8;
            var topY = (h - blockH) / 2f;
            // The bar is at least 24 px or 20% of the width, centred, and sits 6 px above the time;
            // the gradient spans the whole bar.
            var barW = Math.Max(24, w * 0.2f);
            // The bar height is half the accent width, which is at least 4 px or 11% of FontSize.
            var bar = new RectangleF(w / 2f - barW / 2f, topY - 6, barW, accentW * 0.5f);
            using (var accentBrush = new LinearGradientBrush(bar, c.Accent2, c.Accent, 0f))
            {
                g.FillRectangle(accentBrush, bar);
            }
            // In the stacked layout the date follows directly under the time, with no extra gap
            // beyond the 2 px already added to subH.
            PaintKit.DrawText(g, time, digit, c.Text, new RectangleF(0, topY, w, digitH), StringAlignment.Center, StringAlignment.Center);
            if (subH > 0)
            {
                PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 170),
                    new RectangleF(0, topY + digitH, w, subH), StringAlignment.Center, StringAlignment.Center);
            }
        }
    }

    #endregion

    #region 字体描边（outline）

    private static void PaintOutline(Graphics g, int w, int h, WidgetConfig c, string time, string sub, Font dateFont)
    {
        if (c.BgAlpha > 0.02)
        {
            PaintKit.DrawCard(g, new Rectangle(0, 0, w - 1, h - 1), c.Radius, c.BgFill, 26);
        }

        var pad = w * 0.08f;
        using var digit = PaintKit.FitFont(g, time, c.FontFamily, FontStyle.Bold, c.FontSize, w - pad * 2, 9f);

        // 把字符串转为图元路径
        using var path = new GraphicsPath();
        using (var fmt = new StringFormat(StringFormat.GenericTypographic))
        {
            // The glyph outline is built at the origin using the fitted font's family and size.
            // Bold is forced here whatever style the fitted font reports.
            path.AddString(time, digit.FontFamily, (int)FontStyle.Bold, digit.Size, PointF.Empty, fmt);
        }
        var bounds = path.GetBounds();
        var subH = string.IsNullOrEmpty(sub) ? 0f : dateFont.GetHeight(g) + 6f;
        // The offsets move the path's measured bounds to the centre. The vertical centring
        // subtracts the date row height so the outline sits above it. The bounds X and Y are
        // subtracted because glyph paths rarely start exactly at the origin.
        var dx = (w - bounds.Width) / 2f - bounds.X;
        var dy = (h - bounds.Height - subH) / 2f - bounds.Y;
        using (var matrix = new Matrix())
        {
            matrix.Translate(dx, dy);
            path.Transform(matrix);
        }

        // 错开描边阴影
        using (var shadow = (GraphicsPath)path.Clone())
        using (var sm = new Matrix())
        {
            // The shadow is a copy of the centred outline shifted 4 px right and 5 px down and
            // filled with translucent accent colour. It is drawn before the stroke so the outline
            // reads on top of it.
            sm.Translate(4, 5);
            shadow.Transform(sm);
            using var shadowBrush = new SolidBrush(PaintKit.Alpha(c.Accent, 70));
            g.FillPath(shadowBrush, shadow);
        }

        // The outline is stroked only, never filled. The stroke width is 4.5% of FontSize with a
        // 1.2 px minimum.
        using var stroke = new Pen(c.Text, Math.Max(1.2f, c.FontSize * 0.045f));
        g.DrawPath(stroke, path);

        if (subH > 0)
        {
            // Unlike the other styles, the date is anchored to the bottom edge (40% of the side
            // padding above it) rather than placed after the time.
            PaintKit.DrawText(g, sub, dateFont, PaintKit.Alpha(c.Text, 150),
                new RectangleF(0, h - subH - pad * 0.4f, w, subH), StringAlignment.Center, StringAlignment.Center);
        }
    }

    #endregion

    #region 签名数字（signature）

    private static void PaintSignature(Graphics g, int w, int h, WidgetConfig c, string time, string sub)
    {
        if (c.BgAlpha > 0.02)
        {
            PaintKit.DrawCard(g, new Rectangle(0, 0, w - 1, h - 1), c.Radius, c.BgFill, 20);
        }

        // Both alpha settings are clamped to 0–1 and scaled to 0–255. For example, TextAlpha 0.5
        // gives Math.Round(127.5) = 128.
        var signatureAlpha = (int)Math.Round(Math.Clamp(c.SignatureAlpha, 0d, 1d) * 255);
        var numberAlpha = (int)Math.Round(Math.Clamp(c.TextAlpha, 0d, 1d) * 255);
        // The invariant culture gives the English weekday name whatever the system language. This
        // line does not depend on ShowWeek or on the sub line.
        var week = DateTime.Now.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture);
        using var scriptFont = PaintKit.FitFont(g, week, PaintKit.ScriptFamily,
            FontStyle.Italic, h * 0.66f, w * 0.9f, 9f);
        // Saving the graphics state limits the −4° tilt to the weekday script. Restore puts the
        // transform back so the digits and date are drawn upright.
        var save = g.Save();
        g.RotateTransform(-4);
        PaintKit.DrawText(g, week, scriptFont, PaintKit.Alpha(c.Signature, signatureAlpha),
            new RectangleF(w * 0.03f, -h * 0.01f, w * 0.94f, h * 0.74f),
            StringAlignment.Near, StringAlignment.Center);
        g.Restore(save);

        // The digit height is the smaller of 36% of the widget height and 1.2 × FontSize. The text
        // is then fitted to 78% of the width.
        var digitHeight = Math.Min(h * 0.36f, c.FontSize * 1.2f);
        using var digitFont = PaintKit.FitFont(g, time, "Bodoni MT",
            FontStyle.Regular, digitHeight, w * 0.78f, 9f);
        // The digits start just below mid-height (48%), so they overlap the lower part of the
        // tilted weekday script.
        PaintKit.DrawGoldText(g, time, digitFont,
            new RectangleF(0, h * 0.48f, w, digitFont.GetHeight(g)),
            StringAlignment.Center, StringAlignment.Center, numberAlpha);

        if (!string.IsNullOrEmpty(sub))
        {
            using var subFont = PaintKit.CreateFont(c.FontFamily, Math.Max(9, c.FontSize * 0.26f), FontStyle.Regular);
            // The date alpha is scaled by the number alpha, so fading the number fades the date
            // too. For example, numberAlpha 128 gives 190 × 128 / 255 = 95 with integer division.
            PaintKit.DrawSpacedText(g, sub, subFont,
                PaintKit.Alpha(c.Text, 190 * numberAlpha / 255),
                w * 0.62f, h * 0.84f, 1.6f);
        }

        using var underline = new Pen(PaintKit.Alpha(c.Accent, 140), 1f);
        // A short fixed accent rule from 16% to 32% of the width at 78% of the height, drawn last
        // over everything else.
        g.DrawLine(underline, w * 0.16f, h * 0.78f, w * 0.32f, h * 0.78f);
    }

    #endregion
}
