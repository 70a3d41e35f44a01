/*
 * Builds the ordered target choices shown in pickers: the current device first when one is given,
 * then one entry per non-blank group sorted by key, then all devices, then single devices not
 * matching current. ToString returns Label, so a list can display these entries directly.
 */
namespace DsController;

/// <summary>Target choice for shortcuts etc.: "Current device", a device group, "All devices" or one individual device.</summary>
public class TargetOption
{
    public string Label { get; init; }
    public List<DeviceEntry> Devices { get; init; } = new();
    public override string ToString() => Label;

    public static List<TargetOption> Build(IList<DeviceEntry> devices, DeviceEntry? current)
    {
        var list = new List<TargetOption>();
        if (current != null) list.Add(new() { Label = "Aktuelles Gerät: " + current.Name, Devices = { current } });
        // Groups are keyed on the trimmed name, so "Lab" and " Lab " share one entry.
        foreach (var g in devices.Where(d => !string.IsNullOrWhiteSpace(d.Group)).GroupBy(d => d.Group.Trim()).OrderBy(g => g.Key))
            list.Add(new() { Label = $"Gruppe „{g.Key}“ ({g.Count()} Geräte)", Devices = g.ToList() });
        list.Add(new() { Label = $"Alle Geräte ({devices.Count})", Devices = devices.ToList() });
        foreach (var d in devices.Where(d => !d.SameAs(current))) list.Add(new() { Label = "Gerät: " + d.Name, Devices = { d } });
        return list;
    }
}
