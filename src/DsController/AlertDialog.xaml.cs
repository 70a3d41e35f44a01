/*
 * Dialog that sends a text alert to the devices of a chosen target, or clears it there. The target
 * list comes from TargetOption.Build, with the first entry preselected. Both buttons go through
 * ForAll, which calls the device API once per device in turn and shows one result line per device.
 */
using System.Windows;
using System.Windows.Controls;

namespace DsController;

public partial class AlertDialog : Window
{
    public AlertDialog(IList<DeviceEntry> devices, DeviceEntry? current)
    {
        InitializeComponent();
        CbTarget.ItemsSource = TargetOption.Build(devices, current);
        CbTarget.SelectedIndex = 0;
    }

    private async Task ForAll(string verb, Func<ApiClient, Task> action)
    {
        // Without a selected target nothing happens; the window is disabled while requests run, so
        // a second click can't start a parallel run.
        if (CbTarget.SelectedItem is not TargetOption t) return;
        IsEnabled = false;
        TxtResult.Text = verb + " …";
        var lines = new List<string>();
        foreach (var d in t.Devices)
        {
            // A failure on one device is recorded with its message and doesn't stop the others;
            // each device gets a new ApiClient.
            try { await action(new ApiClient(d)); lines.Add("✔ " + d.Name); }
            catch (Exception ex) { lines.Add("✖ " + d.Name + ": " + ex.Message); }
        }
        TxtResult.Text = string.Join("\n", lines);
        IsEnabled = true;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TbText.Text)) { MessageBox.Show(this, "Bitte einen Text eingeben."); return; }
        // Accepted range is 1 to 10080 minutes, which is seven days (7 × 24 × 60).
        if (!int.TryParse(TbMinutes.Text, out var min) || min < 1 || min > 10080)
        { MessageBox.Show(this, "Die Dauer muss zwischen 1 und 10080 Minuten liegen."); return; }
        var a = new AlertMessage
        {
            Text = TbText.Text.Trim(),
            Bg = TbBg.Text.Trim(),
            Fg = TbFg.Text.Trim(),
            Minutes = min,
            Mode = (CbMode.SelectedItem as ComboBoxItem)?.Tag as string ?? "full",
        };
        await ForAll("Sende Meldung", api => api.PutAlert(a));
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
        => await ForAll("Beende Meldung", api => api.ClearAlert());
}
