/*
 * Plain data classes for the device list, playlists with their items and schedules, dashboard
 * layouts and widgets, device status and settings, and alert messages, with DeviceRow adding
 * display text for the device overview. Properties with initializers keep those values when a JSON
 * object omits them, so an item without enabled stays enabled and a widget without fit uses
 * contain.
 */
using System.Text.Json.Serialization;

namespace DsController;

/// <summary>Ein Gerät der Liste (devices.json).</summary>
public class DeviceEntry
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// Default for entries that give no port; Host and Port together are the only fields SameAs
    /// compares, and Host is matched as an exact, case-sensitive string.
    /// </summary>
    public int Port { get; set; } = 8080;
    public string? Key { get; set; }
    public string? Group { get; set; }

    /// <summary>Dasselbe Gerät: gleiche Adresse und gleicher Port.</summary>
    public bool SameAs(DeviceEntry? other) => other != null && other.Host == Host && other.Port == Port;
}

public class PlaylistItem
{
    public string Type { get; set; } = "";   // image, video, pdf, text, dashboard
    public string Title { get; set; } = "";
    public string? Text { get; set; }
    public string? Bg { get; set; }
    public string? Fg { get; set; }
    public int Duration { get; set; }
    public double FontSize { get; set; } = 8;
    public bool Enabled { get; set; } = true;
    public string? MediaId { get; set; }
    public string? MediaName { get; set; }
    public DashLayout? Layout { get; set; }
    public ItemSchedule? Schedule { get; set; }

    /// <summary>Nur für die Anzeige in der Liste – wird nicht an das Gerät gesendet.</summary>
    [JsonIgnore] public string? Details { get; set; }
}

public class ItemSchedule
{
    public List<int> Days { get; set; } = [];   // leer = täglich, Montag = 0
    public string? From { get; set; }
    public string? To { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
}

public class Playlist
{
    public List<PlaylistItem> Items { get; set; } = [];
}

public class MediaInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Ext { get; set; } = "";
}

public class DeviceStatus
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public long FreeBytes { get; set; }
}

public class DeviceSettings
{
    public int Rotation { get; set; }
    public QuietHours? Quiet { get; set; }
}

public class QuietHours
{
    public bool Enabled { get; set; }
    public List<int> Days { get; set; } = [];
    public string? From { get; set; }
    public string? To { get; set; }
}

public class AlertMessage
{
    public string Text { get; set; } = "";
    public string? Bg { get; set; }
    public string? Fg { get; set; }
    public int Minutes { get; set; }
    public string Mode { get; set; } = "full";   // full, ticker
}

public class DashLayout
{
    public string Bg { get; set; } = "#0F172A";
    public List<Widget> Widgets { get; set; } = [];
}

/// <summary>Ein Element im Dashboard; Position und Größe in % der Fläche.</summary>
public class Widget
{
    /// <summary>Elemente, die nur in der Premium-Version hinzugefügt werden können.</summary>
    public static readonly HashSet<string> PremiumKinds = ["weather", "ticker", "rss", "countdown", "qr", "web", "zone"];

    /// <summary>
    /// Checked against PremiumKinds, whose default string comparison is case-sensitive, so a
    /// differently cased kind is not counted as premium.
    /// </summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// X, Y, W and H are percentages of the dashboard area; for example X 50 with W 25 starts at
    /// the middle and spans a quarter of the width.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double Size { get; set; }
    public string? Text { get; set; }
    public string? Format { get; set; }
    public string? Color { get; set; }
    public bool Bold { get; set; }
    public string Align { get; set; } = "left";
    public string Fit { get; set; } = "contain";
    public string? MediaId { get; set; }
    public string? Url { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public string? Target { get; set; }
    public double Speed { get; set; }
    public int Interval { get; set; }
    public List<string>? Items { get; set; }
}

/// <summary>Zeile der Geräteübersicht.</summary>
public class DeviceRow
{
    public DeviceEntry Device { get; set; } = new();
    /// <summary>
    /// Empty until Fill runs, and Fill only ever writes the online text.
    /// </summary>
    public string State { get; set; } = "";
    public string Version { get; set; } = "";
    public string Free { get; set; } = "";

    /// <summary>
    /// Sets the row online even when s is null; a null status only clears Version and Free.
    /// Example: FreeBytes 5,368,709,120 divided by 1024 three times is 5.0, shown as 5.0 GB with
    /// the decimal separator of the current culture.
    /// </summary>
    public void Fill(DeviceStatus? s)
    {
        State = "● online";
        Version = s?.Version ?? "";
        Free = s == null ? "" : $"{s.FreeBytes / 1024.0 / 1024.0 / 1024.0:F1} GB";
    }
}
