using System.IO;

namespace DsController;

/// <summary>Gruppenversand: Playlist an mehrere Geräte, fehlende Medien werden vom verbundenen Gerät kopiert.</summary>
public static class Sync
{
    /// <summary>
    /// Each target is handled on its own: any exception is caught and reported as that device's "✖"
    /// line, so one failing device does not stop the rest. The result has one line per target, in
    /// target order.
    /// </summary>
    public static async Task<List<string>> SendToDevices(List<PlaylistItem> items, ApiClient source, List<MediaInfo> media,
                                                         List<DeviceEntry> targets, Action<string> status)
    {
        // Alle Medien, die die Playlist verwendet (Einträge, Bild-Elemente und Medienzonen der Dashboards).
        var used = items.Select(i => i.MediaId)
            .Concat(items.SelectMany(i => i.Layout?.Widgets ?? []).SelectMany(w => (w.Items ?? []).Append(w.MediaId)))
            .ToHashSet();
        // Only ids found in the source media list are copied or remapped. A used id missing from
        // that list reaches the target unchanged.
        var needed = media.Where(m => used.Contains(m.Id)).ToList();
        var results = new List<string>();
        foreach (var d in targets)
        {
            try
            {
                status($"Sende an „{d.Name}“ …");
                var api = new ApiClient(d);
                var have = await api.GetMedia();
                var map = new Dictionary<string, string>();
                foreach (var m in needed)
                {
                    // Media are matched by name, not by id, because ids differ between devices.
                    // The first file with the same name is reused, even if its content differs.
                    var there = have.FirstOrDefault(x => x.Name == m.Name);
                    if (there == null)
                    {
                        status($"Kopiere „{m.Name}“ auf „{d.Name}“ …");
                        // Each file gets a fresh temp folder, which is removed even when the
                        // download or upload throws. That exception then marks the whole device as
                        // failed.
                        var dir = Directory.CreateTempSubdirectory("dscontroller").FullName;
                        try
                        {
                            var file = Path.Combine(dir, Path.GetFileName(m.Name));
                            await source.Download(m, file);
                            there = await api.Upload(file);
                        }
                        finally { Directory.Delete(dir, true); }
                    }
                    map[m.Id] = there.Id;
                }
                // Ids without a mapping pass through unchanged. This includes null.
                string? Map(string? id) => id != null && map.TryGetValue(id, out var to) ? to : id;
                // The clone keeps the caller's items on source ids, so every device is remapped
                // from the same input.
                var copy = J.Clone(items);
                foreach (var it in copy)
                {
                    it.MediaId = Map(it.MediaId);
                    foreach (var w in it.Layout?.Widgets ?? [])
                    {
                        w.MediaId = Map(w.MediaId);
                        w.Items = w.Items?.Select(id => Map(id)!).ToList();
                    }
                }
                await api.PutPlaylist(new Playlist { Items = copy });
                results.Add("✔ " + d.Name);
            }
            catch (Exception ex)
            {
                results.Add("✖ " + d.Name + ": " + ex.Message);
            }
        }
        return results;
    }
}
