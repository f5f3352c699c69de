/*
 * Animates rain over the whole primary screen with a fixed pool of drops that are recycled rather
 * than reallocated. Each frame draws every drop as a short slanted line, then moves it down by its
 * speed and left by its wind. A drop that has passed the bottom or gone 60 px past the left edge
 * is reset. A drop's random layer picks its pen and scales its speed and length together.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenmeRa.Widgets;

internal sealed class RainWidget : WidgetWindow
{
    private const int DropCount = 170;
    private readonly List<Drop> _drops;
    private readonly Random _random = new();
    private readonly Pen[] _pens;

    public RainWidget() : base(1, 1, 33)
    {
        // Three depth layers, far to near: the nearer a layer, the brighter and thicker its pen.
        _pens =
        [
            new Pen(Color.FromArgb(60, 190, 205, 225), 1f),
            new Pen(Color.FromArgb(95, 205, 218, 235), 1.3f),
            new Pen(Color.FromArgb(135, 220, 230, 245), 1.6f),
        ];
        // Reset scatters drops over Width and Height, so the window must cover the screen first.
        PlaceWindow();
        _drops = new List<Drop>(DropCount);
        for (var i = 0; i < DropCount; i++)
        {
            var drop = new Drop();
            Reset(drop, initial: true);
            _drops.Add(drop);
        }
    }

    protected override void PlaceWindow()
    {
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, Width, Height);
    }

    protected override void Paint(Graphics g, Size size)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var drop in _drops)
        {
            var pen = _pens[drop.Layer];
            // The tail sits three wind steps to the left of the head, so the streak leans the way
            // the drop drifts.
            g.DrawLine(pen, drop.X, drop.Y, drop.X - drop.Wind * 3, drop.Y + drop.Length);
            drop.Y += drop.Speed;
            drop.X -= drop.Wind;
            if (drop.Y - drop.Length > size.Height || drop.X < -60)
                Reset(drop, initial: false);
        }
    }

    private void Reset(Drop drop, bool initial)
    {
        drop.Layer = _random.Next(_pens.Length);
        // The depth factor is 0.55, 0.9 or 1.25 for layers 0 to 2. Layer 2 therefore gets speeds
        // of 12.5 to 27.5 px per frame.
        var depth = 0.55f + drop.Layer * 0.35f;
        drop.Speed = (10f + (float)_random.NextDouble() * 12f) * depth;
        drop.Length = (12f + (float)_random.NextDouble() * 14f) * depth;
        drop.Wind = 0.8f + (float)_random.NextDouble() * 1.8f;
        drop.X = _random.Next(-40, Width + 40);
        // New drops are spread from one screen height above the top down to the bottom, so the
        // first frame is already full. Respawned drops start their length plus 10 to 119 px above
        // the top.
        drop.Y = initial ? _random.Next(-Height, Height) : -drop.Length - _random.Next(10, 120);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            foreach (var pen in _pens)
                pen.Dispose();
        base.Dispose(disposing);
    }

    private sealed class Drop
    {
        public float X;
        public float Y;
        public float Speed;
        public float Length;
        public float Wind;
        public int Layer;
    }
}
