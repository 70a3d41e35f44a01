/*
 * Keeps a list of player devices saved as JSON in the user's roaming application-data folder,
 * connects to one of them, edits its playlist and media, and sends the playlist to that device or
 * to a group of devices. Connecting builds an ApiClient, checks it with a status call, and stores
 * it in _api. The playlist, media and upload handlers all work through that one client. The local
 * _media list is used to turn media ids into display names and to find entries whose media is
 * missing. Premium features are gated through Features; the device overview polls every saved
 * device through its own short-lived client.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace DsController;

public partial class MainWindow : Window
{
    readonly string _devFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DsController", "devices.json");
    /// <summary>
    /// The saved devices; the combo box is bound to this collection, and SaveDevices writes it out
    /// after every add, edit or removal.
    /// </summary>
    readonly ObservableCollection<DeviceEntry> _devices = new();
    readonly ObservableCollection<PlaylistItem> _items = new();
    readonly ObservableCollection<MediaInfo> _media = new();
    readonly ObservableCollection<DeviceRow> _rows = new();
    /// <summary>
    /// Drives automatic refreshes of the device overview while the auto box is ticked; it is
    /// stopped until Auto_Toggled enables it.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _statusTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Client for the currently connected device, or null when not connected; it is only set after
    /// a status call has succeeded.
    /// </summary>
    ApiClient? _api;
    /// <summary>
    /// Set while RefreshStatus is running, so a timer tick and a manual refresh never poll the
    /// devices at the same time.
    /// </summary>
    bool _refreshing;

    public MainWindow()
    {
        InitializeComponent();
        // Devices are loaded before the combo box is bound, so the first saved device can be
        // preselected straight away.
        LoadDevices();
        CbDevices.ItemsSource = _devices;
        if (_devices.Count > 0)
        {
            CbDevices.SelectedIndex = 0;
        }
        LvPlaylist.ItemsSource = _items;
        LvMedia.ItemsSource = _media;
        LvDevices.ItemsSource = _rows;
        _statusTimer.Tick += async (_, _) => await RefreshStatus();
        ApplyEdition();
        // Runs only once the window is visible, so the license and setup dialogs open over it.
        // Both are modal, so when both apply the license dialog is closed before setup opens.
        ContentRendered += (_, _) =>
        {
            if (!Features.HasPremiumKey)
            {
                ShowLicense(true);
            }
            if (OpenSetupOnStart)
            {
                OpenSetup();
            }
        };
    }

    public bool OpenSetupOnStart { get; set; }

    /// <summary>
    /// Opens the platform menu as a drop-down anchored below the add button instead of at the mouse
    /// position.
    /// </summary>
    void AddDisplay_Click(object sender, RoutedEventArgs e) { MnuAdd.PlacementTarget = BtnAddDisplay; MnuAdd.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; MnuAdd.IsOpen = true; }
    void AddPlatform_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag picks the setup flow; any other tag falls back to the default FireTv
        // setup.
        switch ((string)((MenuItem)sender).Tag)
        {
            case "androidtv": OpenSetup(SetupPlatform.AndroidTv); break;
            case "web": OpenWebSetup(windowsMode: false); break;
            case "windows": OpenWebSetup(windowsMode: true); break;
            default: OpenSetup(); break;
        }
    }

    /// <summary>
    /// Goes through the same device-limit check as OpenSetup, then adds or updates the result only
    /// when the dialog is confirmed and returns a device.
    /// </summary>
    void OpenWebSetup(bool windowsMode)
    {
        if (!MayAddDevice())
        {
            return;
        }
        var dlg = new WebServerSetupWindow(windowsMode) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null)
        {
            AddOrUpdateDevice(dlg.Result);
        }
    }

    void OpenSetup(SetupPlatform platform = SetupPlatform.FireTv)
    {
        if (!MayAddDevice())
        {
            return;
        }
        var dlg = new FireTvSetupWindow(platform: platform) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null)
        {
            AddOrUpdateDevice(dlg.Result);
        }
    }

    // Das per Assistent eingerichtete Gerät in die Liste aufnehmen (bzw.
    // aktualisieren, falls es schon mit dem alten Schlüssel eingetragen war).
    void AddOrUpdateDevice(DeviceEntry d)
    {
        var existing = _devices.FirstOrDefault(x => x.SameAs(d));
        if (existing != null)
        {
            existing.Key = d.Key;
            CbDevices.ItemsSource = null;
            CbDevices.ItemsSource = _devices;
        }
        else
        {
            _devices.Add(d);
        }
        SaveDevices();
        CbDevices.SelectedItem = existing ?? d;
        Connect_Click(this, new RoutedEventArgs());
    }

    void ApplyEdition()
    {
        // Computed once here. The same flag decides the button opacity, the overview hint and
        // whether the overview is reset below.
        bool prem = Features.IsPremium;
        Title = "DS Controller – " + Features.Label;
        // The trial label uses the singular only for exactly one day left: 1 gives "1 TAG", and 2
        // or 0 give "2 TAGE" or "0 TAGE".
        TxtEdition.Text = Features.HasPremiumKey ? "★ PREMIUM"
                        : Features.IsTrial ? $"★ PREMIUM-TEST · {Features.TrialDaysLeft} {(Features.TrialDaysLeft == 1 ? "TAG" : "TAGE")}"
                        : "STANDARD";
        BdEdition.Background = Features.HasPremiumKey ? new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09))
                              : Features.IsTrial ? new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x8A))
                              : Brushes.SlateGray;
        // Premium-Optik: gesperrte Funktionen ausgrauen (klickbar bleiben, zeigen
        // beim Antippen den Hinweis, wie man freischaltet).
        foreach (var b in new Control[] { BtnTemplate, BtnLibrary, BtnSendGroup, BtnAlert })
        {
            b.Opacity = prem ? 1.0 : 0.55;
        }
        TxtDevicesHint.Text = prem
            ? "Übersicht aller Geräte. „Gruppe“ legen Sie unter „Bearbeiten“ fest."
            : "Die Geräteübersicht mit Live-Status, Einstellungen (Hochformat, Ruhezeiten), Fernneustart und Wiedergabeprotokoll ist Teil der Premium-Version.";
        // Without premium, the overview rows are cleared and the auto-refresh box is unticked, so
        // no stale live status stays on screen after a downgrade.
        if (!prem)
        {
            CkAuto.IsChecked = false;
            _rows.Clear();
        }
    }

    void License_Click(object sender, RoutedEventArgs e) => ShowLicense(false);

    /// <summary>
    /// The edition display is refreshed only when the dialog is confirmed. At startup the dialog
    /// gets a flag so it can act differently there.
    /// </summary>
    void ShowLicense(bool atStartup)
    {
        var dlg = new LicenseDialog(atStartup) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            ApplyEdition();
            SetStatus("Premium aktiviert – vielen Dank!");
        }
    }

    // ------------------------------------------------------- Geräteliste
    void LoadDevices()
    {
        // Deserialization finishes before any device is added, so a broken file leaves the list
        // empty rather than half loaded.
        try
        {
            if (File.Exists(_devFile))
            {
                foreach (var d in JsonSerializer.Deserialize<List<DeviceEntry>>(File.ReadAllText(_devFile), J.Opt)
                                  ?? new List<DeviceEntry>())
                {
                    _devices.Add(d);
                }
            }
        }
        catch
        {
            // kaputte Datei – sichern, damit das nächste Speichern sie nicht verliert, dann eben leer starten
            try { File.Copy(_devFile, _devFile + ".bak", true); } catch { }
        }
    }

    void SaveDevices()
    {
        // The folder may not exist on first use, so it is created before writing. The file is
        // rewritten in full from a snapshot of the list each time.
        var dir = Path.GetDirectoryName(_devFile)!;
        Directory.CreateDirectory(dir);
        File.WriteAllText(_devFile, JsonSerializer.Serialize(_devices.ToList(), J.Opt));
    }

    void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) => SaveDevices();

    /// <summary>
    /// The first device is always allowed. Any further device needs the "Mehrere Geräte" feature,
    /// which Features.Require checks and reports to the user.
    /// </summary>
    bool MayAddDevice()
    {
        return _devices.Count == 0 || Features.Require("Mehrere Geräte", this);
    }

    void DeviceAdd_Click(object sender, RoutedEventArgs e)
    {
        if (!MayAddDevice())
        {
            return;
        }
        // The new entry is only added to the list when the dialog is confirmed, so cancelling
        // leaves nothing behind.
        var d = new DeviceEntry();
        var dlg = new DeviceDialog(d) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            _devices.Add(d);
            CbDevices.SelectedItem = d;
            SaveDevices();
        }
    }

    void DeviceEdit_Click(object sender, RoutedEventArgs e)
    {
        if (CbDevices.SelectedItem is not DeviceEntry d)
        {
            return;
        }
        // The dialog edits the entry in place, so on confirm it only has to be saved. The index is
        // kept because clearing ItemsSource loses the selection.
        var dlg = new DeviceDialog(d) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            SaveDevices();
            int i = CbDevices.SelectedIndex;
            CbDevices.ItemsSource = null;
            CbDevices.ItemsSource = _devices;
            CbDevices.SelectedIndex = i;
        }
    }

    void DeviceRemove_Click(object sender, RoutedEventArgs e)
    {
        if (CbDevices.SelectedItem is not DeviceEntry d)
        {
            return;
        }
        if (MessageBox.Show("Gerät „" + d.Name + "“ aus der Liste entfernen?", "Entfernen",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }
        // After removal the first remaining device is selected. When none remain, the selection
        // stays empty and Connect_Click will ask for a device.
        _devices.Remove(d);
        SaveDevices();
        if (_devices.Count > 0)
        {
            CbDevices.SelectedIndex = 0;
        }
    }

    async void Scan_Click(object sender, RoutedEventArgs e)
    {
        SetStatus("Suche Player im Netzwerk …");
        try
        {
            var found = await ApiClient.Discover();
            DeviceEntry? first = null;
            bool blockedByFree = false;
            // Players already saved under the same host and port are skipped. Without premium,
            // once any device exists every further new player is skipped, and the upgrade hint is
            // shown once after the loop.
            foreach (var f in found)
            {
                if (_devices.Any(d => d.Host == f.Host && d.Port == f.Port))
                {
                    continue;
                }
                if (_devices.Count >= 1 && !Features.IsPremium)
                {
                    blockedByFree = true;
                    continue;
                }
                _devices.Add(f);
                first ??= f;
            }
            if (blockedByFree)
            {
                Features.Require("Mehrere Geräte", this);
            }
            // The count covers every player found, including ones already saved or blocked. So
            // "found nothing" only shows when discovery returned an empty list.
            if (found.Count == 0)
            {
                SetStatus("Kein Player gefunden. Adresse manuell über „Hinzufügen“ eintragen.");
                return;
            }
            SaveDevices();
            // Wenn ein neues Gerät gefunden wurde: direkt den Schlüssel eingeben lassen.
            if (first != null)
            {
                CbDevices.SelectedItem = first;
                SetStatus($"{found.Count} Player gefunden. Bitte den Kopplungsschlüssel vom TV eintragen.");
                DeviceEdit_Click(sender, e);
            }
            else
            {
                SetStatus($"{found.Count} Player gefunden (bereits in der Liste).");
            }
        }
        catch (Exception ex)
        {
            SetStatus("Suche fehlgeschlagen: " + ex.Message);
        }
    }

    async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (CbDevices.SelectedItem is not DeviceEntry d)
        {
            SetStatus("Bitte zuerst ein Gerät hinzufügen.");
            return;
        }
        SetStatus("Verbinde …");
        try
        {
            // The client is assigned to _api only after GetStatus succeeds. If ReloadAll then
            // fails, the catch clears _api and disables the panels again.
            var api = new ApiClient(d);
            var st = await api.GetStatus();
            _api = api;
            await ReloadAll();
            SetConnected(true);
            // Free space is shown in GiB: 5368709120 bytes divided by 1024 three times gives "5,0"
            // or "5.0" GB, depending on the culture.
            SetStatus($"Verbunden mit „{st.Name}“ (Player {st.Version}) – frei: {st.FreeBytes / 1024.0 / 1024.0 / 1024.0:F1} GB");
        }
        catch (Exception ex)
        {
            SetConnected(false);
            _api = null;
            SetStatus("Verbindung fehlgeschlagen: " + ex.Message);
        }
    }

    void SetConnected(bool on)
    {
        // Panels that need a connected device; Send_Click and SendGroup_Click still return early
        // on their own when _api is null.
        PnlPlaylist.IsEnabled = on;
        PnlMedia.IsEnabled = on;
        BtnSend.IsEnabled = on;
        BtnSendGroup.IsEnabled = on;
    }

    async Task ReloadAll()
    {
        // Media and playlist are both fetched before anything is cleared, so a failed request
        // leaves the previous lists on screen.
        var media = await _api!.GetMedia();
        var pl = await _api.GetPlaylist();
        _media.Clear();
        foreach (var m in media)
        {
            _media.Add(m);
        }
        _items.Clear();
        foreach (var it in pl.Items)
        {
            _items.Add(it);
        }
        RefreshDetails();
    }

    void SetStatus(string s) => TxtStatus.Text = s;

    /// <summary>
    /// Disables the whole window while the action runs and turns any exception into a message box
    /// plus status text. Exceptions do not reach the caller, which only sees that the action
    /// stopped.
    /// </summary>
    async Task Run(string busyText, Func<Task> action)
    {
        IsEnabled = false;
        SetStatus(busyText);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("Fehler: " + ex.Message);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    MediaInfo? FindMedia(string id) => _media.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// Details is built per type: text shows its text on one line with each newline replaced by " ⏎
    /// ", a dashboard shows its widget count, and every other type shows the media name or a
    /// missing marker.
    /// </summary>
    void RefreshDetails()
    {
        foreach (var it in _items)
        {
            it.Details = it.Type switch
            {
                "text" => (it.Text ?? "").Replace("\n", " ⏎ "),
                "dashboard" => $"{it.Layout?.Widgets.Count ?? 0} Elemente",
                _ => FindMedia(it.MediaId)?.Name ?? "⚠ Medium fehlt"
            };
        }
        // The list view is refreshed explicitly so the changed Details texts are redrawn.
        LvPlaylist.Items.Refresh();
    }

    void ItemUp_Click(object s, RoutedEventArgs e) => Move(-1);
    void ItemDown_Click(object s, RoutedEventArgs e) => Move(1);

    void Move(int dir)
    {
        // With nothing selected the index is -1 and nothing moves. Moving the first item up (j =
        // -1) or the last item down (j = Count) is rejected as well.
        int i = LvPlaylist.SelectedIndex;
        int j = i + dir;
        if (i < 0 || j < 0 || j >= _items.Count)
        {
            return;
        }
        _items.Move(i, j);
        // The selection follows the moved item, so repeated clicks keep moving the same entry.
        LvPlaylist.SelectedIndex = j;
    }

    void ItemRemove_Click(object s, RoutedEventArgs e)
    {
        if (LvPlaylist.SelectedItem is PlaylistItem it)
        {
            _items.Remove(it);
        }
    }

    void EditItem_Click(object s, RoutedEventArgs e)
    {
        if (LvPlaylist.SelectedItem is not PlaylistItem it)
        {
            return;
        }
        // The dialog edits the item in place and also gets a copy of the media list and the
        // current client, which may be null.
        var dlg = new ItemDialog(it, _media.ToList(), _api) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            RefreshDetails();
        }
    }

    void AddText_Click(object s, RoutedEventArgs e)
    {
        // The new text slide is only added to the playlist when the dialog is confirmed;
        // cancelling throws it away.
        var it = new PlaylistItem
        {
            Type = "text",
            Title = "Neue Textfolie",
            Text = "Willkommen!",
            Bg = "#0F172A",
            Fg = "#FFFFFF",
            Duration = 10
        };
        var dlg = new ItemDialog(it, _media.ToList(), _api) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            _items.Add(it);
            RefreshDetails();
        }
    }

    void AddDashboard_Click(object s, RoutedEventArgs e)
    {
        var it = new PlaylistItem
        {
            Type = "dashboard",
            Title = "Neues Dashboard",
            Duration = 15,
            Layout = new DashLayout()
        };
        var dlg = new ItemDialog(it, _media.ToList(), _api) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            _items.Add(it);
            RefreshDetails();
        }
    }

    void AddTemplate_Click(object s, RoutedEventArgs e)
    {
        if (!Features.Require("Dashboard-Vorlagen", this))
        {
            return;
        }
        var pick = PickDialog.Choose(this, "Vorlage wählen", "Vorlage für das neue Dashboard:",
                                     DashTemplate.All, "Weiter",
                                     "Die Vorlage wird anschließend im Dashboard-Editor angepasst (Texte, Farben, Ort fürs Wetter …).");
        // Stops when the dialog is cancelled or the chosen object is not a DashTemplate.
        if (pick.ShowDialog() != true || pick.Choice is not DashTemplate t)
        {
            return;
        }
        var it = new PlaylistItem
        {
            Type = "dashboard",
            Title = t.Name,
            Duration = t.Name.StartsWith("Info-Board") ? 60 : 15,
            Layout = t.Build(_media.ToList())
        };
        var dlg = new ItemDialog(it, _media.ToList(), _api) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            _items.Add(it);
            RefreshDetails();
        }
    }

    void Library_Click(object s, RoutedEventArgs e)
    {
        if (!Features.Require("Playlist-Bibliothek", this))
        {
            return;
        }
        // The chosen playlist only replaces the local one. It reaches a device only when sent, as
        // the status text says.
        var dlg = new LibraryDialog(_items.ToList(), _media.ToList()) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null)
        {
            _items.Clear();
            foreach (var it in dlg.Result)
            {
                _items.Add(it);
            }
            RefreshDetails();
            SetStatus($"Playlist mit {_items.Count} Einträgen geladen – zum Übertragen „An Gerät senden“.");
        }
    }

    // Anzeigenamen in der Playlist aktualisieren (falls Medien umbenannt wurden).
    void StampMediaNames()
    {
        foreach (var it in _items)
        {
            if (it.MediaId != null)
            {
                // Items whose media is no longer in the list keep their previous stored name
                // instead of losing it.
                it.MediaName = FindMedia(it.MediaId)?.Name ?? it.MediaName;
            }
        }
    }

    bool ConfirmMissing()
    {
        // Only image, video and pdf items refer to media; text and dashboard items are never
        // counted as missing.
        var missing = _items.Where(i => i.Type is "image" or "video" or "pdf"
                                        && FindMedia(i.MediaId) == null).ToList();
        return missing.Count == 0
            || MessageBox.Show($"{missing.Count} Eintrag/Einträge verweisen auf gelöschte Medien und werden übersprungen. Trotzdem senden?",
                               "Hinweis", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
    }

    async void Send_Click(object s, RoutedEventArgs e)
    {
        if (_api == null || !ConfirmMissing())
        {
            return;
        }
        StampMediaNames();
        await Run("Sende Playlist …", async () =>
        {
            // The device gets a copy of the current items in their current order.
            await _api.PutPlaylist(new Playlist { Items = _items.ToList() });
            SetStatus($"Playlist mit {_items.Count} Einträgen gesendet ({DateTime.Now:HH:mm:ss}). Der Player übernimmt sie in wenigen Sekunden.");
        });
    }

    async void SendGroup_Click(object s, RoutedEventArgs e)
    {
        if (_api == null || !Features.Require("An Gruppe senden", this))
        {
            return;
        }
        // Target options built from the saved devices, without the entry labelled as the current
        // device, because that device is the source of the media.
        var opts = TargetOption.Build(_devices, CbDevices.SelectedItem as DeviceEntry)
                               .Where(o => !o.Label.StartsWith("Aktuelles Gerät")).ToList();
        var pick = PickDialog.Choose(this, "An Gruppe senden", "Diese Playlist senden an:", opts, "Senden",
                                     "Fehlende Medien werden automatisch vom verbundenen Gerät auf die Zielgeräte übertragen.");
        if (pick.ShowDialog() != true || pick.Choice is not TargetOption target || !ConfirmMissing())
        {
            return;
        }
        StampMediaNames();
        List<string>? results = null;
        await Run("Sende an Gruppe …", async () =>
        {
            // Run swallows exceptions, so results stays null when the group send failed, and the
            // summary below is then skipped.
            results = await Sync.SendToDevices(_items.ToList(), _api, _media.ToList(), target.Devices, SetStatus);
        });
        if (results == null)
        {
            return;
        }
        SetStatus($"Gruppenversand abgeschlossen ({DateTime.Now:HH:mm:ss}).");
        MessageBox.Show(this, string.Join("\n", results), "An Gruppe senden", MessageBoxButton.OK,
            results.Any(r => r.StartsWith("✖")) ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    void Alert_Click(object s, RoutedEventArgs e)
    {
        if (!Features.Require("Sofortmeldung", this))
        {
            return;
        }
        if (_devices.Count == 0)
        {
            SetStatus("Bitte zuerst ein Gerät hinzufügen.");
            return;
        }
        // The dialog gets every saved device plus the current selection, which may be null.
        new AlertDialog(_devices, CbDevices.SelectedItem as DeviceEntry) { Owner = this }.ShowDialog();
    }

    void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Nur auf die eigene Liste reagieren – die Tab-Controls in den Bearbeitungs-
        // Dialogen führen sonst beim Schließen zu falschen Statusmeldungen.
        if (e.OriginalSource != Tabs)
        {
            return;
        }
        if (Tabs.SelectedItem == TabDevices && Features.IsPremium)
        {
            // Fire-and-forget refresh on opening the devices tab; RefreshStatus handles its own
            // concurrency through _refreshing.
            _ = RefreshStatus();
        }
    }

    async Task RefreshStatus()
    {
        // Premium is checked again here because the timer can still tick after a downgrade.
        if (_refreshing || !Features.IsPremium)
        {
            return;
        }
        _refreshing = true;
        try
        {
            // Ausgewählte Zeile merken, damit die Markierung die Aktualisierung überlebt.
            var keep = (LvDevices.SelectedItem as DeviceRow)?.Device;
            // All devices are polled in parallel, each through its own client, independent of
            // _api. A device that fails is shown as offline instead of failing the whole refresh.
            // Task.WhenAll keeps the rows in device-list order.
            var rows = await Task.WhenAll(_devices.ToList().Select(async d =>
            {
                var row = new DeviceRow { Device = d };
                try { row.Fill(await new ApiClient(d).GetStatus()); }
                catch { row.State = "○ offline"; }
                return row;
            }));
            _rows.Clear();
            foreach (var r in rows)
            {
                _rows.Add(r);
            }
            // The previous selection is matched by device reference. If that device was removed,
            // the selection ends up empty.
            LvDevices.SelectedItem = _rows.FirstOrDefault(r => r.Device == keep);
            // Online means a state starting with "●". For example, 3 such rows out of 5 give "3
            // von 5 Geräten online".
            SetStatus($"Status aktualisiert ({DateTime.Now:HH:mm:ss}): {rows.Count(r => r.State.StartsWith("●"))} von {rows.Length} Geräten online.");
        }
        finally
        {
            // Reset in finally so one failed refresh cannot block all later ones.
            _refreshing = false;
        }
    }

    async void StatusRefresh_Click(object s, RoutedEventArgs e)
    {
        if (!Features.Require("Geräteübersicht", this))
        {
            return;
        }
        await RefreshStatus();
    }

    void Auto_Toggled(object s, RoutedEventArgs e)
    {
        if (CkAuto.IsChecked == true && !Features.Require("Geräteübersicht", this))
        {
            CkAuto.IsChecked = false;
            return;
        }
        // The timer runs exactly while the box is ticked. Without premium the tick is undone
        // before the timer is touched.
        _statusTimer.IsEnabled = CkAuto.IsChecked == true;
    }

    /// <summary>
    /// Checks the feature first, then uses the device of the row selected in the overview list, not
    /// the device chosen in the combo box. Returns null when either step fails.
    /// </summary>
    DeviceEntry? SelectedRowDevice(string feature)
    {
        if (!Features.Require(feature, this))
        {
            return null;
        }
        if (LvDevices.SelectedItem is DeviceRow r)
        {
            return r.Device;
        }
        MessageBox.Show(this, "Bitte zuerst „Aktualisieren“ und dann ein Gerät in der Liste auswählen.", feature);
        return null;
    }

    async void DeviceSettings_Click(object s, RoutedEventArgs e)
    {
        if (SelectedRowDevice("Geräte-Einstellungen") is not { } d)
        {
            return;
        }
        var dlg = new DeviceSettingsDialog(d) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            SetStatus($"Einstellungen für „{d.Name}“ gespeichert – der Player übernimmt sie in wenigen Sekunden.");
            // Refreshes the overview so the saved settings show up in the row.
            await RefreshStatus();
        }
    }

    async void DeviceReload_Click(object s, RoutedEventArgs e)
    {
        if (SelectedRowDevice("Player neu starten") is not { } d)
        {
            return;
        }
        await Run($"Starte Player „{d.Name}“ neu …", async () =>
        {
            // Uses a fresh client for the row's device, so this works without being connected to
            // it.
            await new ApiClient(d).Reload();
            SetStatus($"Neustart an „{d.Name}“ gesendet – die Anzeige lädt in wenigen Sekunden neu.");
        });
    }

    async void Playlog_Click(object s, RoutedEventArgs e)
    {
        if (SelectedRowDevice("Wiedergabeprotokoll") is not { } d)
        {
            return;
        }
        var dlg = new SaveFileDialog
        {
            FileName = $"Wiedergabeprotokoll {d.Name} {DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV-Datei (*.csv)|*.csv"
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        await Run("Lade Protokoll …", async () =>
        {
            string csv = await new ApiClient(d).GetPlaylog();
            await File.WriteAllTextAsync(dlg.FileName, csv, new System.Text.UTF8Encoding(true));
            // The count skips two parts of the split. A header line, three rows and a final
            // newline split into five parts, which gives 3; Math.Max keeps an empty reply at 0.
            SetStatus($"Protokoll gespeichert: {dlg.FileName} ({Math.Max(0, csv.Split('\n').Length - 2)} Einträge)");
        });
    }

    void Preview_Click(object s, RoutedEventArgs e)
    {
        if (SelectedRowDevice("Vorschau im Browser") is not { } d)
        {
            return;
        }
        // Opens the player page of the device in the default browser through the shell.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://{d.Host}:{d.Port}/player") { UseShellExecute = true });
    }

    async void Upload_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "Medien|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.mp4;*.m4v;*.mov;*.webm;*.mkv;*.pdf|Alle Dateien|*.*"
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        await Run("Lade hoch …", async () =>
        {
            int n = 0;
            // Files are uploaded one at a time. If one fails, Run stops the rest and the media
            // list is not reloaded.
            foreach (var f in dlg.FileNames)
            {
                n++;
                SetStatus($"Lade hoch ({n}/{dlg.FileNames.Length}): {Path.GetFileName(f)} …");
                await _api!.Upload(f);
            }
            _media.Clear();
            // The media list is reloaded from the device so new ids and names are known and
            // playlist details can resolve them.
            foreach (var m in await _api!.GetMedia())
            {
                _media.Add(m);
            }
            RefreshDetails();
            SetStatus($"{dlg.FileNames.Length} Datei(en) hochgeladen.");
        });
    }

    async void MediaRefresh_Click(object s, RoutedEventArgs e)
    {
        await Run("Aktualisiere …", async () =>
        {
            _media.Clear();
            foreach (var m in await _api!.GetMedia())
            {
                _media.Add(m);
            }
            RefreshDetails();
            SetStatus("Medienliste aktualisiert.");
        });
    }

    async void MediaDelete_Click(object s, RoutedEventArgs e)
    {
        var sel = LvMedia.SelectedItems.Cast<MediaInfo>().ToList();
        if (sel.Count == 0)
        {
            return;
        }
        // Counts selected media used by at least one playlist item. For example, two selected
        // media with only one used give "1 davon".
        int used = sel.Count(m => _items.Any(i => i.MediaId == m.Id));
        string hint = used > 0 ? $"\n\n{used} davon werden in der Playlist verwendet." : "";
        if (MessageBox.Show($"{sel.Count} Medium/Medien endgültig vom Gerät löschen?{hint}", "Löschen",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }
        await Run("Lösche …", async () =>
        {
            // Playlist entries are kept when their media is deleted; after the reload
            // RefreshDetails marks them as missing.
            foreach (var m in sel)
            {
                await _api!.DeleteMedia(m.Id);
            }
            _media.Clear();
            foreach (var m in await _api!.GetMedia())
            {
                _media.Add(m);
            }
            RefreshDetails();
            SetStatus("Gelöscht.");
        });
    }

    void MediaToPlaylist_Click(object s, RoutedEventArgs e)
    {
        foreach (var m in LvMedia.SelectedItems.Cast<MediaInfo>())
        {
            // The title is the file name without extension, so "Sommer.jpg" becomes "Sommer".
            // Videos get duration 0 and all other types get 10 seconds.
            _items.Add(new PlaylistItem
            {
                Type = m.Type,
                MediaId = m.Id,
                Title = Path.GetFileNameWithoutExtension(m.Name),
                Duration = m.Type == "video" ? 0 : 10
            });
        }
        RefreshDetails();
        // Switches to the first tab so the added entries can be seen.
        Tabs.SelectedIndex = 0;
    }
}
