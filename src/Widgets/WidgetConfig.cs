using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenmeRa.Widgets;

/// <summary>
/// One widget as stored in data/widgets.json and sent to the page. Colours are "#RRGGBB" strings;
/// the painters read them through the Color properties.
/// </summary>
internal sealed class WidgetConfig
{
    /// <summary>
    /// camelCase as BuildWidgets writes it; numbers may come back from the page as strings.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public string Id { get; set; } = NewId();
    public string Type { get; set; } = "clock";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Style { get; set; } = "";
    /// <summary>topLeft, top, topRight, left, center, right, bottomLeft, bottom, bottomRight, or free.</summary>
    public string Anchor { get; set; } = "";
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public int PosX { get; set; }
    public int PosY { get; set; }
    public int Width { get; set; } = 200;
    public int Height { get; set; } = 100;
    public int Radius { get; set; }
    public string TextColor { get; set; } = "";
    // The page knows the accents as accent and accent2 (BuildWidgets), and sends them back so.
    [JsonPropertyName("accent")]
    public string AccentColor { get; set; } = "";
    [JsonPropertyName("accent2")]
    public string AccentColor2 { get; set; } = "";
    public string BgColor { get; set; } = "";
    public double BgAlpha { get; set; }
    public string FontFamily { get; set; } = "";
    public float FontSize { get; set; }
    public double TextAlpha { get; set; }
    public bool GoldText { get; set; }
    public string SignatureColor { get; set; } = "";
    public double SignatureAlpha { get; set; }
    /// <summary>24h, 24hs (with seconds), 12h, 12hs.</summary>
    public string ClockFormat { get; set; } = "";
    /// <summary>cn (2026年1月5日), md (1月5日), iso (2026-01-05), en, enWeek, none (clock without date).</summary>
    public string DateFormat { get; set; } = "";
    public bool ShowWeek { get; set; }
    public string Content { get; set; } = "";
    public List<string> Images { get; set; } = [];
    public int CarouselSeconds { get; set; }
    public double Sensitivity { get; set; }
    public int BarCount { get; set; }

    [JsonIgnore] public Color Text => ParseColor(TextColor, Color.White);
    [JsonIgnore] public Color Accent => ParseColor(AccentColor, Color.FromArgb(96, 165, 250));
    [JsonIgnore] public Color Accent2 => ParseColor(AccentColor2, Color.FromArgb(167, 139, 250));
    [JsonIgnore] public Color Bg => ParseColor(BgColor, Color.FromArgb(15, 23, 42));
    [JsonIgnore] public Color BgFill => Color.FromArgb((int)Math.Round(Math.Clamp(BgAlpha, 0, 1) * 255), Bg);
    [JsonIgnore] public Color Signature => ParseColor(SignatureColor, Color.FromArgb(245, 208, 138));

    public WidgetConfig Clone()
    {
        var copy = (WidgetConfig)MemberwiseClone();
        copy.Images = [.. Images];
        return copy;
    }

    /// <summary>
    /// Clamps what the painters read and fills what is missing from the type's defaults. An unknown
    /// style is kept: each painter falls back to its default look.
    /// </summary>
    public void Sanitize()
    {
        if (string.IsNullOrWhiteSpace(Id)) Id = NewId();
        if (string.IsNullOrWhiteSpace(Type)) Type = "clock";
        var d = Create(Type, 0);
        Name = Fill(Name, d.Name);
        Style = Fill(Style, d.Style);
        Anchor = Fill(Anchor, d.Anchor);
        FontFamily = Fill(FontFamily, d.FontFamily);
        ClockFormat = Fill(ClockFormat, d.ClockFormat);
        DateFormat = Fill(DateFormat, d.DateFormat);
        Content ??= "";
        Images = Images?.Where(p => !string.IsNullOrWhiteSpace(p)).Take(9).ToList() ?? [];
        TextColor = IsHex(TextColor) ? TextColor : d.TextColor;
        AccentColor = IsHex(AccentColor) ? AccentColor : d.AccentColor;
        AccentColor2 = IsHex(AccentColor2) ? AccentColor2 : d.AccentColor2;
        BgColor = IsHex(BgColor) ? BgColor : d.BgColor;
        SignatureColor = IsHex(SignatureColor) ? SignatureColor : d.SignatureColor;
        BgAlpha = Math.Clamp(BgAlpha, 0, 1);
        TextAlpha = Math.Clamp(TextAlpha, 0, 1);
        SignatureAlpha = Math.Clamp(SignatureAlpha, 0, 1);
        // Zero means the value never came, so it takes the default rather than the minimum.
        // The minimum size is the one edit layout allows (ConfigWidget.MinWidth/MinHeight).
        Width = Width <= 0 ? d.Width : Math.Clamp(Width, ConfigWidget.MinWidth, 4000);
        Height = Height <= 0 ? d.Height : Math.Clamp(Height, ConfigWidget.MinHeight, 3000);
        Radius = Math.Clamp(Radius, 0, 64);
        FontSize = FontSize <= 0 ? d.FontSize : Math.Clamp(FontSize, 9f, 240f);
        BarCount = BarCount <= 0 ? d.BarCount : Math.Clamp(BarCount, 8, 96);
        CarouselSeconds = CarouselSeconds <= 0 ? d.CarouselSeconds : Math.Clamp(CarouselSeconds, 2, 3600);
        Sensitivity = Sensitivity <= 0 ? d.Sensitivity : Math.Clamp(Sensitivity, 0.3, 3.0);
    }

    public string FormatTime(DateTime time) => ClockFormat switch
    {
        "24hs" => time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        "12h" => (time.Hour < 12 ? "上午 " : "下午 ") + time.ToString("h:mm", CultureInfo.InvariantCulture),
        "12hs" => (time.Hour < 12 ? "上午 " : "下午 ") + time.ToString("h:mm:ss", CultureInfo.InvariantCulture),
        _ => time.ToString("HH:mm", CultureInfo.InvariantCulture),
    };

    public string FormatDate(DateTime date) => DateFormat switch
    {
        "none" => "",
        "md" => $"{date.Month}月{date.Day}日",
        "iso" => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "en" => date.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture),
        "enWeek" => date.ToString("dddd, MMMM d", CultureInfo.InvariantCulture),
        _ => $"{date.Year}年{date.Month}月{date.Day}日",
    };

    /// <summary>
    /// A new widget of the type with a fitting size, look and place; offset counts the widgets of
    /// that type already there and numbers the name.
    /// </summary>
    public static WidgetConfig Create(string type, int offset)
    {
        var (name, width, height, style, anchor, fontSize, accent, accent2) = type switch
        {
            "wave" => ("音乐律动", 360, 110, "bars", "bottom", 24f, "#22D3EE", "#A855F7"),
            "text" => ("文字", 320, 90, "plain", "center", 36f, "#F472B6", "#60A5FA"),
            "disk" => ("磁盘", 300, 120, "bars", "bottomRight", 32f, "#34D399", "#60A5FA"),
            "date" => ("日期", 320, 150, "signature", "topLeft", 40f, "#F5D08A", "#FCA5A5"),
            "cpu" => ("处理器", 260, 140, "line", "top", 32f, "#F472B6", "#FB923C"),
            "gpu" => ("显卡", 260, 150, "bars", "right", 32f, "#A3E635", "#22D3EE"),
            "memory" => ("内存", 260, 140, "ring", "bottomLeft", 32f, "#FBBF24", "#F472B6"),
            "image" => ("图片", 260, 200, "single", "left", 28f, "#60A5FA", "#A78BFA"),
            _ => ("时钟", 280, 130, "glass", "topRight", 56f, "#60A5FA", "#A78BFA"),
        };
        return new WidgetConfig
        {
            Type = type, Name = offset > 0 ? $"{name} {offset + 1}" : name, Style = style,
            Anchor = anchor, OffsetX = 40, OffsetY = 40, Width = width, Height = height, Radius = 16,
            TextColor = "#FFFFFF", AccentColor = accent, AccentColor2 = accent2, BgColor = "#0F172A",
            BgAlpha = 0.35, FontFamily = "Microsoft YaHei UI", FontSize = fontSize, TextAlpha = 1,
            SignatureColor = "#F5D08A", SignatureAlpha = 0.9, ClockFormat = "24h",
            DateFormat = type == "date" ? "cn" : "md", ShowWeek = true,
            Content = type == "text" ? "写点什么" : "", CarouselSeconds = 5, Sensitivity = 1, BarCount = 32,
        };
    }

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static WidgetConfig FromJson(string json) => JsonSerializer.Deserialize<WidgetConfig>(json, Json) ?? new();

    static readonly Dictionary<string, string> StyleNames =
        ("clock/glass=玻璃数字,clock/flip=拨盘翻牌,clock/analog=模拟表盘,clock/neon=霓虹,clock/minimal=极简," +
         "clock/arc=弧形环,clock/capsule=胶囊,clock/led=LED 七段,clock/poster=海报,clock/outline=字体描边," +
         "clock/signature=签名数字,wave/bars=柱状,wave/line=曲线,wave/glass=玻璃柱,wave/radial=环形," +
         "wave/dots=点阵,wave/aurora=极光,wave/scan=扫描,wave/ink=水墨,wave/segments=分段,wave/mirror=镜像," +
         "text/plain=纯文字,text/spaced=宽字距,text/glow=辉光,text/outline=描边,disk/bars=条形,disk/donut=环形," +
         "cpu/line=曲线,cpu/ring=圆环,cpu/cores=多核,gpu/bars=条形,gpu/ring=圆环,gpu/info=信息," +
         "memory/ring=圆环,memory/stack=堆叠,image/single=单图,image/grid=宫格,image/carousel=轮播," +
         "date/signature=签名,date/minimal=极简")
        .Split(',').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);

    /// <summary>An unknown style is named after the look its painter falls back to.</summary>
    public static string StyleName(string type, string style) =>
        StyleNames.TryGetValue(type + "/" + style, out var name) ? name
        : StyleNames.TryGetValue(type + "/" + Create(type, 0).Style, out name) ? name : style;

    public static string Weekday(DayOfWeek day, bool english) =>
        english ? CultureInfo.InvariantCulture.DateTimeFormat.GetDayName(day) : "周" + "日一二三四五六"[(int)day];

    /// <summary>
    /// The top-left corner on the primary screen's working area: the anchor names the side or corner,
    /// and the offsets lead inward from it (from the centre for the middle); "free" is PosX/PosY.
    /// </summary>
    public static Point ComputePlacement(WidgetConfig config, Size size)
    {
        if (config.Anchor == "free") return new Point(config.PosX, config.PosY);
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        var anchor = config.Anchor.ToLowerInvariant();
        var x = anchor.EndsWith("left") ? area.Left + config.OffsetX
            : anchor.EndsWith("right") ? area.Right - size.Width - config.OffsetX
            : area.Left + (area.Width - size.Width) / 2 + config.OffsetX;
        var y = anchor.StartsWith("top") ? area.Top + config.OffsetY
            : anchor.StartsWith("bottom") ? area.Bottom - size.Height - config.OffsetY
            : area.Top + (area.Height - size.Height) / 2 + config.OffsetY;
        return new Point(x, y);
    }

    static string Fill(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value!;

    static bool IsHex(string? value) =>
        value is { Length: 7 } && value[0] == '#' && int.TryParse(value.Substring(1), NumberStyles.HexNumber, null, out _);

    static Color ParseColor(string value, Color fallback) =>
        IsHex(value) ? Color.FromArgb(255, Color.FromArgb(int.Parse(value.Substring(1), NumberStyles.HexNumber))) : fallback;
}
