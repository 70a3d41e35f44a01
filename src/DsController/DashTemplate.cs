namespace DsController;

/// <summary>Vorlagen für neue Dashboards – aus den Elementen des Dashboard-Editors, zum Anpassen danach.</summary>
public class DashTemplate
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Maps the id of the first image medium, or null, to a fresh widget list. Each call builds new
    /// widgets, so layouts from one template never share them.
    /// </summary>
    private Func<string?, List<Widget>> _widgets = _ => [];
    private string _bg = "#0F172A";

    /// <summary>
    /// Lists that show templates without a display template use this name.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>Neues Layout; Bild-Elemente zeigen das erste Bild der Medien, falls vorhanden.</summary>
    public DashLayout Build(List<MediaInfo> media) =>
        new() { Bg = _bg, Widgets = _widgets(media.FirstOrDefault(m => m.Type == "image")?.Id) };

    /// <summary>
    /// In every template, X, Y, W and H stay within 0 to 100.
    /// </summary>
    public static List<DashTemplate> All { get; } =
    [
        new()
        {
            // MainWindow gives templates whose name starts with "Info-Board" a 60-second duration,
            // so renaming that template changes its default.
            Name = "Willkommen (Titel, Bild, Uhrzeit)",
            _widgets = img =>
            [
                new() { Kind = "image", X = 0, Y = 0, W = 50, H = 100, MediaId = img, Fit = "cover" },
                new() { Kind = "text", X = 54, Y = 12, W = 42, H = 30, Size = 9, Bold = true, Text = "Herzlich willkommen!", Color = "#FFFFFF" },
                new() { Kind = "rect", X = 54, Y = 44, W = 20, H = 1.5, Color = "#38BDF8" },
                new() { Kind = "text", X = 54, Y = 50, W = 42, H = 25, Size = 5, Text = "Hier steht Ihr Text.", Color = "#CBD5E1" },
                new() { Kind = "clock", X = 54, Y = 80, W = 20, H = 14, Size = 9, Bold = true, Format = "HH:mm", Color = "#FFFFFF" },
            ],
        },
        new()
        {
            Name = "Info-Board (Uhr, Datum, Wetter, Laufschrift)",
            _bg = "#1E3A8A",
            _widgets = img =>
            [
                new() { Kind = "clock", X = 4, Y = 6, W = 30, H = 20, Size = 14, Bold = true, Format = "HH:mm", Color = "#FFFFFF" },
                new() { Kind = "date", X = 4, Y = 27, W = 40, H = 8, Size = 4.5, Format = "dddd, DD.MM.YYYY", Color = "#BFDBFE" },
                new() { Kind = "weather", X = 64, Y = 6, W = 32, H = 18, Size = 5, Text = "Berlin", Lat = 52.52, Lon = 13.41, Color = "#FFFFFF" },
                new() { Kind = "text", X = 4, Y = 42, W = 56, H = 40, Size = 5, Text = "Aktuelle Informationen\nfür unsere Gäste", Color = "#FFFFFF" },
                new() { Kind = "image", X = 64, Y = 30, W = 32, H = 52, MediaId = img },
                new() { Kind = "ticker", X = 0, Y = 88, W = 100, H = 12, Size = 5, Speed = 5, Text = "+++ Ihre Laufschrift +++", Color = "#FFFFFF" },
            ],
        },
        new()
        {
            Name = "Angebot (Bild, Preis)",
            _bg = "#7F1D1D",
            _widgets = img =>
            [
                new() { Kind = "image", X = 4, Y = 8, W = 52, H = 84, MediaId = img },
                new() { Kind = "text", X = 60, Y = 10, W = 36, H = 20, Size = 8, Bold = true, Text = "Angebot des Tages", Color = "#FFFFFF" },
                new() { Kind = "rect", X = 60, Y = 40, W = 36, H = 26, Color = "#FACC15" },
                new() { Kind = "text", X = 60, Y = 44, W = 36, H = 20, Size = 12, Bold = true, Align = "center", Text = "9,99 €", Color = "#7F1D1D" },
            ],
        },
    ];
}
