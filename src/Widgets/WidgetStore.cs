namespace ZenmeRa.Widgets;

internal sealed class WidgetStoreData
{
    public bool Rain { get; set; }
    public List<WidgetConfig> Items { get; set; } = [];
}

internal static class WidgetStore
{
    public static WidgetStoreData Load() => new();
    public static void Save(WidgetStoreData data) { }
}
