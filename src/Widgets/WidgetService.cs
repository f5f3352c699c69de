/*
 * Keeps the list of widget configurations and one live ConfigWidget window per enabled
 * configuration, plus an optional rain widget. Load reads the store and fixes up the entries, and
 * each public change then edits _configs, creates, updates or disposes the matching window, and
 * writes the whole state back through Save. Windows are keyed by Id without regard to case. Only
 * MoveWidget, SaveGeometry and the Mutate-based setters raise Changed.
 */
namespace ZenmeRa.Widgets;

internal sealed class WidgetService
{
    public static WidgetService Instance { get; } = new();
    private readonly List<WidgetConfig> _configs = [];
    private readonly Dictionary<string, ConfigWidget> _windows = new(StringComparer.OrdinalIgnoreCase);
    private RainWidget? _rain;
    private WidgetService() { }
    public IReadOnlyList<WidgetConfig> Configs => _configs;
    public bool RainEnabled { get; private set; }
    public event Action? Changed;
    public void Load()
    {
        var data = WidgetStore.Load();
        _configs.Clear();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 一次性迁移：旧「快捷启动」小部件已被收藏系统取代，迁移后从列表中移除。
        foreach (var config in data.Items.Where(c => !string.Equals(c.Type, "launcher", StringComparison.OrdinalIgnoreCase)))
        {
            config.Sanitize();
            // Duplicate Ids, compared without regard to case, receive a fresh Id so every window
            // key stays unique.
            if (!used.Add(config.Id)) { config.Id = WidgetConfig.NewId(); used.Add(config.Id); }
            _configs.Add(config);
        }
        RainEnabled = data.Rain;
        foreach (var config in _configs.Where(c => c.Enabled)) EnsureWindow(config);
        if (RainEnabled) CreateRain();
        // Writes back at once so the launcher removal and any reassigned Ids are persisted.
        Save();
    }
    public WidgetConfig Add(string type)
    {
        // Any unknown type becomes a clock.
        type = type is "clock" or "wave" or "text" or "disk" or "date" or "cpu" or "gpu" or "memory" or "image" ? type : "clock";
        var offset = _configs.Count(c => c.Type == type);
        var config = WidgetConfig.Create(type, offset);
        // Repeated widgets of the same type are staggered horizontally by -28, 0, +28 and
        // vertically by 0, 46, 92; the third clock (offset 2) moves +28 and +92.
        config.OffsetX += (offset % 3 - 1) * 28;
        config.OffsetY += offset % 3 * 46;
        _configs.Add(config);
        EnsureWindow(config);
        Save();
        return config;
    }
    public void Update(WidgetConfig incoming)
    {
        incoming.Sanitize();
        var index = _configs.FindIndex(c => c.Id == incoming.Id);
        if (index < 0) return;
        // The stored type wins, so an update cannot change a widget's type.
        incoming.Type = _configs[index].Type;
        _configs[index] = incoming;
        // EnsureWindow applies the new settings to an existing window or creates one.
        if (incoming.Enabled) EnsureWindow(incoming);
        else DisposeWindow(incoming.Id);
        Save();
    }
    public void Remove(string id)
    {
        var index = _configs.FindIndex(c => c.Id == id);
        if (index < 0) return;
        _configs.RemoveAt(index);
        DisposeWindow(id);
        Save();
    }
    public void SetEnabled(string id, bool enabled)
    {
        var config = _configs.FirstOrDefault(c => c.Id == id);
        if (config == null || config.Enabled == enabled) return;
        config.Enabled = enabled;
        if (enabled) EnsureWindow(config);
        else DisposeWindow(id);
        Save();
    }
    public void SetDragMode(string id)
    {
        foreach (var (widgetId, window) in _windows)
            window.SetDragMode(string.Equals(widgetId, id, StringComparison.OrdinalIgnoreCase));
    }
    public void MoveWidget(string id, int x, int y)
    {
        var config = _configs.FirstOrDefault(c => c.Id == id);
        if (config == null) return;
        // Any manual position switches the widget to free placement.
        config.Anchor = "free";
        config.PosX = x; config.PosY = y;
        Save(); Changed?.Invoke();
    }
    public void SaveGeometry(string id, int x, int y, int width, int height)
    {
        var config = _configs.FirstOrDefault(c => c.Id == id);
        if (config == null) return;
        config.Anchor = "free"; config.PosX = x; config.PosY = y; config.Width = width; config.Height = height;
        Save(); Changed?.Invoke();
    }
    public void SetImages(string id, IEnumerable<string> paths) =>
        Mutate(id, config => config.Images = paths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).Take(9).ToList());
    private void Mutate(string id, Action<WidgetConfig> change)
    {
        var config = _configs.FirstOrDefault(c => c.Id == id);
        if (config == null) return;
        change(config);
        if (config.Enabled) EnsureWindow(config);
        Save(); Changed?.Invoke();
    }
    public void SetRainEnabled(bool enabled)
    {
        RainEnabled = enabled;
        if (enabled) CreateRain();
        else { _rain?.Stop(); _rain?.Dispose(); _rain = null; }
        Save();
    }
    public void Shutdown()
    {
        // Shutdown closes the windows but does not save.
        foreach (var window in _windows.Values) { window.Stop(); window.Dispose(); }
        _windows.Clear();
        _rain?.Stop();
        _rain?.Dispose();
        _rain = null;
    }
    private void CreateRain()
    {
        // Makes repeated enabling harmless: only one rain widget exists.
        if (_rain != null) return;
        _rain = new RainWidget();
        _rain.Start();
    }
    private ConfigWidget EnsureWindow(WidgetConfig config)
    {
        if (_windows.TryGetValue(config.Id, out var window))
        {
            window.Apply(config);
            return window;
        }
        window = new ConfigWidget(config);
        _windows[config.Id] = window;
        window.Start();
        return window;
    }
    private void DisposeWindow(string id)
    {
        if (!_windows.Remove(id, out var window)) return;
        window.Stop();
        window.Dispose();
    }
    private void Save()
    {
        // Writes the live list itself together with the rain flag.
        WidgetStore.Save(new WidgetStoreData { Rain = RainEnabled, Items = _configs });
    }
}
