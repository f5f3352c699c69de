/*
 * Hosts the whole interface as a web page inside a borderless WinForms window and connects it to
 * the wallpaper, music and widget singletons. Outbound, PushState posts one full JSON snapshot,
 * while player, widget, preview, window, status and toast messages each carry only their own
 * slice. Inbound, OnWebMessage reads a cmd field and dispatches to player, library, widget and
 * window actions. Nothing is posted until the first navigation completes and sets _ready, posts
 * are marshalled to the UI thread, and _disposed stops traffic once teardown starts. Moving and
 * edge resizing are done by a 15 ms timer that follows the system cursor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenmeRa.Music;
using ZenmeRa.Native;
using ZenmeRa.Playback;
using ZenmeRa.Storage;
using ZenmeRa.Widgets;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZenmeRa;

/// <summary>
/// The constructor subscribes to static singletons and Dispose removes each subscription, so the
/// two lists must be kept in step.
/// </summary>
internal sealed class WebLibraryForm : Form
{
    /// <summary>
    /// Used by Post for every outgoing message, so all payloads share one naming policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// ArtistOf treats these folder names as generic containers and parses the artist from the file
    /// name instead. Matching ignores case, so "Music" and "MUSIC" are both skipped.
    /// </summary>
    private static readonly HashSet<string> NonArtistFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "files", "music", "songs", "audio", "download", "downloads", "english", "other", "others", "unknown",
        "various artists", "va", "音乐", "歌曲", "我的音乐", "未分类", "其他", "群星", "合集", "精选",
    };
    /// <summary>
    /// The only child control. It fills the client area, so the page draws all window chrome and
    /// sends the win* commands.
    /// </summary>
    private readonly WebView2 _web = new();
    /// <summary>
    /// Pushes playback progress. Its own Tick handler switches the interval between 250 and 1000
    /// ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _playerTimer;
    /// <summary>
    /// Runs ResizeStep while a move or edge resize is in progress. DragWindow or StartResize starts
    /// it, and ResizeStep stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _resizeTimer;
    /// <summary>
    /// Set when navigation completes. Until then, PushState and the slice posters return early
    /// because the page cannot receive messages yet.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set first in Dispose, so queued BeginInvoke callbacks and late singleton events do nothing
    /// once teardown begins.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The last maximized flag sent to the page. Null means nothing has been sent yet, so the first
    /// PostWindowState always posts.
    /// </summary>
    private bool? _lastMaximized;
    /// <summary>
    /// True for a whole-window move and false for an edge resize; ResizeStep branches on it.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// Cursor position captured at the start of a gesture. ResizeStep always adds the total offset
    /// from here to the start bounds, so clamping on one tick never accumulates into the next.
    /// </summary>
    private Point _resizeCursorStart;
    private Rectangle _resizeBoundsStart;
    /// <summary>
    /// Holds the side names for a resize. ResizeStep tests each side by substring, so a value
    /// containing both "top" and "left" moves two sides. Empty means a move or no gesture.
    /// </summary>
    private string _resizeEdge = "";

    public WebLibraryForm()
    {
        Text = "ZenmeRa";
        Icon = AppIcon.Value;
        // There is no native frame or caption. Moving and resizing are reimplemented by
        // DragWindow, StartResize and ResizeStep.
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(1180, 740);
        MinimumSize = new Size(880, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // Matches the WebView default background set below, so the form and the control show the
        // same color before the page renders.
        BackColor = Color.FromArgb(10, 10, 12);

        DoubleBuffered = true;
        _web.Dock = DockStyle.Fill;
        _web.DefaultBackgroundColor = Color.FromArgb(10, 10, 12);
        Controls.Add(_web);

        // Initialization waits for Load so the window handle exists. InitializeAsync catches each
        // attempt's exceptions itself.
        Load += async (_, _) => await InitializeAsync();

        // 数据变更经 PushState 统一推送；播放器、预览和组件走各自的消息。
        WallpaperLibrary.Instance.Changed += OnDataChanged;
        WallpaperLibrary.Instance.Status += OnStatus;
        MusicLibrary.Instance.Changed += OnDataChanged;
        MusicLibrary.Instance.Scanned += OnDataChanged;
        WallpaperHost.Instance.StateChanged += OnDataChanged;
        // Preview frames reach the page per path through OnPreviewReady, not through a full state
        // push.
        PreviewFrames.Ready += OnPreviewReady;
        MusicPlayer.Instance.StateChanged += OnPlayerChanged;
        // Artwork becoming ready shares OnPlayerChanged with player state changes, so a cover that
        // finishes loading late goes out with the next player message.
        MusicArtwork.Ready += OnPlayerChanged;
        WidgetService.Instance.Changed += OnWidgetsChanged;
        _playerTimer = new System.Windows.Forms.Timer { Interval = 250 };
        // player 状态是轻量的播放进度推送；播放中用 4Hz，暂停/停止 1Hz，避免每 250ms 全量重建。
        _playerTimer.Tick += (_, _) =>
        {
            // When nothing is loaded, the page is not ready or the form is disposed, the post is
            // skipped and the timer falls back to 1000 ms.
            if (!_ready || _disposed || MusicPlayer.Instance.CurrentPath == null)
            {
                if (_playerTimer.Interval != 1000) _playerTimer.Interval = 1000;
                return;
            }
            Post(new { type = "player", player = BuildPlayer() });
            // Pausing switches the interval to 1000 ms and resuming switches it back to 250 ms.
            // The new value applies from the next tick on.
            int want = MusicPlayer.Instance.IsPlaying ? 250 : 1000;
            if (_playerTimer.Interval != want) _playerTimer.Interval = want;
        };
        // Runs for the form's lifetime, including before the page is ready; the early return in
        // the handler covers that period.
        _playerTimer.Start();

        // 窗口拖动 / 边缘缩放：WebView 吃掉原生非客户区鼠标消息，改用定时器跟随系统光标
        _resizeTimer = new System.Windows.Forms.Timer { Interval = 15 };
        _resizeTimer.Tick += (_, _) => ResizeStep();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The DWM calls need the handle, which is why they run after base.OnHandleCreated. A
        // failure of either call is swallowed, and the form keeps its default look.
        try
        {
            int corner = 2; // 圆角
            NativeMethods.DwmSetWindowAttribute(Handle, 33, ref corner, sizeof(int));
            int border = 0x101010; // #101010
            NativeMethods.DwmSetWindowAttribute(Handle, 34, ref border, sizeof(int));
        }
        catch { /* 非 Win11 忽略 */ }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // This runs on every resize, including maximize and restore, but PostWindowState filters
        // out repeats. The page hears only when the maximized flag changes.
        PostWindowState();
    }

    private async Task InitializeAsync()
    {
        // WebView2 初始化失败常是瞬时的（运行时抖动 / 上一实例未退），重试一次能救回来
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // Success returns immediately, so a second pass happens only after a failure.
                await InitializeOnceAsync();
                return;
            }
            catch (Exception ex)
            {
                Log.Write($"WebView2 初始化失败({attempt + 1}/2): {ex}");
                // Only the second failure is shown to the user. The first is logged and retried
                // after 800 ms.
                if (attempt == 1)
                    MessageBox.Show(this, "界面组件初始化失败，请确认系统已安装 WebView2 Runtime。\n\n" + ex.Message,
                        "ZenmeRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else await Task.Delay(800);
            }
        }
    }

    private async Task InitializeOnceAsync()
    {
        // Browser profile data lives in a webview2 folder under AppPaths.DataDir. The folder is
        // created before CreateAsync receives it.
        string userData = Path.Combine(AppPaths.DataDir, "webview2");
        Directory.CreateDirectory(userData);

        var options = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--disable-background-networking --disable-component-update " +
                                         "--disable-sync --no-first-run --disable-extensions --disable-gpu",
        };
        // A null browser folder selects the installed WebView2 Runtime. If none is available this
        // throws, and InitializeAsync reports the error.
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, options);
        await _web.EnsureCoreWebView2Async(env);

        CoreWebView2 core = _web.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping("minwall.local", AppPaths.BaseDir,
            CoreWebView2HostResourceAccessKind.Allow);

        // 原生桌面应用观感：不要浏览器右键菜单/状态栏/开发者工具/缩放
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;

        // Handlers are attached before Navigate so the first NavigationCompleted is not missed.
        core.WebMessageReceived += OnWebMessage;
        core.NavigationCompleted += (_, _) =>
        {
            // Fires after every navigation, not only the first, and sends a full snapshot each
            // time. The page can also ask for one with the init command.
            _ready = true;
            PushState();
        };
        // Loads Web/index.html from BaseDir through the virtual host mapping.
        core.Navigate("https://minwall.local/Web/index.html");
        Log.Write("Web UI 已加载");
    }

    private void OnDataChanged()
    {
        // PushState handles the readiness check and the thread hop, so this only filters disposal.
        if (_disposed) return;
        PushState();
    }

    private void OnStatus(string text)
    {
        // Status text is dropped, not queued, while the page is not ready.
        if (_disposed || !_ready) return;
        Post(new { type = "status", text });
    }

    private void Post(object payload)
    {
        // Checked on entry and again when the queued call re-enters, because disposal can happen
        // between the two.
        if (_disposed) return;
        if (InvokeRequired)
        {
            // 跨线程回调排队到 UI 线程，且做 _disposed 防护
            try { BeginInvoke(new Action(() => Post(payload))); } catch (InvalidOperationException) { }
            return;
        }
        try
        {
            // CoreWebView2 is null until initialization finishes, so earlier posts are skipped
            // silently. Serialization or post errors are logged and never thrown to the caller.
            _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(payload, JsonOptions));
        }
        catch (Exception ex) { Log.Write("推送界面消息失败: " + ex.Message); }
    }

    private void PushState(string? reason = null)
    {
        // Returns before the thread hop when the page is not ready, so no work is queued during
        // startup.
        if (!_ready || _disposed) return;
        if (InvokeRequired)
        {
            // BeginInvoke throws InvalidOperationException when the handle is not available, for
            // example during teardown. The push is dropped in that case.
            try { BeginInvoke(new Action(() => PushState(reason))); } catch (InvalidOperationException) { }
            return;
        }
        WallpaperHost host = WallpaperHost.Instance;
        WallpaperLibrary library = WallpaperLibrary.Instance;

        object? current = null;
        // The music assignment stored for the current wallpaper by AssignPlaylist or AssignTrack;
        // it stays null when there is none.
        MusicAssignment? assignment = MusicAssignments.Get(host.CurrentPath);
        if (assignment != null)
            current = new { kind = assignment.Kind, value = assignment.Value };

        // reason is null except for callers that tag the push, such as ToggleFavorite. status is
        // always null here because status text travels in separate messages. Host kind becomes
        // "video", "image" or null. Each track's artist comes from ArtistOf, so PlayArtist must
        // use the same function to select the same group. Track and playlist covers are URLs of
        // the audio files themselves.
        var state = new
        {
            type = "state",
            reason,
            status = (string?)null,
            host = new
            {
                path = host.CurrentPath,
                kind = host.CurrentKind == WallpaperKind.Video ? "video" : host.CurrentKind == WallpaperKind.Image ? "image" : null,
                volume = host.Volume,
                muted = host.Muted,
            },
            wallpapers = library.Items.Select(item => new
            {
                path = item.Path,
                name = item.Name,
                kind = item.Kind == WallpaperKind.Video ? "video" : "image",
                size = item.SizeBytes,
                favorite = item.Favorite,
                thumb = item.ThumbnailPath == null ? null : ToUrl(item.ThumbnailPath),
                source = ToUrl(item.Path),
            }).ToList(),
            widgets = BuildWidgets(),
            rainEnabled = WidgetService.Instance.RainEnabled,
            music = new
            {
                scanning = MusicLibrary.Instance.IsScanning,
                tracks = MusicLibrary.Instance.Files.Select(file => new
                {
                    path = file.Path,
                    title = file.Title,
                    artist = ArtistOf(file.Path),
                    pinned = MusicPins.Contains(file.Path),
                    size = file.SizeBytes,
                    duration = file.Duration.TotalSeconds,
                    cover = ToUrl(file.Path),
                }).ToList(),
                categories = MusicLibrary.Instance.Categories,
                playlists = MusicLibrary.Instance.Playlists.Select(playlist => new
                {
                    id = playlist.Id,
                    name = playlist.Name,
                    tracks = playlist.Tracks.Select(track => new
                    {
                        path = track.Path,
                        title = track.Title,
                        cover = ToUrl(track.Path),
                    }).ToList(),
                }).ToList(),
            },
            player = BuildPlayer(),
            window = new { maximized = WindowState == FormWindowState.Maximized },
            current,
        };
        Post(state);
    }

    private static List<object> BuildWidgets()
    {
        var result = new List<object>();
        foreach (WidgetConfig config in WidgetService.Instance.Configs)
        {
            string? previewUrl = null;
            // WidgetPreview.Ensure returns a preview image path or null. A null leaves preview
            // empty for that widget.
            string? previewFile = WidgetPreview.Ensure(config);
            if (previewFile != null)
                previewUrl = ToUrl(previewFile) + "?v=" + File.GetLastWriteTimeUtc(previewFile).Ticks;
            // Mirrors the WidgetConfig fields for the page. The updateWidget command sends a
            // widget back through WidgetConfig.FromJson, so any field the page should see and edit
            // must be listed here.
            result.Add(new
            {
                id = config.Id, type = config.Type, name = config.Name, enabled = config.Enabled,
                style = config.Style, styleName = WidgetConfig.StyleName(config.Type, config.Style),
                anchor = config.Anchor, offsetX = config.OffsetX, offsetY = config.OffsetY,
                posX = config.PosX, posY = config.PosY,
                width = config.Width, height = config.Height, radius = config.Radius,
                textColor = config.TextColor, accent = config.AccentColor, accent2 = config.AccentColor2,
                bgColor = config.BgColor, bgAlpha = config.BgAlpha, fontFamily = config.FontFamily,
                fontSize = config.FontSize, textAlpha = config.TextAlpha,
                goldText = config.GoldText, signatureColor = config.SignatureColor,
                signatureAlpha = config.SignatureAlpha,
                clockFormat = config.ClockFormat, dateFormat = config.DateFormat, showWeek = config.ShowWeek,
                content = config.Content,
                images = config.Images, carouselSeconds = config.CarouselSeconds,
                sensitivity = config.Sensitivity, barCount = config.BarCount,
                preview = previewUrl,
            });
        }
        return result;
    }

    /// <summary>
    /// Widget-only update used after widget commands and WidgetService changes, so a full PushState
    /// is not needed.
    /// </summary>
    private void PostWidgets() => Post(new { type = "widgets", widgets = BuildWidgets(), rainEnabled = WidgetService.Instance.RainEnabled });

    private static object? BuildPlayer()
    {
        MusicPlayer player = MusicPlayer.Instance;
        string? cover = null;
        string? lrc = null;
        // Cover and lyrics are looked up only when a track is loaded; otherwise both stay null
        // next to a null path.
        if (player.CurrentPath != null)
        {
            // Returns null when no artwork is ready yet. The MusicArtwork.Ready subscription then
            // sends another player message with the cover.
            string? art = MusicArtwork.Get(player.CurrentPath);
            if (art != null) cover = ToUrl(art);
            // Lyrics come from a sidecar file: for a\b.mp3 the path checked is a\b.lrc. It is sent
            // as a URL only if the file exists.
            string side = Path.ChangeExtension(player.CurrentPath, ".lrc");
            if (File.Exists(side)) lrc = ToUrl(side);
        }
        return new
        {
            path = player.CurrentPath,
            title = player.CurrentTitle,
            playing = player.IsPlaying,
            position = player.Position,
            duration = player.Duration,
            mode = ModeName(player.Mode),
            volume = player.Volume,
            muted = player.Muted,
            queue = player.QueueName,
            cover,
            lrc,
        };
    }

    /// <summary>只推窗口最大化状态（拖动/缩放实时跟随，不能全量 PushState 重渲染）。</summary>
    private void PostWindowState(bool force = false)
    {
        if (_disposed || !_ready) return;
        bool maximized = WindowState == FormWindowState.Maximized;
        // Repeated calls with the same state post nothing unless force is set. ToggleMaximize
        // forces a post so the page is told even if OnResize already reported the change.
        if (!force && _lastMaximized == maximized) return;
        _lastMaximized = maximized;
        Post(new { type = "window", maximized });
    }

    private void DragWindow()
    {
        // 窗口自己管拖动（WebView 吃掉了原生非客户区鼠标消息）。
        // 用系统鼠标绝对位置 + 定时器，位移 = 光标位移，不受屏幕限制。
        if (WindowState != FormWindowState.Normal) return;
        // Clearing the edge and setting _moving makes ResizeStep translate the window without
        // changing its size.
        _moving = true;
        _resizeEdge = "";
        _resizeCursorStart = Cursor.Position;
        _resizeBoundsStart = Bounds;
        _resizeTimer.Start();
    }

    private void StartResize(string edge)
    {
        // Ignored while maximized or minimized, and when the page sends no edge.
        if (WindowState != FormWindowState.Normal || string.IsNullOrEmpty(edge)) return;
        _resizeEdge = edge;
        _moving = false;
        _resizeCursorStart = Cursor.Position;
        _resizeBoundsStart = Bounds;
        _resizeTimer.Start();
    }

    private void ResizeStep()
    {
        // 左键已松开 → 停止
        if ((Control.MouseButtons & MouseButtons.Left) == 0)
        {
            // Polling the global left-button state is the only way the gesture ends; there is no
            // separate release command.
            _resizeTimer.Stop();
            _moving = false;
            _resizeEdge = "";
            return;
        }
        var c = Cursor.Position;
        int dx = c.X - _resizeCursorStart.X;
        int dy = c.Y - _resizeCursorStart.Y;
        if (_moving)
        {
            // A move keeps the original size and shifts the start bounds by the total cursor
            // offset, with no clamping to any screen.
            Bounds = new Rectangle(_resizeBoundsStart.Left + dx, _resizeBoundsStart.Top + dy,
                _resizeBoundsStart.Width, _resizeBoundsStart.Height);
            return;
        }

        int l = _resizeBoundsStart.Left, t = _resizeBoundsStart.Top,
            r = _resizeBoundsStart.Right, b = _resizeBoundsStart.Bottom;
        // Only the named sides move; each opposite side stays at its start coordinate.
        if (_resizeEdge.Contains("left")) l += dx;
        if (_resizeEdge.Contains("right")) r += dx;
        if (_resizeEdge.Contains("top")) t += dy;
        if (_resizeEdge.Contains("bottom")) b += dy;

        int minW = MinimumSize.Width, minH = MinimumSize.Height;
        // Example: start bounds (100,100,900,650) give r=1000 and b=750. With edge top+left and a
        // cursor offset of (+50,+80), l=150 and t=180. The width of 850 is below 880, so l becomes
        // 1000-880=120. The height of 570 is below 600, so t becomes 750-600=150. The result is
        // (120,150,880,600), with the right and bottom edges held still.
        if (r - l < minW)
        {
            if (_resizeEdge.Contains("left")) l = r - minW; else r = l + minW;
        }
        if (b - t < minH)
        {
            if (_resizeEdge.Contains("top")) t = b - minH; else b = t + minH;
        }
        // Setting Bounds raises OnResize, which reports to the page only if the maximized flag
        // changed.
        Bounds = new Rectangle(l, t, r - l, b - t);
    }

    private void ToggleMaximize()
    {
        if (WindowState == FormWindowState.Maximized)
        {
            WindowState = FormWindowState.Normal;
        }
        else
        {
            // 限定到当前屏工作区（排除任务栏），避免直接铺满整个虚拟桌面。MaximizedBounds is taken
            // relative to that screen's corner, so the work area is moved by the screen's origin.
            var screen = Screen.FromControl(this);
            var area = screen.WorkingArea;
            // Example: a screen at X=1920 with working area (1920,0,1920,1040) gives
            // MaximizedBounds (0,0,1920,1040).
            area.Offset(-screen.Bounds.X, -screen.Bounds.Y);
            MaximizedBounds = area;
            WindowState = FormWindowState.Maximized;
        }
        PostWindowState(force: true);
    }

    /// <summary>
    /// Any mode other than Single or Shuffle is reported as "list". ParseMode is the reverse
    /// mapping.
    /// </summary>
    private static string ModeName(MusicLoopMode mode) => mode switch
    {
        MusicLoopMode.Single => "single",
        MusicLoopMode.Shuffle => "shuffle",
        _ => "list",
    };

    /// <summary>
    /// Unknown or empty strings fall back to List, so a missing mode field never throws.
    /// </summary>
    private static MusicLoopMode ParseMode(string value) => value switch
    {
        "single" => MusicLoopMode.Single,
        "shuffle" => MusicLoopMode.Shuffle,
        _ => MusicLoopMode.List,
    };

    private void OnPlayerChanged()
    {
        if (_disposed || !_ready) return;
        // Sends only the player slice, so state changes do not rebuild the full snapshot.
        Post(new { type = "player", player = BuildPlayer() });
    }

    private void OnWidgetsChanged()
    {
        if (_disposed || !_ready) return;
        PostWidgets();
    }

    private static string ToUrl(string fullPath)
    {
        string relative = Path.GetRelativePath(AppPaths.BaseDir, fullPath).Replace('\\', '/');
        return "https://minwall.local/" + string.Join("/",
            relative.Split('/').Select(Uri.EscapeDataString));
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages are JSON objects with a cmd string plus command-specific fields. Parsing or
        // handler errors are logged here and never reach WebView2.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = doc.RootElement;
            // A missing or non-string cmd becomes an empty string and lands in the default branch.
            string cmd = GetString(root, "cmd");
            switch (cmd)
            {
                case "init":
                    // The page can request a full snapshot at any time with this command.
                    PushState();
                    break;

                case "play":
                    PlayWallpaper(GetString(root, "path"));
                    break;

                case "getPreview":
                    RequestPreview(GetString(root, "path"));
                    break;

                case "favorite":
                    ToggleFavorite(GetString(root, "path"));
                    break;

                case "playerToggle": MusicPlayer.Instance.Toggle(); break;
                case "playerNext": MusicPlayer.Instance.Next(); break;
                case "playerPrev": MusicPlayer.Instance.Previous(); break;
                case "playerMode": MusicPlayer.Instance.SetMode(ParseMode(GetString(root, "mode"))); break;
                // GetDouble yields 0 when value is missing or not a number, so a malformed seek or
                // volume command applies 0.
                case "playerSeek": MusicPlayer.Instance.Seek(GetDouble(root, "value")); break;
                case "playerVolume": MusicPlayer.Instance.SetVolume(GetDouble(root, "value")); break;
                // Only a JSON true mutes; false, missing or non-boolean values unmute.
                case "playerMute": MusicPlayer.Instance.SetMuted(root.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.True); break;

                // These commands replace the native frame's behavior, since FormBorderStyle is
                // None.
                case "winDrag": DragWindow(); break;
                case "winMin": WindowState = FormWindowState.Minimized; break;
                case "winMax": ToggleMaximize(); break;
                case "winClose": Close(); break;
                case "winResize": StartResize(GetString(root, "edge")); break;

                case "playLocal":
                    // GetInt returns -1 when index is missing, and PlayLocal's bounds check
                    // rejects that.
                    PlayLocal(GetInt(root, "index"));
                    break;

                case "playArtist":
                    PlayArtist(GetString(root, "artist"), GetString(root, "path"));
                    break;

                case "pinTrack":
                    // Toggle returns the new pinned state, which selects the toast text.
                    bool pinned = MusicPins.Toggle(GetString(root, "path"));
                    Post(new { type = "toast", text = pinned ? "已置顶" : "已取消置顶" });
                    PushState();
                    break;

                case "moveTrackCategory":
                {
                    string path = GetString(root, "path");
                    string category = GetString(root, "category");
                    // The playing file cannot be moved. Paths are compared case-insensitively.
                    if (string.Equals(MusicPlayer.Instance.CurrentPath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        Post(new { type = "toast", text = "正在播放这首歌，切换后再分类" });
                        break;
                    }
                    // Returns the file's new path, or null on failure.
                    string? moved = MusicLibrary.Instance.MoveToCategory(path, category);
                    if (moved == null) { Post(new { type = "toast", text = "分类失败，请稍后再试" }); break; }
                    // Pins and the player queue are rebased from the old path to the new one so
                    // both keep pointing at the moved file. PushState then sends the updated list.
                    MusicPins.ReplacePath(path, moved);
                    MusicPlayer.Instance.ReplacePath(path, moved);
                    Post(new { type = "toast", text = $"已移到「{category}」" });
                    PushState();
                    break;
                }

                case "createCategory":
                {
                    string name = GetString(root, "name");
                    if (MusicLibrary.Instance.CreateCategory(name))
                    {
                        Post(new { type = "toast", text = $"已新建分类「{name}」" });
                        PushState();
                    }
                    else Post(new { type = "toast", text = "分类名重复或包含非法字符" });
                    break;
                }

                case "renameCategory":
                {
                    string oldName = GetString(root, "oldName");
                    string newName = GetString(root, "newName");
                    string oldDir = Path.Combine(MusicLibrary.Instance.FilesDir, oldName);
                    string sep = Path.DirectorySeparatorChar.ToString();
                    string? current = MusicPlayer.Instance.CurrentPath;
                    // The separator is appended so a sibling folder whose name starts with
                    // oldName, such as Rock2 for Rock, does not count as a match.
                    if (current != null && current.StartsWith(oldDir + sep, StringComparison.OrdinalIgnoreCase))
                    { Post(new { type = "toast", text = "正在播放这个分类的歌，先切换再改名" }); break; }
                    if (MusicLibrary.Instance.RenameCategory(oldName, newName))
                    {
                        string newDir = Path.Combine(MusicLibrary.Instance.FilesDir, newName);
                        // After a successful rename, every stored path under the old folder is
                        // rebased onto the new one, for pins and for the player queue.
                        MusicPins.ReplacePrefix(oldDir, newDir);
                        MusicPlayer.Instance.ReplacePrefix(oldDir, newDir);
                        Post(new { type = "toast", text = $"已改名为「{newName}」" });
                        PushState();
                    }
                    else Post(new { type = "toast", text = "改名失败，可能重名或包含非法字符" });
                    break;
                }

                case "playPlaylist":
                    PlayPlaylist(GetString(root, "id"));
                    break;

                case "assignPlaylist":
                    AssignPlaylist(GetString(root, "id"));
                    break;

                case "assignTrack":
                    AssignTrack(GetString(root, "path"));
                    break;

                case "addWidget":
                    WidgetService.Instance.Add(GetString(root, "kind"));
                    PostWidgets();
                    break;

                case "updateWidget":
                    // Without a widget object, only the current widget list is re-sent.
                    if (root.TryGetProperty("widget", out JsonElement w))
                        WidgetService.Instance.Update(WidgetConfig.FromJson(w.GetRawText()));
                    PostWidgets();
                    break;

                case "beginWidgetDrag":
                    // beginWidgetDrag and endWidgetDrag bracket a drag; passing null ends drag
                    // mode.
                    WidgetService.Instance.SetDragMode(GetString(root, "id"));
                    break;

                case "endWidgetDrag":
                    WidgetService.Instance.SetDragMode(null);
                    break;

                case "deleteWidget":
                    WidgetService.Instance.Remove(GetString(root, "id"));
                    PostWidgets();
                    break;

                case "setWidgetEnabled":
                    WidgetService.Instance.SetEnabled(GetString(root, "id"),
                        root.TryGetProperty("enabled", out var en) && en.GetBoolean());
                    PostWidgets();
                    break;

                case "setRain":
                    WidgetService.Instance.SetRainEnabled(root.TryGetProperty("enabled", out var re) && re.GetBoolean());
                    PostWidgets();
                    break;

                case "pickWidgetImages":
                    PickWidgetImages(GetString(root, "id"));
                    break;

                case "clearWidgetImages":
                    // There is no PostWidgets here; the page hears of the change through
                    // OnWidgetsChanged if the service raises Changed.
                    WidgetService.Instance.SetImages(GetString(root, "id"), Array.Empty<string>());
                    break;

                case "rescanWallpapers":
                    // There is no direct push; the page is updated through OnDataChanged and
                    // OnStatus when the library raises its events.
                    WallpaperLibrary.Instance.Rescan();
                    break;

                case "openWallpaperFolder":
                    OpenFolder(WallpaperLibrary.Instance.Root);
                    break;

                case "createPlaylist":
                {
                    string name = GetString(root, "name");
                    // Blank names are ignored without a toast; other names are trimmed before
                    // creation.
                    if (string.IsNullOrWhiteSpace(name)) break;
                    MusicLibrary.Instance.CreatePlaylist(name.Trim());
                    break;
                }

                case "deletePlaylist":
                {
                    // GetString is re-evaluated for each playlist compared. An unknown id does
                    // nothing.
                    MusicPlaylist? pl = MusicLibrary.Instance.Playlists.FirstOrDefault(p => p.Id == GetString(root, "id"));
                    if (pl == null) break;
                    MusicLibrary.Instance.RemovePlaylist(pl);
                    break;
                }

                case "addTrack":
                    AddTrack(GetString(root, "playlistId"), GetString(root, "path"));
                    break;

                case "removeTrack":
                    RemoveTrack(GetString(root, "playlistId"), GetString(root, "path"));
                    break;

                case "moveTrack":
                    // A missing from or to value arrives as -1 and is passed on unchanged.
                    MoveTrack(GetString(root, "playlistId"), GetInt(root, "from"), GetInt(root, "to"));
                    break;

                case "rescanMusic":
                    MusicLibrary.Instance.Rescan();
                    break;

                case "openMusicFolder":
                    OpenFolder(MusicLibrary.Instance.Root);
                    break;

                default: Log.Write("未知的界面消息: " + cmd); break;
            }
        }
        catch (Exception ex) { Log.Write("处理界面消息失败: " + ex); }
    }

    // ===== 音乐操作 =====

    private static void PlayLocal(int index)
    {
        IReadOnlyList<MusicFile> files = MusicLibrary.Instance.Files;
        if (index < 0 || index >= files.Count) return;
        // Queues the whole library in its current order, starting at index and keeping the current
        // loop mode.
        MusicPlayer.Instance.PlayQueue(files.Select(f => f.Path).ToList(), index, MusicPlayer.Instance.Mode, "本地音乐");
    }

    /// <summary>歌手归类：优先取所在文件夹名；通用文件夹则从文件名「歌名 - 歌手」中解析，解析不出归入「其他」。</summary>
    private static string ArtistOf(string path)
    {
        // Only the immediate parent folder counts: Music\Singer\song.mp3 gives Singer, unless
        // Singer is a generic name.
        string dir = Path.GetFileName(Path.GetDirectoryName(path) ?? "").Trim();
        // These four names are returned as they are, even though 其他 is also in NonArtistFolders.
        // Files in that folder therefore group under it without file-name parsing.
        if (dir == "其他" || dir == "日语" || dir == "狐妖" || dir == "动漫") return dir;
        if (!string.IsNullOrEmpty(dir) && !NonArtistFolders.Contains(dir)) return dir;
        string artist = ArtistFromFileName(Path.GetFileNameWithoutExtension(path));
        // Names that cannot be parsed fall into the same 其他 group as that folder.
        return !string.IsNullOrWhiteSpace(artist) ? artist : "其他";
    }

    private static string ArtistFromFileName(string fileName)
    {
        // Strips a leading track number of one to three digits and its separator, so "03 - Song -
        // Singer" becomes "Song - Singer".
        string noIndex = System.Text.RegularExpressions.Regex.Replace(fileName, @"^\s*\d{1,3}\s*[\.\-_、]\s*", "");
        // Spaced dashes are tried first, and the last part is taken as the artist; "Song - Singer"
        // gives Singer.
        string[] dash = noIndex.Split(" - ", StringSplitOptions.RemoveEmptyEntries);
        if (dash.Length >= 2) return CleanArtist(dash[^1]);
        // Fallback for unspaced dashes: "Song-Singer" gives Singer, and a name with no dash yields
        // an empty string.
        dash = noIndex.Split('-', StringSplitOptions.RemoveEmptyEntries);
        return dash.Length >= 2 ? CleanArtist(dash[^1]) : "";
    }

    private static string CleanArtist(string value)
    {
        // Removes a trailing bracketed suffix in ASCII or full-width brackets, so "Singer (Live)"
        // becomes Singer.
        string v = System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"\s*[\(\[（【].*?[\)\]）】]\s*$", "").Trim();
        // An empty value, one longer than 24 characters or one made only of digits such as 123 is
        // treated as no artist.
        return v.Length == 0 || v.Length > 24 || v.All(char.IsDigit) ? "" : v;
    }

    /// <summary>播放某个歌手的全部歌曲（按 ArtistOf 的归类判定）。</summary>
    private static void PlayArtist(string artist, string path)
    {
        // Filtering with ArtistOf matches the grouping sent by PushState, so the artist string
        // from the page selects the same tracks it displayed.
        List<MusicFile> tracks = MusicLibrary.Instance.Files
            .Where(f => ArtistOf(f.Path) == artist).ToList();
        if (tracks.Count == 0) return;
        int start = 0;
        if (!string.IsNullOrEmpty(path))
        {
            // The clicked track is the start when found; otherwise playback begins at the group's
            // first track.
            int i = tracks.FindIndex(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) start = i;
        }
        MusicPlayer.Instance.PlayQueue(tracks.Select(f => f.Path).ToList(), start,
            MusicPlayer.Instance.Mode, artist);
    }

    private static void PlayPlaylist(string playlistId)
    {
        MusicPlaylist? playlist = MusicLibrary.Instance.Playlists.FirstOrDefault(p => p.Id == playlistId);
        // Unknown or empty playlists do nothing. Playback keeps the current loop mode, unlike
        // AssignPlaylist.
        if (playlist == null || playlist.Tracks == null || playlist.Tracks.Count == 0) return;
        MusicPlayer.Instance.PlayQueue(playlist.Tracks.Select(t => t.Path).ToList(), 0,
            MusicPlayer.Instance.Mode, playlist.Name);
    }

    private void AssignPlaylist(string playlistId)
    {
        string? wallpaper = WallpaperHost.Instance.CurrentPath;
        MusicPlaylist? playlist = MusicLibrary.Instance.Playlists.FirstOrDefault(p => p.Id == playlistId);
        if (wallpaper == null || playlist == null) return;
        // The assignment is stored even when the playlist is empty; only playback is skipped then.
        // List mode is forced when tracks exist.
        MusicAssignments.Set(wallpaper, "playlist", playlist.Id);
        if (playlist.Tracks.Count > 0)
            MusicPlayer.Instance.PlayQueue(playlist.Tracks.Select(t => t.Path).ToList(), 0,
                MusicLoopMode.List, playlist.Name);
        PushState();
    }

    private void AssignTrack(string path)
    {
        string? wallpaper = WallpaperHost.Instance.CurrentPath;
        // Requires a wallpaper to be playing and the track file to exist on disk.
        if (wallpaper == null || !File.Exists(path)) return;
        MusicAssignments.Set(wallpaper, "track", path);
        MusicPlayer.Instance.PlaySingle(path);
        PushState();
    }

    private static double GetDouble(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement el) && el.TryGetDouble(out double d) ? d : 0;

    private void RequestPreview(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // GetFrames returns null while frames are not available, and nothing is sent then.
        // OnPreviewReady posts the frames once PreviewFrames raises Ready for the path.
        string[]? ready = PreviewFrames.GetFrames(path);
        if (ready != null)
            PostPreview(path, ready);
    }

    private void OnPreviewReady(string path)
    {
        // There is no _ready check here. Post only guards disposal, and a post before
        // initialization is skipped because CoreWebView2 is null.
        string[]? ready = PreviewFrames.GetFrames(path);
        if (ready != null)
            PostPreview(path, ready);
    }

    private void PostPreview(string path, string[] frames) =>
        Post(new { type = "preview", path, frames = frames.Select(ToUrl).ToArray() });

    private void PlayWallpaper(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Failures are logged in full and shown to the page as a status message carrying only the
        // exception message.
        try { WallpaperHost.Instance.Play(path); }
        catch (Exception ex)
        {
            Log.Write("设置壁纸失败: " + ex);
            Post(new { type = "status", text = "设置壁纸失败：" + ex.Message });
        }
    }

    private void ToggleFavorite(string path)
    {
        // Case-insensitive lookup by path; unknown paths do nothing. The resulting push is tagged
        // with the reason favorite.
        WallpaperItem? item = WallpaperLibrary.Instance.Items
            .FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        if (item == null) return;
        WallpaperLibrary.Instance.ToggleFavorite(item);
        PushState("favorite");
    }

    private static void AddTrack(string playlistId, string path)
    {
        MusicPlaylist? playlist = MusicLibrary.Instance.Playlists.FirstOrDefault(p => p.Id == playlistId);
        // Both the playlist and a library file with that path must exist. The library's stored
        // path is added, not the string the page sent.
        MusicFile? file = MusicLibrary.Instance.Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        if (playlist == null || file == null) return;
        MusicLibrary.Instance.AddTrack(playlist, file.Path);
    }

    private static void MoveTrack(string playlistId, int from, int to)
    {
        MusicPlaylist? playlist = MusicLibrary.Instance.Playlists.FirstOrDefault(p => p.Id == playlistId);
        if (playlist == null) return;
        MusicLibrary.Instance.MoveTrack(playlist, from, to);
    }

    private static void RemoveTrack(string playlistId, string path)
    {
        MusicPlaylist? playlist = MusicLibrary.Instance.Playlists.FirstOrDefault(p => p.Id == playlistId);
        // The track is looked up only when the playlist exists; a null playlist short-circuits to
        // a null track.
        MusicTrack? track = playlist?.Tracks.FirstOrDefault(t => string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase));
        if (playlist == null || track == null) return;
        MusicLibrary.Instance.RemoveTrack(playlist, track);
    }

    private void PickWidgetImages(string id)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "选择组件图片",
            Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp",
            Multiselect = true,
        };
        // A modal dialog owned by this form. Cancelling leaves the widget's images unchanged.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            WidgetService.Instance.SetImages(id, dialog.FileNames);
        }
    }

    private static void OpenFolder(string path)
    {
        try
        {
            // The folder is created first so opening a location that does not exist yet still
            // works. Shell execution opens the directory itself.
            Directory.CreateDirectory(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Write("打开文件夹失败: " + ex.Message); }
    }

    private static int GetInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement el) && el.TryGetInt32(out int value) ? value : -1;

    private static string GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Set before unsubscribing so a callback already queued through BeginInvoke returns
            // without posting.
            _disposed = true;
            // Every handler added in the constructor is removed, since the static instances would
            // otherwise keep referencing this form and calling into it.
            WallpaperLibrary.Instance.Changed -= OnDataChanged;
            WallpaperLibrary.Instance.Status -= OnStatus;
            MusicLibrary.Instance.Changed -= OnDataChanged;
            MusicLibrary.Instance.Scanned -= OnDataChanged;
            WallpaperHost.Instance.StateChanged -= OnDataChanged;
            PreviewFrames.Ready -= OnPreviewReady;
            MusicPlayer.Instance.StateChanged -= OnPlayerChanged;
            MusicArtwork.Ready -= OnPlayerChanged;
            WidgetService.Instance.Changed -= OnWidgetsChanged;
            // Both timers are stopped and disposed so no Tick runs against a disposed form.
            _playerTimer.Stop();
            _playerTimer.Dispose();
            _resizeTimer.Stop();
            _resizeTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
