using System.Text.Json;

namespace ZenmeRa.Widgets;

internal sealed class WidgetStoreData
{
    public bool Rain { get; set; }
    public List<WidgetConfig> Items { get; set; } = [];
}

/// <summary>The widgets and the rain switch, as JSON in data/widgets.json.</summary>
internal static class WidgetStore
{
    static string FilePath => Path.Combine(AppPaths.DataDir, "widgets.json");

    /// <summary>Empty data when there is no file yet; a broken file is logged and starts empty too.</summary>
    public static WidgetStoreData Load()
    {
        if (!File.Exists(FilePath)) return new();
        try
        {
            return JsonSerializer.Deserialize<WidgetStoreData>(File.ReadAllText(FilePath), WidgetConfig.Json) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Write("读取组件配置失败: " + ex.Message);
            return new();
        }
    }

    public static void Save(WidgetStoreData data)
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(data, WidgetConfig.Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write("保存组件配置失败: " + ex.Message); }
    }
}
