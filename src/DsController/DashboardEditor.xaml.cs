/*
 * A dialog for editing a copy of a dashboard layout whose widget positions and sizes are
 * percentages of a 960×540 virtual surface. RenderAll rebuilds one Border per widget in list
 * order, so later widgets draw on top. Mouse drags and the corner Thumb change the selected
 * widget's percentages directly. LoadProps copies the selected widget into the property panel, and
 * Prop_Changed writes the panel back and re-renders. The _loading flag keeps these two from
 * feeding each other while fields are being filled. The caller reads the edited copy from Result
 * after OK sets DialogResult.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DsController;

public partial class DashboardEditor : Window
{
    const double CW = 960, CH = 540; // virtuelle Canvas-Größe (alle Angaben in %)
    const string TargetFmt = "dd.MM.yyyy HH:mm"; // Anzeigeformat des Zieldatums
    /// <summary>
    /// Taken from J.Clone in the constructor; every edit in this window is applied to this object,
    /// and Result hands back the same object.
    /// </summary>
    readonly DashLayout _layout;
    /// <summary>
    /// Maps each widget to the Border built for it in the latest RenderAll; it is cleared and
    /// refilled on every rebuild, so a Border taken from it is only valid until the next RenderAll.
    /// </summary>
    readonly Dictionary<Widget, Border> _els = [];
    /// <summary>
    /// _images holds only image media and feeds the image picker; _zoneMedia also holds videos and
    /// feeds the zone list, and its order decides the order of zone items.
    /// </summary>
    readonly List<MediaInfo> _images, _zoneMedia;
    readonly ApiClient _api;
    /// <summary>
    /// Decoded bitmaps keyed by media id, kept for the window's lifetime so repeated re-renders do
    /// not decode the same file again.
    /// </summary>
    readonly Dictionary<string, BitmapImage> _imgCache = [];
    Widget? _sel;
    /// <summary>
    /// _drag is true only between Element_Down and Element_Up; _loading starts true so that setting
    /// TbBg.Text in the constructor does not run Bg_Changed.
    /// </summary>
    bool _drag, _loading = true;
    Point _start;
    /// <summary>
    /// Position of the selected widget, in percent, when the drag started; each move adds the total
    /// pointer offset to these instead of adding up small steps.
    /// </summary>
    double _sx, _sy;

    // Bearbeitetes Layout (wird an den Aufrufer zurückgegeben)
    public DashLayout Result => _layout;

    public DashboardEditor(DashLayout layout, List<MediaInfo> media, ApiClient api)
    {
        InitializeComponent();
        // Edits go to this copy rather than to the layout passed in.
        _layout = J.Clone(layout);
        _images = [.. media.Where(m => m.Type == "image")];
        _zoneMedia = [.. media.Where(m => m.Type is "image" or "video")];
        _api = api;

        CbMedia.ItemsSource = _images;
        LbZone.ItemsSource = _zoneMedia;

        TbBg.Text = _layout.Bg;
        _loading = false;
        ApplyBg();
        RenderAll();
    }

    /// <summary>
    /// A null, empty or whitespace value uses the fallback, and so does a string the converter
    /// rejects, so the fallback itself must be a valid brush string.
    /// </summary>
    static Brush B(string? hex, string fallback)
    {
        var conv = new BrushConverter();
        try
        {
            return (Brush)conv.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex.Trim())!;
        }
        catch
        {
            return (Brush)conv.ConvertFromString(fallback)!;
        }
    }

    /// <summary>
    /// Lower bound wins if lo exceeds hi, because Max is applied last.
    /// </summary>
    static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));

    // Rendering im Editor (Vorschau).
    static string Fmt(string f, DateTime d) => Regex.Replace(f, "dddd|YYYY|DD|MM|HH|mm|ss", m =>
        m.Value switch
        {
            "dddd" => d.ToString("dddd", new CultureInfo("de-DE")),
            "YYYY" => d.Year.ToString(),
            "DD" => d.Day.ToString("00"),
            "MM" => d.Month.ToString("00"),
            "HH" => d.Hour.ToString("00"),
            "mm" => d.Minute.ToString("00"),
            _ => d.Second.ToString("00"),
        });

    /// <summary>
    /// Accepts only the exact form yyyy-MM-ddTHH:mm; null or any other text gives null, which
    /// callers treat as "no target".
    /// </summary>
    static DateTime? ParseTarget(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Returns a warning when no target is set, the end text from Format once the target has
    /// passed, and otherwise the optional label line plus the remaining time. For 1 day, 2 h, 3 min
    /// and 4 s left with Text "Noch" the result is "Noch\n1 Tag  02:03:04"; with under a day left
    /// the day part is dropped.
    /// </summary>
    static string CountdownText(Widget w)
    {
        var t = ParseTarget(w.Target);
        if (t is null) return "Zielzeit fehlt";
        var diff = t.Value - DateTime.Now;
        if (diff <= TimeSpan.Zero) return w.Format ?? "";
        var days = (int)diff.TotalDays;
        var clock = $"{diff.Hours:00}:{diff.Minutes:00}:{diff.Seconds:00}";
        var head = string.IsNullOrEmpty(w.Text) ? "" : w.Text + "\n";
        return head + (days > 0 ? $"{days} {(days == 1 ? "Tag" : "Tage")}  " : "") + clock;
    }

    // ---- Canvas-Aufbau -------------------------------------------------------

    void ApplyBg() => Cv.Background = B(_layout.Bg, "#0F172A");

    /// <summary>
    /// Stores the raw text even when it is not a valid colour; ApplyBg then shows the fallback
    /// until the text parses.
    /// </summary>
    void Bg_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _layout.Bg = TbBg.Text;
        ApplyBg();
    }

    /// <summary>
    /// Rebuilds every element from scratch, which also drops any Border that held mouse capture;
    /// selection survives because it is kept as the widget in _sel, not as a Border.
    /// </summary>
    void RenderAll()
    {
        Cv.Children.Clear();
        _els.Clear();
        foreach (var w in _layout.Widgets)
        {
            var b = BuildElement(w);
            _els[w] = b;
            Cv.Children.Add(b);
        }
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Converts percent to virtual pixels, e.g. X 50 gives left 480 and H 2 gives 10.8; width and
    /// height never go below 10 pixels, so tiny widgets stay clickable.
    /// </summary>
    void Place(Widget w, Border b)
    {
        Canvas.SetLeft(b, w.X / 100.0 * CW);
        Canvas.SetTop(b, w.Y / 100.0 * CH);
        b.Width = Math.Max(10, w.W / 100.0 * CW);
        b.Height = Math.Max(10, w.H / 100.0 * CH);
    }

    /// <summary>
    /// Fit "cover" fills and crops, "fill" stretches, anything else keeps the aspect ratio inside
    /// the box. Decoding is capped at 960 pixels wide, the virtual canvas width. If the URI or the
    /// decode throws, an Image with no source is returned and nothing is cached, so a later render
    /// tries again.
    /// </summary>
    Image ImageFor(MediaInfo m, string fit)
    {
        var img = new Image { Stretch = fit == "cover" ? Stretch.UniformToFill : fit == "fill" ? Stretch.Fill : Stretch.Uniform };
        try
        {
            if (!_imgCache.TryGetValue(m.Id, out var src))
            {
                src = new BitmapImage();
                src.BeginInit();
                src.UriSource = new Uri(_api.MediaUrl(m));
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.DecodePixelWidth = 960;
                src.EndInit();
                _imgCache[m.Id] = src;
            }
            img.Source = src;
        }
        catch { /* nicht dekodierbar → leer */ }
        return img;
    }

    static TextBlock Hint(string text, Brush? bg = null) => new()
    {
        Text = text,
        Foreground = Brushes.Gray,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Background = bg,
        FontSize = 16,
        Padding = new Thickness(6),
    };

    /// <summary>
    /// An image widget whose MediaId is no longer among the images shows the picker hint instead;
    /// kinds not matched here, including text-like kinds and unknown ones, go to Tb.
    /// </summary>
    UIElement BuildContent(Widget w) => w.Kind switch
    {
        "rect" => new Grid(),
        "image" => (_images.FirstOrDefault(x => x.Id == w.MediaId) is { } im) ? ImageFor(im, w.Fit) : Hint("🖼 Bild wählen"),
        "zone" => BuildZonePreview(w),
        "web" => Hint("🌐 Webseite\n" + w.Url, new SolidColorBrush(Color.FromRgb(229, 231, 235))),
        "qr" => Hint("▦ QR-Code\n" + w.Text, Brushes.White),
        _ => Tb(w),
    };

    /// <summary>
    /// Only the first image, in _zoneMedia order, whose id is in Items is previewed; videos are
    /// never shown here. The count is the raw size of Items, including ids no longer present in the
    /// media list.
    /// </summary>
    UIElement BuildZonePreview(Widget w)
    {
        var ids = w.Items ?? [];
        var first = _zoneMedia.FirstOrDefault(x => ids.Contains(x.Id) && x.Type == "image");
        var grid = new Grid { Background = Brushes.Black };
        if (first != null) grid.Children.Add(ImageFor(first, w.Fit));
        grid.Children.Add(new TextBlock
        {
            Text = $"▶ Medienzone ({ids.Count} Medien)",
            Foreground = Brushes.White,
            FontSize = 16,
            Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        });
        return grid;
    }

    UIElement Tb(Widget w)
    {
        var content = w.Kind switch
        {
            "text" => w.Text ?? "",
            "date" or "clock" => Fmt(string.IsNullOrEmpty(w.Format)
                ? (w.Kind == "clock" ? "HH:mm" : "dddd, DD.MM.YYYY") : w.Format!, DateTime.Now),
            "ticker" => "⟵ " + w.Text,
            "rss" => "📰 RSS-Nachrichten: " + w.Url,
            "weather" => (string.IsNullOrEmpty(w.Text) ? "" : w.Text + "\n") + "☀ 21 °C  Klar (Beispiel)",
            "countdown" => CountdownText(w),
            _ => w.Kind,
        };
        var marquee = w.Kind is "ticker" or "rss";
        return new TextBlock
        {
            Text = content,
            FontSize = Math.Max(4, CH * w.Size / 100.0),
            Foreground = B(w.Color, "#FFFFFF"),
            FontWeight = w.Bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = marquee ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextTrimming = marquee ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            TextAlignment = w.Align == "center" ? TextAlignment.Center : w.Align == "right" ? TextAlignment.Right : TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    Border BuildElement(Widget w)
    {
        // Resize grip in the lower-right corner; UpdateSelectionVisuals shows it only on the
        // selected widget.
        var handle = new Thumb
        {
            Width = 12,
            Height = 12,
            Background = Brushes.DeepSkyBlue,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = Cursors.SizeNWSE,
            Visibility = Visibility.Collapsed,
        };

        var grid = new Grid();
        grid.Children.Add(BuildContent(w));
        // The grip must be the second child, because UpdateSelectionVisuals looks it up at index
        // 1.
        grid.Children.Add(handle);

        var b = new Border
        {
            Child = grid,
            Tag = w,
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Background = w.Kind == "rect" ? B(w.Color, "#38BDF8") : Brushes.Transparent,
        };

        // Drag changes are in screen pixels of the virtual canvas and are turned back into
        // percent, e.g. 96 pixels wider adds 10 to W, clamped to 2–100. The Border is only
        // repositioned and not rebuilt, so the drag continues.
        handle.DragDelta += (_, e) =>
        {
            w.W = Clamp(w.W + e.HorizontalChange / CW * 100, 2, 100);
            w.H = Clamp(w.H + e.VerticalChange / CH * 100, 2, 100);
            Place(w, b);
            LoadProps();
        };
        b.MouseLeftButtonDown += Element_Down;
        b.MouseMove += Element_Move;
        b.MouseLeftButtonUp += Element_Up;

        Place(w, b);
        return b;
    }

    void UpdateSelectionVisuals()
    {
        foreach (var (w, b) in _els)
        {
            var on = w == _sel;
            b.BorderBrush = on ? Brushes.DeepSkyBlue : new SolidColorBrush(Color.FromArgb(0x55, 255, 255, 255));
            // Pattern match rather than a cast, so a grid without a Thumb at index 1 is skipped
            // instead of throwing.
            if (((Grid)b.Child).Children[1] is Thumb t)
                t.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    void Select(Widget? w)
    {
        _sel = w;
        UpdateSelectionVisuals();
        LoadProps();
    }

    void Canvas_Down(object sender, MouseButtonEventArgs e) => Select(null);

    /// <summary>
    /// Handling the event keeps it from bubbling on to handlers that clear the selection. Mouse
    /// capture keeps move and up events coming to this Border even when the pointer leaves it.
    /// </summary>
    void Element_Down(object sender, MouseButtonEventArgs e)
    {
        var b = (Border)sender;
        var w = (Widget)b.Tag;
        Select(w);
        _drag = true;
        _start = e.GetPosition(Cv);
        _sx = w.X;
        _sy = w.Y;
        b.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// The lower bound lets a widget hang off the left or top edge while 2 percent of it stays on
    /// the canvas, e.g. with W 30 X can range from −28 to 98. Only Place is called, not RenderAll,
    /// so the captured Border is kept.
    /// </summary>
    void Element_Move(object sender, MouseEventArgs e)
    {
        if (!_drag || _sel == null) return;
        var p = e.GetPosition(Cv);
        _sel.X = Clamp(_sx + (p.X - _start.X) / CW * 100, -_sel.W + 2, 98);
        _sel.Y = Clamp(_sy + (p.Y - _start.Y) / CH * 100, -_sel.H + 2, 98);
        Place(_sel, _els[_sel]);
        LoadProps();
    }

    void Element_Up(object sender, MouseButtonEventArgs e)
    {
        _drag = false;
        ((Border)sender).ReleaseMouseCapture();
    }

    // ---- Eigenschaften -------------------------------------------------------

    static string N(double d) => Math.Round(d, 1).ToString(CultureInfo.CurrentCulture);

    static Visibility V(bool b) => b ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Fills every field whatever the kind and then shows only the panels for that kind, so hidden
    /// fields still hold the selected widget's values. _loading stays true throughout so change
    /// handlers ignore these writes. With no selection the panel is only disabled and keeps the
    /// previous values.
    /// </summary>
    void LoadProps()
    {
        _loading = true;
        PnlProps.IsEnabled = _sel != null;
        if (_sel != null)
        {
            var w = _sel;
            TbX.Text = N(w.X); TbY.Text = N(w.Y); TbW.Text = N(w.W); TbH.Text = N(w.H);
            TbText.Text = w.Text ?? "";
            TbFormat.Text = w.Format ?? "";
            TbSize.Text = N(w.Size);
            TbColor.Text = w.Color ?? "";
            CkBold.IsChecked = w.Bold;
            CbAlign.SelectedIndex = w.Align == "center" ? 1 : w.Align == "right" ? 2 : 0;
            CbFit.SelectedIndex = w.Fit == "cover" ? 1 : w.Fit == "fill" ? 2 : 0;
            CbMedia.SelectedItem = _images.FirstOrDefault(m => m.Id == w.MediaId);
            TbUrl.Text = w.Url ?? "";
            TbGeo.Text = w.Kind == "weather" ? (w.Text ?? "") : "";
            TxtGeo.Text = w.Lat is not null && w.Lon is not null
                ? $"Koordinaten: {w.Lat.Value.ToString("F2", CultureInfo.InvariantCulture)}, {w.Lon.Value.ToString("F2", CultureInfo.InvariantCulture)}"
                : "Noch kein Ort gewählt.";
            TbTarget.Text = ParseTarget(w.Target)?.ToString(TargetFmt) ?? "";
            TbEnd.Text = w.Kind == "countdown" ? (w.Format ?? "") : "";
            // Speeds outside 1–10 show as 5 on the slider.
            SlSpeed.Value = w.Speed >= 1 && w.Speed <= 10 ? w.Speed : 5;
            TbInterval.Text = w.Interval.ToString();
            LbZone.SelectedItems.Clear();
            foreach (var m in _zoneMedia.Where(m => w.Items?.Contains(m.Id) == true))
                LbZone.SelectedItems.Add(m);

            LblText.Text = w.Kind switch
            {
                "ticker" => "Laufschrift-Text",
                "weather" => "Beschriftung (z. B. Ortsname)",
                "countdown" => "Beschriftung über dem Countdown",
                "qr" => "QR-Inhalt (Link oder Text)",
                _ => "Text",
            };
            LblUrl.Text = w.Kind == "rss" ? "Feed-Adresse (RSS/Atom)" : "Webseiten-Adresse (https://…)";
            TxtUrlHint.Text = w.Kind == "web"
                ? "Hinweis: Viele Seiten (z. B. Google, Facebook) verbieten die Einbettung und bleiben dann leer."
                : "Zeigt die neuesten Schlagzeilen als Laufschrift (Aktualisierung alle 15 Minuten).";
            LblColor.Text = w.Kind == "qr" ? "Farbe der QR-Punkte (#RRGGBB)" : "Farbe (#RRGGBB)";
            PnlText.Visibility = V(w.Kind is "text" or "ticker" or "weather" or "countdown" or "qr");
            PnlFormat.Visibility = V(w.Kind is "clock" or "date");
            PnlFont.Visibility = V(w.Kind is "text" or "date" or "clock" or "ticker" or "rss" or "weather" or "countdown");
            PnlColor.Visibility = V(!(w.Kind is "image" or "zone" or "web"));
            PnlImage.Visibility = V(w.Kind == "image");
            PnlFit.Visibility = V(w.Kind is "image" or "zone");
            PnlUrl.Visibility = V(w.Kind is "rss" or "web");
            PnlWeather.Visibility = V(w.Kind == "weather");
            PnlCountdown.Visibility = V(w.Kind == "countdown");
            PnlSpeed.Visibility = V(w.Kind is "ticker" or "rss");
            PnlZone.Visibility = V(w.Kind == "zone");
        }
        _loading = false;
    }

    static bool Num(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v);

    /// <summary>
    /// Writes back every field on any change. Numbers that do not parse are ignored and keep the
    /// old value; W and H must be positive, and Size must lie in (0, 100]. Text is always copied,
    /// even for kinds whose text panel is hidden.
    /// </summary>
    void Prop_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || _sel == null) return;
        var w = _sel;
        if (Num(TbX.Text, out var x)) w.X = x;
        if (Num(TbY.Text, out var y)) w.Y = y;
        if (Num(TbW.Text, out var ww) && ww > 0) w.W = ww;
        if (Num(TbH.Text, out var hh) && hh > 0) w.H = hh;
        if (Num(TbSize.Text, out var s) && s > 0 && s <= 100) w.Size = s;
        w.Text = TbText.Text;
        if (w.Kind is "clock" or "date") w.Format = string.IsNullOrWhiteSpace(TbFormat.Text) ? null : TbFormat.Text;
        if (w.Kind == "countdown")
        {
            w.Format = TbEnd.Text;
            // The target is entered in TargetFmt and stored in ISO form; text that does not parse
            // leaves the previous target in place.
            if (DateTime.TryParseExact(TbTarget.Text.Trim(), TargetFmt, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt))
                w.Target = dt.ToString("yyyy-MM-ddTHH:mm");
        }
        w.Color = TbColor.Text.Trim();
        w.Bold = CkBold.IsChecked == true;
        // Align and Fit store the chosen item's text as it appears in the list, falling back when
        // nothing is selected.
        w.Align = (CbAlign.SelectedItem as ComboBoxItem)?.Content as string ?? "left";
        w.Fit = (CbFit.SelectedItem as ComboBoxItem)?.Content as string ?? "contain";
        if (w.Kind == "image") w.MediaId = (CbMedia.SelectedItem as MediaInfo)?.Id;
        if (w.Kind is "rss" or "web") w.Url = TbUrl.Text.Trim();
        if (w.Kind is "ticker" or "rss") w.Speed = SlSpeed.Value;
        if (w.Kind == "zone")
        {
            var ids = LbZone.SelectedItems.Cast<MediaInfo>().ToHashSet();
            // Keeps the order of _zoneMedia rather than the order of clicks. An interval outside
            // 2–3600 or not a whole number is ignored.
            w.Items = [.. _zoneMedia.Where(ids.Contains).Select(m => m.Id)];
            if (int.TryParse(TbInterval.Text, out var iv) && iv >= 2 && iv <= 3600) w.Interval = iv;
        }
        RenderAll();
    }

    /// <summary>
    /// The widget is captured before the await, so the result goes to the widget that was selected
    /// at the click even if the selection changes meanwhile. Only the first result is used;
    /// coordinates are rounded to four decimals and the label becomes the returned place name.
    /// Network, timeout and JSON errors are shown in the status text instead of being thrown.
    /// </summary>
    async void Geo_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null || _sel.Kind != "weather") return;
        var w = _sel;
        var q = TbGeo.Text.Trim();
        if (q.Length < 2) return;
        TxtGeo.Text = "Suche …";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var url = "https://geocoding-api.open-meteo.com/v1/search?count=1&language=de&format=json&name="
                    + Uri.EscapeDataString(q);
            using var doc = JsonDocument.Parse(await http.GetStringAsync(url));
            if (!doc.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0)
            {
                TxtGeo.Text = "Ort nicht gefunden.";
                return;
            }
            var first = results[0];
            w.Lat = Math.Round(first.GetProperty("latitude").GetDouble(), 4);
            w.Lon = Math.Round(first.GetProperty("longitude").GetDouble(), 4);
            w.Text = first.GetProperty("name").GetString();
            RenderAll();
            LoadProps();
        }
        catch (Exception ex)
        {
            TxtGeo.Text = "Suche fehlgeschlagen: " + ex.Message;
        }
    }

    /// <summary>
    /// Kinds listed in Widget.PremiumKinds are added only when Features.Require returns true.
    /// </summary>
    void Add_Click(object sender, RoutedEventArgs e)
    {
        var kind = (string)((Button)sender).Tag;
        if (Widget.PremiumKinds.Contains(kind) && !Features.Require("Dashboard-Element „" + ((Button)sender).Content + "“", this))
            return;
        // Staggers new widgets by 3 percent per existing widget, wrapping every ten, e.g. 4
        // widgets give an offset of 12 and position 20/20.
        var i = (_layout.Widgets.Count * 3) % 30;
        var w = new Widget { Kind = kind, X = 8 + i, Y = 8 + i };
        switch (kind)
        {
            case "text":
                w.W = 50; w.H = 15; w.Size = 7; w.Text = "Neuer Text"; break;
            case "clock":
                w.W = 30; w.H = 20; w.Size = 14; w.Bold = true; w.Format = "HH:mm"; break;
            case "date":
                w.W = 50; w.H = 10; w.Size = 5; w.Format = "dddd, DD.MM.YYYY"; break;
            case "image":
                w.W = 30; w.H = 30;
                // With no images the widget is still added, without a MediaId, and shows the
                // picker hint.
                if (_images.Count == 0)
                {
                    MessageBox.Show("Auf dem Gerät sind noch keine Bilder gespeichert (Tab „Medien“).", "Hinweis");
                    break;
                }
                w.MediaId = _images[0].Id; break;
            case "rect":
                w.W = 40; w.H = 4; w.Color = "#38BDF8"; break;
            case "weather":
                w.W = 30; w.H = 16; w.Size = 5; w.Text = "Berlin"; w.Lat = 52.52; w.Lon = 13.41; break;
            case "ticker":
                // Ticker and RSS are placed as a full-width strip along the bottom 12 percent.
                w.X = 0; w.Y = 88; w.W = 100; w.H = 12; w.Size = 5; w.Text = "+++ Ihre Laufschrift +++"; w.Speed = 5; break;
            case "rss":
                w.X = 0; w.Y = 88; w.W = 100; w.H = 12; w.Size = 4.5;
                w.Text = "";
                w.Url = "https://www.tagesschau.de/index~rss2.xml"; w.Speed = 5; break;
            case "countdown":
                w.W = 40; w.H = 20; w.Size = 6; w.Bold = true; w.Text = "Noch";
                // Default target: seven days from today at 18:00 local time.
                w.Target = DateTime.Today.AddDays(7).AddHours(18).ToString("yyyy-MM-ddTHH:mm");
                w.Format = "Los geht's!"; break;
            case "qr":
                w.W = 20; w.H = 35.5; w.Text = "https://example.com"; w.Color = "#000000"; break;
            case "web":
                w.W = 50; w.H = 50; w.Url = "https://example.com"; w.Text = ""; break;
            case "zone":
                w.X = 0; w.Y = 0; w.W = 60; w.H = 100; w.Fit = "cover"; w.Interval = 8; w.Text = "";
                // Preselects up to three media; with none the widget is still added with an empty
                // list after the message.
                w.Items = [.. _zoneMedia.Take(3).Select(m => m.Id)];
                if (_zoneMedia.Count == 0)
                    MessageBox.Show("Auf dem Gerät sind noch keine Bilder oder Videos gespeichert (Tab „Medien“).", "Hinweis");
                break;
        }
        _layout.Widgets.Add(w);
        RenderAll();
        Select(w);
    }

    /// <summary>
    /// _sel is cleared before rebuilding so no element is drawn as selected, and LoadProps then
    /// disables the panel.
    /// </summary>
    void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null) return;
        _layout.Widgets.Remove(_sel);
        _sel = null;
        RenderAll();
        LoadProps();
    }

    /// <summary>
    /// List order is drawing order, so moving the widget to the end puts it on top; Back_Click
    /// moves it to the front of the list, under all others.
    /// </summary>
    void Front_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null) return;
        _layout.Widgets.Remove(_sel);
        _layout.Widgets.Add(_sel);
        RenderAll();
    }

    void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null) return;
        _layout.Widgets.Remove(_sel);
        _layout.Widgets.Insert(0, _sel);
        RenderAll();
    }

    /// <summary>
    /// Closes the dialog with a positive result; the caller is expected to read Result afterwards.
    /// </summary>
    void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
