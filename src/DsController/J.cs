using System.Text.Json;

namespace DsController;

/// <summary>JSON-Einstellungen für die Geräte-API, devices.json und die Playlist-Bibliothek (camelCase).</summary>
public static class J
{
    public static readonly JsonSerializerOptions Opt = new(JsonSerializerDefaults.Web);

    /// <summary>Tiefe Kopie über JSON.</summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Opt), Opt)!;
}
