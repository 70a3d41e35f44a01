using System.Text.Json;

namespace DsController.Tests;

public class LogicTests
{
    [Fact]
    public void TargetOption_OffersCurrentDeviceGroupsAllAndTheOthers()
    {
        var a = new DeviceEntry { Name = "Empfang", Host = "127.0.0.1", Group = "Lager " };
        var b = new DeviceEntry { Name = "Kantine", Host = "127.0.0.2", Group = "Lager" };
        var c = new DeviceEntry { Name = "Foyer", Host = "127.0.0.3" };
        var current = new DeviceEntry { Name = "Empfang", Host = "127.0.0.1" };

        var labels = TargetOption.Build([a, b, c], current).Select(o => o.Label);

        Assert.Equal(["Aktuelles Gerät: Empfang", "Gruppe „Lager“ (2 Geräte)", "Alle Geräte (3)", "Gerät: Kantine", "Gerät: Foyer"], labels);
        Assert.Equal(["Alle Geräte (1)", "Gerät: Foyer"], TargetOption.Build([c], null).Select(o => o.Label));
    }

    [Fact]
    public void DevicesAndPlaylists_SurviveJsonWithoutDisplayDetails()
    {
        var devices = new List<DeviceEntry> { new() { Name = "Empfang", Host = "127.0.0.1", Key = "123456", Group = "Haus A" } };
        var back = JsonSerializer.Deserialize<List<DeviceEntry>>(JsonSerializer.Serialize(devices, J.Opt), J.Opt)!;
        Assert.True(back[0].SameAs(devices[0]));
        Assert.Equal(("Empfang", 8080, "123456", "Haus A"), (back[0].Name, back[0].Port, back[0].Key, back[0].Group));

        var items = new List<PlaylistItem> { new() { Type = "dashboard", Details = "2 Elemente", Layout = new() { Widgets = [new() { Kind = "text" }] } } };
        var copy = J.Clone(items);
        copy[0].Layout!.Widgets[0].Kind = "clock";
        Assert.Equal("text", items[0].Layout!.Widgets[0].Kind);
        Assert.Null(copy[0].Details);
    }

    [Fact]
    public void DashTemplates_BuildFreshLayoutsFromEditorKinds()
    {
        var editorKinds = new[] { "text", "clock", "date", "image", "rect" }.Concat(Widget.PremiumKinds).ToHashSet();
        var media = new List<MediaInfo> { new() { Id = "v1", Type = "video" }, new() { Id = "i1", Type = "image" } };

        Assert.Contains(DashTemplate.All, t => t.Name.StartsWith("Info-Board"));
        foreach (var t in DashTemplate.All)
        {
            var layout = t.Build(media);
            Assert.NotSame(layout.Widgets, t.Build(media).Widgets);
            Assert.All(layout.Widgets, w => Assert.Contains(w.Kind, editorKinds));
            Assert.All(layout.Widgets.Where(w => w.Kind == "image"), w => Assert.Equal("i1", w.MediaId));
            Assert.All(t.Build([]).Widgets.Where(w => w.Kind == "image"), w => Assert.Null(w.MediaId));
        }
        Assert.Contains(DashTemplate.All.SelectMany(t => t.Build([]).Widgets), w => w.Kind == "weather" && w.Lat != null);
    }

    [Fact]
    public async Task AdbExec_ReturnsCodeAndBothOutputs()
    {
        var (code, output) = await Adb.Exec("sh", "-c \"echo hallo; echo fehler >&2; exit 3\"");
        Assert.Equal(3, code);
        Assert.Contains("hallo", output);
        Assert.Contains("fehler", output);
    }

    [Fact]
    public async Task AdbExec_StopsAfterTheTimeout()
    {
        var (code, output) = await Adb.Exec("sleep", "30", 300);
        Assert.Equal(-1, code);
        Assert.Contains("Zeitüberschreitung", output);
    }
}
