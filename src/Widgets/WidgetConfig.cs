namespace ZenmeRa.Widgets;

internal sealed class WidgetConfig
{
    public string Id { get; set; } = NewId();
    public string Type { get; set; } = "clock";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Style { get; set; } = "";
    public string Anchor { get; set; } = "";
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public int PosX { get; set; }
    public int PosY { get; set; }
    public int Width { get; set; } = 200;
    public int Height { get; set; } = 100;
    public int Radius { get; set; }
    public string TextColor { get; set; } = "";
    public string AccentColor { get; set; } = "";
    public string AccentColor2 { get; set; } = "";
    public string BgColor { get; set; } = "";
    public double BgAlpha { get; set; }
    public string FontFamily { get; set; } = "";
    public float FontSize { get; set; }
    public double TextAlpha { get; set; }
    public bool GoldText { get; set; }
    public string SignatureColor { get; set; } = "";
    public double SignatureAlpha { get; set; }
    public string ClockFormat { get; set; } = "";
    public string DateFormat { get; set; } = "";
    public bool ShowWeek { get; set; }
    public string Content { get; set; } = "";
    public List<string> Images { get; set; } = [];
    public int CarouselSeconds { get; set; }
    public double Sensitivity { get; set; }
    public int BarCount { get; set; }

    public Color Text => Color.White;
    public Color Accent => Color.White;
    public Color Accent2 => Color.White;
    public Color Bg => Color.Black;
    public Color BgFill => Color.Black;
    public Color Signature => Color.White;

    public WidgetConfig Clone() => (WidgetConfig)MemberwiseClone();
    public void Sanitize() { }
    public string FormatTime(DateTime time) => time.ToString("HH:mm");
    public string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd");
    public static WidgetConfig Create(string type, int offset) => new() { Type = type };
    public static string NewId() => Guid.NewGuid().ToString("N");
    public static WidgetConfig FromJson(string json) => new();
    public static string StyleName(string type, string style) => style;
    public static string Weekday(DayOfWeek day, bool english) => day.ToString();
    public static Point ComputePlacement(WidgetConfig config, Size size) => Point.Empty;
}
