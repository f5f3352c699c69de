/*
 * Shows one configured desktop widget whose window lets clicks pass through until edit-layout mode
 * is switched on, after which the user can drag or resize it and the new geometry is saved on
 * release. The constructor and Apply take a private clone of the config and keep two shared
 * resources, the audio spectrum reference and GPU polling, in step with the widget type; Dispose
 * releases both. Each paint either feeds spectrum levels into WidgetPainter for the "wave" type or
 * passes none. In edit mode it adds a tint and an edit frame on top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenmeRa.Widgets;

/// <summary>
/// 按配置绘制的桌面小组件。
/// 平时点击穿透；进入「编辑布局」后可拖动、缩放，松手保存位置。
/// </summary>
internal sealed class ConfigWidget : WidgetWindow
{
    private WidgetConfig _config;
    /// <summary>
    /// Smoothed bar heights with at least 8 entries even when BarCount is smaller; _display is the
    /// same length and holds these after sensitivity scaling and clamping.
    /// </summary>
    private float[] _levels;
    private float[] _display;
    /// <summary>
    /// True only while this instance holds GPU polling on; Apply and Dispose switch polling by this
    /// flag.
    /// </summary>
    private bool _gpuPolling;
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;

    // ---- 拖动 / 缩放（编辑布局模式） ----
    private bool _dragMode;
    internal const int MinWidth = 120;
    internal const int MinHeight = 48;
    private bool _dragging;
    private bool _moved;
    /// <summary>
    /// Empty string means no resize is in progress; otherwise one of the handle keys from
    /// GetHandles, such as "nw" or "e".
    /// </summary>
    private string _resizeEdge = "";
    private Point _dragStartCursor;
    private Point _dragStartLocation;
    private Rectangle _resizeStartBounds;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    public ConfigWidget(WidgetConfig config)
        : base(config.Width, config.Height, IntervalFor(config.Type))
    {
        // The config is cloned so later edits to the caller's object do not reach this widget
        // until Apply is called.
        _config = config.Clone();
        _levels = new float[Math.Max(8, _config.BarCount)];
        _display = new float[_levels.Length];
        if (_config.Type == "wave") AudioSpectrum.Instance.Acquire();
        if (_config.Type == "gpu")
        {
            // Remember that this instance switched GPU polling on, so Dispose switches it off by
            // this flag; Apply keeps it in step with the Type.
            _gpuPolling = true;
            SystemMonitor.SetGpuPolling(true);
        }
    }

    /// <summary>
    /// Refresh interval passed to the base window per widget type: "wave" refreshes fastest, the
    /// monitor types slowest, and unknown types share the "image" interval.
    /// </summary>
    private static int IntervalFor(string type) => type switch
    {
        "wave" => 33,
        "image" => 500,
        "cpu" or "memory" or "gpu" or "disk" => 1000,
        _ => 500,
    };

    public string WidgetId => _config.Id;
    /// <summary>组件当前是否处于「编辑布局」可拖动态。</summary>
    public bool DragMode => _dragMode;

    public void Apply(WidgetConfig config)
    {
        bool wasWave = _config.Type == "wave";
        // The "wave" test runs before the clone replaces _config, so the old and new types can be
        // compared.
        _config = config.Clone();
        // A change of kind moves the spectrum reference and GPU polling with it, so that each is
        // held exactly while the widget is of its kind and Dispose releases what is held.
        if (wasWave != (_config.Type == "wave"))
        {
            if (wasWave) AudioSpectrum.Instance.Release(); else AudioSpectrum.Instance.Acquire();
        }
        if (_gpuPolling != (_config.Type == "gpu")) SystemMonitor.SetGpuPolling(_gpuPolling = !_gpuPolling);
        // The arrays are reallocated only when the bar count changes their length, so existing
        // bars keep their decay state otherwise.
        if (_levels.Length != Math.Max(8, _config.BarCount))
        {
            _levels = new float[Math.Max(8, _config.BarCount)];
            _display = new float[_levels.Length];
        }
        Size = new Size(_config.Width, _config.Height);
        SetInterval(IntervalFor(_config.Type));
        PlaceWindow();
        // Ends with an immediate Tick so the new size, placement and look show without waiting for
        // the next timer interval.
        Tick();
    }

    /// <summary>切换「编辑布局 / 点击穿透」。编辑布局时组件可拖动。</summary>
    public void SetDragMode(bool enabled)
    {
        if (_dragMode == enabled) return;
        _dragMode = enabled;
        // Any half-finished drag or resize is dropped and mouse capture is released, so a mode
        // switch in mid-gesture leaves no stale state.
        _dragging = false;
        _resizeEdge = "";
        Capture = false;
        Cursor = enabled ? Cursors.SizeAll : Cursors.Default;
        if (IsHandleCreated)
        {
            int ex = GetWindowLong(Handle, GwlExStyle);
            // Clearing the transparent extended style lets the window receive mouse input; setting
            // it again restores click-through.
            ex = enabled ? (ex & ~WsExTransparent) : (ex | WsExTransparent);
            SetWindowLong(Handle, GwlExStyle, ex);
            // 先按新样式刷新边框，再调整层级；
            // 编辑态置顶便于拖动，退出后取消置顶并放到底层
            const uint Flags = 0x0001 | 0x0002 | 0x0010; // NOSIZE|NOMOVE|NOACTIVATE
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, Flags | 0x0004 /*NOZORDER*/ | 0x0020 /*FRAMECHANGED*/);
            SetWindowPos(Handle, enabled ? new IntPtr(-1) : new IntPtr(-2),
                         0, 0, 0, 0, Flags);
            if (!enabled)
                SetWindowPos(Handle, new IntPtr(1) /*HWND_BOTTOM*/, 0, 0, 0, 0, Flags);
        }
        Tick(); // 立即重绘（显示/隐藏拖动描边）
    }

    /// <summary>
    /// Covers a handle that is created or recreated while drag mode is on; without it the new
    /// window would get the base style and ignore the mouse.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            if (_dragMode) cp.ExStyle &= ~WsExTransparent; // 编辑态下去掉穿透，才能命中拖动
            return cp;
        }
    }

    protected override void PlaceWindow()
    {
        Location = WidgetConfig.ComputePlacement(_config, Size);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (_dragMode && e.Button == MouseButtons.Left)
        {
            // Screen coordinates are recorded rather than e.Location, because the window itself
            // moves during a drag and client coordinates would shift under the cursor.
            _dragStartCursor = Cursor.Position;
            _dragStartLocation = Location;
            _resizeStartBounds = Bounds;
            _moved = false;
            // A press within a resize handle starts a resize along that edge; anywhere else starts
            // a move.
            string edge = HitHandle(e.Location);
            if (edge.Length > 0) _resizeEdge = edge;
            else _dragging = true;
            // 按住左键时抓指针：拖动/缩放跟随鼠标，不会脱手
            Capture = true;
            return;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragMode)
        {
            Point cursor = Cursor.Position; // 屏幕坐标，跨窗口拖动也稳定
            if (_dragging || _resizeEdge.Length > 0)
            {
                int dx = cursor.X - _dragStartCursor.X;
                int dy = cursor.Y - _dragStartCursor.Y;
                // Only movement beyond 3 px in either axis counts as a move, so a plain click does
                // not rewrite the saved geometry.
                if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3) _moved = true;
                if (_resizeEdge.Length > 0) ResizeStep(dx, dy);
                else Location = new Point(_dragStartLocation.X + dx, _dragStartLocation.Y + dy);
                Tick();
                return;
            }
            // With no button held it only updates the cursor to preview which handle, if any, is
            // under the mouse.
            Cursor = CursorFor(HitHandle(e.Location));
            return;
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_dragMode && e.Button == MouseButtons.Left && (_dragging || _resizeEdge.Length > 0))
        {
            bool resized = _resizeEdge.Length > 0;
            _dragging = false;
            _resizeEdge = "";
            Capture = false;
            Cursor = Cursors.SizeAll;
            // A resize always saves, even a small one; a move saves only once it passed the 3 px
            // threshold.
            if (_moved || resized)
            {
                // Switching the anchor to "free" with pixel coordinates makes later PlaceWindow
                // calls through ComputePlacement keep the position the user chose.
                _config.Anchor = "free";
                _config.PosX = Left;
                _config.PosY = Top;
                _config.Width = Width;
                _config.Height = Height;
                WidgetService.Instance.SaveGeometry(_config.Id, Left, Top, Width, Height);
            }
            return;
        }
        base.OnMouseUp(e);
    }

    /// <summary>
    /// Every step starts again from the bounds at mouse-down plus the total offset, so errors do
    /// not build up. Example: edge "w", start Left 100 and Right 300, dx 150 gives Left 250, width
    /// 50, below MinWidth 120, so Left is reset to 300 − 120 = 180 and the right edge stays fixed.
    /// </summary>
    private void ResizeStep(int dx, int dy)
    {
        var b = _resizeStartBounds;
        int l = b.Left, t = b.Top, r = b.Right, bm = b.Bottom;
        if (_resizeEdge.Contains('w')) l += dx;
        if (_resizeEdge.Contains('e')) r += dx;
        if (_resizeEdge.Contains('n')) t += dy;
        if (_resizeEdge.Contains('s')) bm += dy;
        if (r - l < MinWidth)
        {
            if (_resizeEdge.Contains('w')) l = r - MinWidth; else r = l + MinWidth;
        }
        if (bm - t < MinHeight)
        {
            if (_resizeEdge.Contains('n')) t = bm - MinHeight; else bm = t + MinHeight;
        }
        Bounds = Rectangle.FromLTRB(l, t, r, bm);
    }

    /// <summary>
    /// Handle centres are inset 5 px from the edges; both hit testing and DrawEditFrame use these
    /// same points.
    /// </summary>
    private (string key, Point point)[] GetHandles(Size size)
    {
        return new (string, Point)[]
        {
            ("nw", new(5, 5)), ("n", new(size.Width / 2, 5)), ("ne", new(size.Width - 5, 5)),
            ("w", new(5, size.Height / 2)), ("e", new(size.Width - 5, size.Height / 2)),
            ("sw", new(5, size.Height - 5)), ("s", new(size.Width / 2, size.Height - 5)),
            ("se", new(size.Width - 5, size.Height - 5)),
        };
    }

    private string HitHandle(Point point)
    {
        foreach (var (key, handle) in GetHandles(Size))
        {
            // A handle is hit when the point lies within 7 px of its centre on both axes, a 15 ×
            // 15 box; the first match in array order wins.
            if (Math.Abs(point.X - handle.X) <= 7 && Math.Abs(point.Y - handle.Y) <= 7)
                return key;
        }
        return "";
    }

    private static Cursor CursorFor(string edge) => edge switch
    {
        "nw" or "se" => Cursors.SizeNWSE,
        "ne" or "sw" => Cursors.SizeNESW,
        "n" or "s" => Cursors.SizeNS,
        "e" or "w" => Cursors.SizeWE,
        _ => Cursors.SizeAll,
    };

    protected override void Paint(Graphics g, Size size)
    {
        float[]? levels = null;
        if (_config.Type == "wave")
        {
            // Levels are smoothed on the raw spectrum and sensitivity is applied only to the copy
            // in _display, so the decay does not depend on the sensitivity setting.
            AudioSpectrum.Instance.CopyTo(_spectrum);
            Resample();
            // Sensitivity is clamped to 0.3–3.0 and each scaled bar to 0–1, so an extreme setting
            // cannot push bars outside the widget.
            float sens = (float)Math.Clamp(_config.Sensitivity, 0.3, 3.0);
            for (int i = 0; i < _levels.Length; i++)
                _display[i] = Math.Clamp(_levels[i] * sens, 0f, 1f);
            levels = _display;
        }

        // 编辑布局模式：先铺一层极淡的强调色底，画完内容后再叠加拖动描边
        if (_dragMode)
        {
            using var tint = new SolidBrush(Color.FromArgb(12, _config.Accent));
            g.FillRectangle(tint, 0, 0, size.Width, size.Height);
        }
        // The elapsed seconds since construction go to WidgetPainter as an animation clock.
        WidgetPainter.Paint(g, size, _config, levels, (DateTime.Now - _start).TotalSeconds);
        if (_dragMode) DrawEditFrame(g, size);
    }

    private void DrawEditFrame(Graphics g, Size size)
    {
        // Frame and handle colour is fixed and does not follow the config accent, so the edit
        // frame looks the same on every widget.
        var accent = Color.FromArgb(59, 130, 246);
        using (var penFrame = new Pen(accent, 1.4f))
            g.DrawRectangle(penFrame, 0.7f, 0.7f, size.Width - 1.4f, size.Height - 1.4f);
        var handles = GetHandles(size);
        foreach (var (_, point) in handles)
        {
            using var fill = new SolidBrush(Color.White);
            using var pen = new Pen(accent, 1.2f);
            g.FillEllipse(fill, point.X - 4.5f, point.Y - 4.5f, 9f, 9f);
            g.DrawEllipse(pen, point.X - 4.5f, point.Y - 4.5f, 9f, 9f);
        }
        // The label shows the window's current Width and Height, so it updates live while
        // resizing.
        string label = $"{Width} × {Height}";
        using var font = PaintKit.CreateFont("Microsoft YaHei UI", 10f, FontStyle.Regular);
        SizeF textSize = g.MeasureString(label, font);
        var labelRect = new RectangleF(7, 7, textSize.Width + 14, 20);
        using var path = Round.Create(Rectangle.Round(labelRect), 5);
        using var back = new SolidBrush(Color.FromArgb(228, 15, 23, 42));
        g.FillPath(back, path);
        PaintKit.DrawText(g, label, font, Color.White, labelRect, StringAlignment.Center, StringAlignment.Center, false);
    }

    // ---------------- 音频可视化 ----------------
    private readonly float[] _spectrum = new float[AudioSpectrum.Bands];
    private readonly DateTime _start = DateTime.Now;

    /// <summary>
    /// Each bar samples the spectrum at its centre; a rise is taken at once and a fall decays by
    /// 16% per paint. Example: n = 8 puts bar 0 at position 0.0625.
    /// </summary>
    private void Resample()
    {
        int n = _levels.Length;
        for (int i = 0; i < n; i++)
        {
            float value = SampleSpectrum((i + 0.5f) / n);
            _levels[i] = value > _levels[i] ? value : _levels[i] * 0.84f;
        }
    }

    private float SampleSpectrum(float position)
    {
        // Linear interpolation across band indices 0–63: position 0.5 gives p = 31.5, so bands 31
        // and 32 are mixed half and half; the clamp below 1 keeps a within range.
        float p = Math.Clamp(position, 0f, 0.9999f) * 63f;
        int a = (int)p;
        int b = Math.Min(63, a + 1);
        float f = p - a;
        return _spectrum[a] * (1f - f) + _spectrum[b] * f;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the spectrum only for "wave", which matches the Acquire calls in the
            // constructor and Apply.
            if (_config.Type == "wave") AudioSpectrum.Instance.Release();
            if (_gpuPolling) SystemMonitor.SetGpuPolling(false);
        }
        base.Dispose(disposing);
    }
}
