/*
 * Draws an audio-level visualiser in one of ten styles chosen by c.Style, with centred bars as the
 * fallback. Paint substitutes demo levels when the array is empty, clips to the rounded card when
 * a background is visible, dispatches to one style method and then removes the clip. Each style
 * method first paints the card through DrawBackground and then lays shapes out from the levels;
 * the animated styles feed seconds into sine phases or wrapping timers. At smoothly samples the
 * levels at any horizontal fraction for the curve styles, and MirrorIndex reorders the bar styles
 * so that early samples sit in the centre.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace ZenmeRa.Widgets;

internal static class WavePainter
{
    public static void Paint(Graphics g, Size size, WidgetConfig c, float[] levels, double seconds)
    {
        int w = size.Width;
        int h = size.Height;
        // Areas under 12 px in either dimension are skipped.
        if (w < 12 || h < 12) return;

        // An empty array is replaced by generated demo levels for c.BarCount bars.
        if (levels.Length == 0) levels = WidgetPainter.DemoLevels(c.BarCount);

        // Clipping uses the same 0.02 threshold as DrawBackground, so shapes stay inside the
        // card's rounded corners only when a card is drawn.
        GraphicsPath? clip = null;
        if (c.BgAlpha > 0.02)
        {
            clip = Round.Create(new Rectangle(0, 0, w - 1, h - 1), c.Radius);
            g.SetClip(clip);
        }

        switch (c.Style)
        {
            case "line": PaintLine(g, w, h, c, levels, seconds); break;
            case "glass": PaintGlassBars(g, w, h, c, levels); break;
            case "radial": PaintRadial(g, w, h, c, levels); break;
            case "dots": PaintDots(g, w, h, c, levels, seconds); break;
            case "aurora": PaintAurora(g, w, h, c, levels, seconds); break;
            case "scan": PaintScan(g, w, h, c, levels, seconds); break;
            case "ink": PaintInk(g, w, h, c, levels, seconds); break;
            case "segments": PaintSegments(g, w, h, c, levels); break;
            case "mirror": PaintMirror(g, w, h, c, levels); break;
            default: PaintBars(g, w, h, c, levels); break;
        }

        // The clip is reset so later drawing on g is not confined to the card.
        if (clip != null)
        {
            g.ResetClip();
            clip.Dispose();
        }
    }

    private static void DrawBackground(Graphics g, int w, int h, WidgetConfig c)
    {
        if (c.BgAlpha <= 0.02) return;
        var rect = new Rectangle(0, 0, w - 1, h - 1);
        PaintKit.DrawCard(g, rect, c.Radius, c.BgFill, 30);
    }

    /// <summary>
    /// Maps a 0..1 position onto a fractional index and blends the two neighbouring samples with a
    /// smoothstep curve. With 5 levels, 0.6 gives t=2.4, i=2, j=3, f=0.4, which eases to 0.352.
    /// Clamping below 1 keeps i under the last index, and Math.Min covers a single-sample array.
    /// </summary>
    private static float At(float[] levels, float position)
    {
        if (levels.Length == 0) return 0;
        position = Math.Clamp(position, 0f, 0.9999f);
        float t = position * (levels.Length - 1);
        int i = (int)t;
        int j = Math.Min(levels.Length - 1, i + 1);
        float f = t - i;
        f = f * f * (3 - 2 * f);
        return levels[i] * (1 - f) + levels[j] * f;
    }

    /// <summary>
    /// Reverses the left half so sample 0 meets at the centre, then counts outward on the right;
    /// for count=8, indices 0..7 map to 3,2,1,0,0,1,2,3. Only the lower half of the samples ever
    /// appears.
    /// </summary>
    private static int MirrorIndex(int index, int count)
    {
        int half = count / 2;
        return index < half ? half - 1 - index : index - half;
    }

    private static void PaintBars(Graphics g, int w, int h, WidgetConfig c, float[] levels)
    {
        DrawBackground(g, w, h, c);

        // Padding is the smaller of 16% of the height and 3% of the width.
        float pad = Math.Min(h * 0.16f, w * 0.03f);
        float available = h - pad * 2;
        int n = levels.Length;
        // Each bar gets an equal slot and fills 62% of it, centred, with a minimum width of 2 px.
        float slot = (w - pad * 2) / n;
        float barW = Math.Max(2f, slot * 0.62f);
        float mid = h / 2f;

        // A single horizontal gradient spans the widget, so each bar's colour depends on its x
        // position, not on its level.
        using var lb = new LinearGradientBrush(new RectangleF(0, 0, w, h), c.Accent, c.Accent2, 0f);
        for (int i = 0; i < n; i++)
        {
            float level = Math.Clamp(levels[MirrorIndex(i, n)], 0f, 1f);
            // Bars extend up to 46% of the available height each way from the middle, and never
            // less than 2 px, so silent bars still show as small pills.
            float half = Math.Max(2f, level * available * 0.46f);
            float x = pad + i * slot + (slot - barW) / 2f;
            // A corner radius of half the bar width turns every bar into a capsule.
            using var path = Round.Create(Rectangle.Round(new RectangleF(x, mid - half, barW, half * 2)), (int)(barW / 2));
            g.FillPath(lb, path);
        }
    }

    private static void PaintLine(Graphics g, int w, int h, WidgetConfig c, float[] levels, double seconds)
    {
        DrawBackground(g, w, h, c);

        float pad = Math.Min(h * 0.14f, w * 0.03f);
        float available = h - pad * 2;
        float mid = h / 2f;
        // Uses at least 48 samples, or one per 4 px on wide widgets.
        int steps = Math.Max(48, w / 4);

        using var path = new GraphicsPath();
        for (int i = 0; i <= steps; i++)
        {
            float f = i / (float)steps;
            float level = At(levels, f);
            // A drifting sine of ±0.05 keeps the line moving even when the levels are flat.
            float swell = (float)Math.Sin(f * 9f + seconds * 1.6) * 0.05f;
            float amp = (level * 0.9f + swell) * available * 0.42f;
            float y = mid - amp;
            float x = pad + f * (w - pad * 2);
            // Each sample adds a zero-length segment; consecutive AddLine calls in one figure
            // connect, which builds a polyline.
            path.AddLine(x, y, x, y);
        }

        // Three passes go from wide and faint to thin and opaque, which produces a glow under a
        // crisp line.
        foreach (var (thick, alpha) in new[] { (8f, 22), (4.5f, 55), (1.8f, 255) })
        {
            using var pen = new Pen(PaintKit.Alpha(c.Accent, alpha), thick)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            g.DrawPath(pen, path);
        }

        using var mirror = new GraphicsPath();
        mirror.AddPath(path, false);
        using var m = new Matrix();
        // With the default prepend order the points are flipped first and then shifted, so y
        // becomes 2*mid - y, a reflection about the horizontal centre.
        m.Translate(0, mid * 2);
        m.Scale(1, -1);
        mirror.Transform(m);
        using var refl = new Pen(PaintKit.Alpha(c.Accent2, 40), 1.4f);
        g.DrawPath(refl, mirror);
    }

    private static void PaintGlassBars(Graphics g, int w, int h, WidgetConfig c, float[] levels)
    {
        DrawBackground(g, w, h, c);

        float pad = Math.Min(h * 0.14f, w * 0.03f);
        float available = h - pad * 2;
        int n = levels.Length;
        float slot = (w - pad * 2) / n;
        float barW = Math.Max(2f, slot * 0.64f);

        for (int i = 0; i < n; i++)
        {
            float level = Math.Clamp(levels[i], 0f, 1f);
            float barH = Math.Max(3f, level * available);
            float x = pad + i * slot + (slot - barW) / 2f;
            using var path = PaintKit.TopRounded(new RectangleF(x, h - pad - barH, barW, barH), barW / 2f);
            // The gradient covers the full available height at this bar, so a given height has the
            // same colour on every bar whatever its level.
            using var lb = new LinearGradientBrush(new RectangleF(x, h - pad - available, barW, available), c.Accent, c.Accent2, 90f);
            g.FillPath(lb, path);
            using var spec = new SolidBrush(Color.FromArgb(46, 255, 255, 255));
            // The highlight strip is 16% of the bar width, set 20% in from the left, and inset 3
            // px at the top and bottom.
            g.FillRectangle(spec, x + barW * 0.2f, h - pad - barH + 3, Math.Max(1, barW * 0.16f), Math.Max(0, barH - 6));
        }
    }

    private static void PaintRadial(Graphics g, int w, int h, WidgetConfig c, float[] levels)
    {
        DrawBackground(g, w, h, c);

        float cx = w / 2f, cy = h / 2f;
        float innerR = Math.Min(w, h) * 0.14f;
        float maxL = Math.Min(w, h) * 0.30f;
        int n = levels.Length;

        for (int i = 0; i < n; i++)
        {
            // Starting at -π/2 points bar 0 straight up; with y growing downward, increasing
            // angles then run clockwise.
            float a = (float)i / n * (float)Math.PI * 2 - (float)Math.PI / 2;
            float level = Math.Clamp(levels[i], 0f, 1f);
            // Each spoke starts on the inner circle and always reaches at least 4 px past it.
            float len = innerR + 4 + level * maxL;
            using var p = new Pen(PaintKit.Blend(c.Accent, c.Accent2, level), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(p, cx + (float)Math.Cos(a) * innerR, cy + (float)Math.Sin(a) * innerR,
                          cx + (float)Math.Cos(a) * len, cy + (float)Math.Sin(a) * len);
        }

        using var glow = new SolidBrush(Color.FromArgb(26, 255, 255, 255));
        g.FillEllipse(glow, cx - innerR * 0.72f, cy - innerR * 0.72f, innerR * 1.44f, innerR * 1.44f);
        using var ring = new Pen(PaintKit.Alpha(c.Accent, 130), 1.4f);
        g.DrawEllipse(ring, cx - innerR, cy - innerR, innerR * 2, innerR * 2);
    }

    private static void PaintDots(Graphics g, int w, int h, WidgetConfig c, float[] levels, double seconds)
    {
        DrawBackground(g, w, h, c);

        float pad = Math.Min(h * 0.14f, w * 0.03f);
        int cols = levels.Length;
        const int rows = 6;
        float cellW = (w - pad * 2) / cols;
        float cellH = (h - pad * 2) / rows;
        float maxR = Math.Min(cellW, cellH) * 0.30f;

        for (int col = 0; col < cols; col++)
        {
            float level = Math.Clamp(levels[col], 0f, 1f);
            for (int row = 0; row < rows; row++)
            {
                // d is a row's distance from the vertical centre, normalised to 0..1; with 6 rows,
                // row 0 gives d=1 and row 2 gives 0.2, so the outer rows keep only 18% of the
                // column's level.
                float d = Math.Abs(row - (rows - 1) / 2f) / ((rows - 1) / 2f);
                float influence = 1f - d * 0.82f;
                float eff = level * influence;
                // Alpha runs from 22 to 242 and the radius from 45% to 140% of maxR as eff goes
                // from 0 to 1.
                int alpha = (int)(22 + eff * 220);
                float r = maxR * (0.45f + eff * 0.95f);
                float cx = pad + cellW * (col + 0.5f);
                // Whole columns bob by up to 14% of a cell height, with each column 0.45 rad
                // behind the previous one, which makes a travelling wave.
                float cy = pad + cellH * (row + 0.5f) + (float)Math.Sin(seconds * 1.7 + col * 0.45f) * cellH * 0.14f;
                using var brush = new SolidBrush(PaintKit.Alpha(PaintKit.Blend(c.Accent, c.Accent2, eff), alpha));
                g.FillEllipse(brush, cx - r, cy - r, r * 2, r * 2);
            }
        }
    }

    private static void PaintAurora(Graphics g, int w, int h, WidgetConfig c, float[] levels, double seconds)
    {
        DrawBackground(g, w, h, c);

        float pad = Math.Min(h * 0.10f, w * 0.03f);
        float available = h - pad * 2;
        int steps = Math.Max(40, w / 6);
        // The three layers differ in height scale, animation speed and phase, so they move out of
        // step.
        var layers = new[]
        {
            (color: c.Accent, scale: 0.55f, speed: 1.1f, phase: 0.0),
            (color: c.Accent2, scale: 0.75f, speed: 1.5f, phase: 1.7),
            (color: PaintKit.Blend(c.Accent, c.Accent2, 0.5f), scale: 0.95f, speed: 1.9f, phase: 3.1)
        };

        for (int l = 0; l < layers.Length; l++)
        {
            using var path = new GraphicsPath();
            // The outline starts at the bottom-left, follows the curve, and returns along the
            // bottom edge, so the fill covers the area under the curve.
            path.AddLine(0, h, 0, h);
            for (int i = 0; i <= steps; i++)
            {
                float f = i / (float)steps;
                float level = At(levels, f);
                float x = pad + f * (w - pad * 2);
                // The baseline sits at 58% of the height; levels lift it, and the sine frequency
                // rises by 40% with each layer.
                float y = h * 0.58f - level * available * 0.42f * layers[l].scale
                          + (float)Math.Sin(f * 6.2f * (1f + l * 0.4f) + seconds * layers[l].speed + layers[l].phase) * h * 0.06f;
                path.AddLine(x, y, x, y);
            }
            path.AddLine(w, h, 0, h);
            path.CloseFigure();
            // The vertical gradient fades from alpha 88 at the top to transparent at the bottom of
            // the widget.
            using var brush = new LinearGradientBrush(new RectangleF(0, 0, w, h), PaintKit.Alpha(layers[l].color, 88), PaintKit.Alpha(layers[l].color, 0), 90f);
            g.FillPath(brush, path);
        }
    }

    private static void PaintScan(Graphics g, int w, int h, WidgetConfig c, float[] levels, double seconds)
    {
        DrawBackground(g, w, h, c);

        using (var grid = new Pen(PaintKit.Alpha(c.Accent, 20), 1))
        {
            for (int x = 0; x < w; x += 24) g.DrawLine(grid, x, 0, x, h);
            for (int y = 0; y < h; y += 24) g.DrawLine(grid, 0, y, w, y);
        }

        // The band moves at 52 px/s and wraps over h+90, so it enters 45 px above the top and
        // leaves 45 px below the bottom; with h=100 one pass takes about 3.65 s.
        float scanY = (float)((seconds * 52.0) % (h + 90)) - 45;
        using (var sweep = new LinearGradientBrush(new RectangleF(0, scanY - 34, w, 68), PaintKit.Alpha(c.Accent, 0), PaintKit.Alpha(c.Accent, 0), 90f))
        {
            // The colour blend replaces the brush's two end colours, so the 68 px band peaks at
            // alpha 62 in its middle.
            sweep.InterpolationColors = new ColorBlend
            {
                Colors = new[] { PaintKit.Alpha(c.Accent, 0), PaintKit.Alpha(c.Accent, 62), PaintKit.Alpha(c.Accent, 0) },
                Positions = new[] { 0f, 0.5f, 1f }
            };
            g.FillRectangle(sweep, 0, scanY - 34, w, 68);
        }

        float pad = Math.Min(h * 0.16f, w * 0.03f);
        float mid = h / 2f;
        float amp = (h - pad * 2) * 0.4f;
        int steps = Math.Max(48, w / 4);
        using var path = new GraphicsPath();
        for (int i = 0; i <= steps; i++)
        {
            float f = i / (float)steps;
            float level = At(levels, f);
            // The 0.05 offset keeps a silent trace slightly above the midline.
            float y = mid - (level * 0.85f + 0.05f) * amp;
            float x = pad + f * (w - pad * 2);
            path.AddLine(x, y, x, y);
        }
        using var glow = new Pen(PaintKit.Alpha(c.Accent, 60), 5) { LineJoin = LineJoin.Round };
        g.DrawPath(glow, path);
        using var pen = new Pen(c.Accent, 1.6f) { LineJoin = LineJoin.Round };
        g.DrawPath(pen, path);
    }

    private static void PaintInk(Graphics g, int w, int h, WidgetConfig c, float[] levels, double seconds)
    {
        DrawBackground(g, w, h, c);

        float cx = w / 2f, cy = h / 2f;
        float avg = levels.Length == 0 ? 0 : levels.Average();
        float maxR = Math.Min(w, h) * 0.42f;

        for (int k = 0; k < 5; k++)
        {
            // Five rings are staggered by 0.2 of a cycle; each one grows from 18% to 100% of maxR
            // over about 3.1 s and fades from alpha 120 to 0, then restarts small.
            float phase = (float)((seconds * 0.32 + k * 0.2) % 1.0);
            // A louder average enlarges every ring, from a factor of 0.78 when silent to 1.28 at
            // full level.
            float r = maxR * (0.18f + 0.82f * phase) * (0.78f + avg * 0.5f);
            int alpha = (int)((1f - phase) * 120);
            using var pen = new Pen(PaintKit.Alpha(c.Accent, alpha), 1.4f) { LineJoin = LineJoin.Round };
            using var path = new GraphicsPath();
            const int steps = 72;
            for (int i = 0; i <= steps; i++)
            {
                float a = i / (float)steps * (float)Math.PI * 2;
                float wobble = (float)Math.Sin(a * 5 + seconds * 1.8 + k) * 3;
                float x = cx + (float)Math.Cos(a) * (r + wobble);
                // The ring wobbles by 3 px in five lobes and is squashed vertically to 62% to look
                // like an ellipse.
                float y = cy + (float)Math.Sin(a) * (r + wobble) * 0.62f;
                path.AddLine(x, y, x, y);
            }
            g.DrawPath(pen, path);
        }

        using var core = new SolidBrush(PaintKit.Alpha(c.Accent, (int)(40 + avg * 120)));
        // The core radius grows from 4 px when silent to 12 px at an average of 1.
        float cr = 4 + avg * 8;
        g.FillEllipse(core, cx - cr, cy - cr, cr * 2, cr * 2);
    }

    private static void PaintSegments(Graphics g, int w, int h, WidgetConfig c, float[] levels)
    {
        DrawBackground(g, w, h, c);

        float pad = Math.Min(h * 0.14f, w * 0.03f);
        float available = h - pad * 2;
        int n = levels.Length;
        float slot = (w - pad * 2) / n;
        float barW = Math.Max(2f, slot * 0.56f);
        const int segs = 12;
        float segH = available / segs;

        for (int i = 0; i < n; i++)
        {
            // The lit count is rounded, so a level of 0.5 lights 6 of the 12 segments.
            int lit = (int)Math.Round(Math.Clamp(levels[i], 0f, 1f) * segs);
            for (int s = 0; s < segs; s++)
            {
                float x = pad + i * slot + (slot - barW) / 2f;
                // Segments stack upward from the bottom padding, with a 1.2 px inset that leaves a
                // 2.4 px gap between them.
                float y = h - pad - (s + 1) * segH + 1.2f;
                float height = Math.Max(1.4f, segH - 2.4f);
                bool on = s < lit;
                // Lit segments shade from Accent2 at the bottom toward Accent higher up; unlit
                // ones stay a faint accent.
                var color = on ? PaintKit.Blend(c.Accent2, c.Accent, s / (float)segs) : PaintKit.Alpha(c.Accent, 26);
                using var path = Round.Create(Rectangle.Round(new RectangleF(x, y, barW, height)), 2);
                using var brush = new SolidBrush(color);
                g.FillPath(brush, path);
            }
        }
    }

    private static void PaintMirror(Graphics g, int w, int h, WidgetConfig c, float[] levels)
    {
        DrawBackground(g, w, h, c);

        float pad = Math.Min(h * 0.12f, w * 0.03f);
        float available = h - pad * 2;
        int n = levels.Length;
        float slot = (w - pad * 2) / n;
        float barW = Math.Max(2f, slot * 0.6f);
        float mid = h / 2f;

        using var upper = new LinearGradientBrush(new RectangleF(0, 0, w, h), c.Accent, c.Accent2, 0f);
        using var lower = new LinearGradientBrush(new RectangleF(0, 0, w, h), PaintKit.Alpha(c.Accent, 70), PaintKit.Alpha(c.Accent2, 70), 0f);
        for (int i = 0; i < n; i++)
        {
            float level = Math.Clamp(levels[MirrorIndex(i, n)], 0f, 1f);
            float half = Math.Max(2f, level * available * 0.44f);
            float x = pad + i * slot + (slot - barW) / 2f;
            // The upper bar ends 1 px above the midline; the reflection starts 1 px below it at
            // 72% of the height and uses the alpha-70 gradient.
            using var upperPath = Round.Create(Rectangle.Round(new RectangleF(x, mid - half - 1, barW, half)), (int)(barW / 2));
            g.FillPath(upper, upperPath);
            using var lowerPath = Round.Create(Rectangle.Round(new RectangleF(x, mid + 1, barW, half * 0.72f)), (int)(barW / 2));
            g.FillPath(lower, lowerPath);
        }

        // A faint line marks the midline between the bars and their reflections.
        using var line = new Pen(PaintKit.Alpha(c.Text, 22), 1);
        g.DrawLine(line, pad, mid, w - pad, mid);
    }
}
