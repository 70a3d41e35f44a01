/*
 * A WPF dialog that guides the user through preparing a Fire TV or Android/Google TV box,
 * installing the player package on it over ADB, and pairing it as a device. The constructor picks
 * one of two step lists, renders it as numbered cards, and checks for the adb tool and the bundled
 * APK. The adb button fetches the tool through winget and refreshes the stored adb path, which
 * installation needs. Installation probes port 5555, waits for the TV to authorize this PC,
 * installs and starts the player, and then polls its HTTP status on port 8080. Only after that
 * succeeds is the pairing panel shown, where a six-digit key is tested before Result is set and
 * the dialog closes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DsController;

public partial class FireTvSetupWindow : Window
{
    /// <summary>
    /// Android package id of the player, used for uninstall, for the appops grant and to build the
    /// activity name passed to am start.
    /// </summary>
    private const string Pkg = "de.dorletia.player";

    /// <summary>Schritte für Fire TV.</summary>
    private static readonly (string Title, string Text, string? Tip)[] FireTvSteps =
    {
        ("Fire TV vorbereiten",
         "Fire TV am Fernseher anschließen, die Ersteinrichtung abschließen und mit demselben Netzwerk verbinden wie diesen PC.",
         "Für den Dauerbetrieb ist ein LAN-Adapter stabiler als WLAN."),
        ("Entwickleroptionen freischalten",
         "Einstellungen › Mein Fire TV › Info. Dort 7-mal auf den Gerätenamen (z. B. „Fire TV Stick 4K Max“) klicken, bis „Sie sind jetzt Entwickler“ erscheint.",
         "Bei älteren Geräten ist der Menüpunkt „Entwickleroptionen“ bereits vorhanden."),
        ("ADB-Debugging einschalten",
         "Einstellungen › Mein Fire TV › Entwickleroptionen › ADB-Debugging: auf EIN stellen.",
         null),
        ("IP-Adresse ablesen",
         "Einstellungen › Mein Fire TV › Info › Netzwerk. Die IP-Adresse (z. B. 192.168.1.50) rechts eintragen.",
         "Im Router eine feste IP-Adresse für den Fire TV reservieren – dann bleibt die Verbindung auch nach Neustarts erhalten."),
        ("Player installieren",
         "Rechts auf „Player installieren“ klicken. Beim ersten Mal fragt der Fernseher „USB-Debugging zulassen?“ – „Von diesem Computer immer zulassen“ anhaken und mit OK bestätigen.",
         "Der Assistent erlaubt dem Player dabei auch den automatischen Start nach einem Neustart des Fire TV."),
        ("Dauerbetrieb einstellen (empfohlen)",
         "Einstellungen › Display & Töne › Bildschirmschoner › Startzeit: „Nie“. Optional in den Einstellungen des Fernsehers die automatische Abschaltung deaktivieren.",
         null),
        ("Koppeln",
         "Nach der Installation eine beliebige Taste auf der Fernbedienung drücken: Unten links erscheinen IP-Adresse und Kopplungsschlüssel. Den Schlüssel rechts eintragen und „Als Gerät hinzufügen“ klicken.",
         null),
    };

    /// <summary>Schritte für ein Google TV / Android TV.</summary>
    private static readonly (string Title, string Text, string? Tip)[] AndroidTvSteps =
    {
        ("Gerät vorbereiten",
         "Android-TV- bzw. Google-TV-Gerät einrichten und mit demselben Netzwerk verbinden wie diesen PC.",
         "Für den Dauerbetrieb ist ein LAN-Anschluss stabiler als WLAN."),
        ("Entwickleroptionen freischalten",
         "Android TV: Einstellungen › Geräteeinstellungen › Info. Google TV: Einstellungen › System › Info. Dort 7-mal auf „Build“ (bzw. „Android TV OS-Build“) klicken, bis „Sie sind jetzt Entwickler“ erscheint.",
         null),
        ("USB-Debugging einschalten",
         "Einstellungen › Geräteeinstellungen › Entwickleroptionen › USB-Debugging: auf EIN stellen (Google TV: Einstellungen › System › Entwickleroptionen).",
         "Hat das Gerät zusätzlich „Netzwerk-Debugging“ (z. B. NVIDIA Shield), dieses ebenfalls einschalten. Geräte, die nur „Kabelloses Debugging“ mit Kopplungscode anbieten, werden noch nicht unterstützt."),
        ("IP-Adresse ablesen",
         "Einstellungen › Netzwerk & Internet › verbundenes Netzwerk auswählen. Die IP-Adresse rechts eintragen.",
         "Im Router eine feste IP-Adresse für das Gerät reservieren."),
        ("Player installieren",
         "Rechts auf „Player installieren“ klicken. Beim ersten Mal fragt der Fernseher „USB-Debugging zulassen?“ – „Von diesem Computer immer zulassen“ anhaken und mit OK bestätigen.",
         "Der Assistent erlaubt dem Player dabei auch den automatischen Start nach einem Neustart."),
        ("Dauerbetrieb einstellen (empfohlen)",
         "Einstellungen › Geräteeinstellungen › Bildschirmschoner (Google TV: Einstellungen › System › Energie & Ruhemodus): Bildschirmschoner und Ruhemodus auf „Nie“ stellen.",
         null),
        ("Koppeln",
         "Nach der Installation eine beliebige Taste auf der Fernbedienung drücken: Unten links erscheinen IP-Adresse und Kopplungsschlüssel. Den Schlüssel rechts eintragen und „Als Gerät hinzufügen“ klicken.",
         null),
    };

    /// <summary>
    /// Full path of the adb executable, or null when none was found; it is reassigned on every
    /// UpdateAdbState call and must be non-null before AdbRun is called.
    /// </summary>
    private string? _adb;

    /// <summary>Das gekoppelte Gerät, nach Erfolg.</summary>
    public DeviceEntry? Result { get; private set; }

    /// <summary>
    /// The step list the constructor chooses, FireTvSteps or AndroidTvSteps.
    /// </summary>
    private readonly (string Title, string Text, string? Tip)[] Steps;

    /// <summary>
    /// ip pre-fills the address box; any platform value other than AndroidTv falls back to the Fire
    /// TV steps and wording.
    /// </summary>
    public FireTvSetupWindow(string? ip = null, SetupPlatform platform = SetupPlatform.FireTv)
    {
        InitializeComponent();
        Steps = platform == SetupPlatform.AndroidTv ? AndroidTvSteps : FireTvSteps;
        var name = platform == SetupPlatform.AndroidTv ? "Android TV / Google TV" : "Fire TV";
        TxtTitle.Text = name + " einrichten";
        Title = name + " einrichten – DS Controller";
        // Both step lists have the IP step in fourth place, so the label's reference to step 4
        // fits either platform.
        LblIp.Text = "IP-Adresse des " + (platform == SetupPlatform.AndroidTv ? "Geräts" : "Fire TV") + " (Schritt 4)";
        BuildSteps(PnlSteps, Steps);
        TbIp.Text = ip ?? "";
        UpdateAdbState();
        // A null path means the bundled APK is missing, so the install button is disabled and the
        // log shows a warning instead of the path.
        var apk = Adb.ApkPath();
        Log(apk != null ? "Player-Paket: " + apk : "⚠ Player-Paket (DsPlayer.apk) nicht gefunden – bitte den DS Controller neu installieren.");
        if (apk == null) BtnInstall.IsEnabled = false;
    }

    /// <summary>Schrittliste als nummerierte Karten erzeugen.</summary>
    internal static void BuildSteps(Panel pnlSteps, (string Title, string Text, string? Tip)[] steps)
    {
        // Card numbers are 1-based (i + 1), matching the step numbers quoted in texts and
        // messages, such as step 3 for debugging and step 4 for the IP.
        for (var i = 0; i < steps.Length; i++)
        {
            var (title, text, tip) = steps[i];
            var num = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x8A)),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 15,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 4, 0, 4),
            });
            // The main text goes through Rich so that menu paths in it come out bold.
            body.Children.Add(Rich(text));
            // A tip is optional; null entries get no italic hint line.
            if (tip != null)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "💡 " + tip,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
                    Margin = new Thickness(0, 6, 0, 0),
                    FontStyle = FontStyles.Italic,
                });
            }
            var dock = new DockPanel();
            // The number badge is docked left; as the last child, the body fills the remaining
            // width.
            DockPanel.SetDock(num, Dock.Left);
            dock.Children.Add(num);
            dock.Children.Add(body);
            pnlSteps.Children.Add(new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = dock,
            });
        }
    }

    /// <summary>
    /// Hebt in der Anweisung Menüpfade (z. B. „Einstellungen › Info“) fett hervor.
    /// </summary>
    private static TextBlock Rich(string s)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5 };
        // Regex.Split keeps the captured group in its result, so matches land at odd indices. A
        // match is one or more capitalised segments each ending in " › ", followed by text up to
        // the next period, comma, colon or parenthesis. Example: "Einstellungen › Mein Fire TV ›
        // Info. Dort …" splits into "", "Einstellungen › Mein Fire TV › Info" and ". Dort …".
        var parts = Regex.Split(s, @"((?:[A-ZÄÖÜ][\w&\- ]*? › )+[^.,:(]+)");
        for (var i = 0; i < parts.Length; i++)
        {
            // Even indices are the plain text between menu paths and odd indices are the paths,
            // which is why the parity alone decides bold or regular.
            if (i % 2 == 0) tb.Inlines.Add(new Run(parts[i]));
            else tb.Inlines.Add(new Bold(new Run(parts[i])));
        }
        return tb;
    }

    private void Log(string s)
    {
        // Each entry gets a local time stamp, and the box scrolls so the newest line stays
        // visible.
        TbLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {s}\n");
        TbLog.ScrollToEnd();
    }

    private void Action(string? s)
    {
        // A null or empty string hides the action banner; callers pass null to clear a prompt once
        // its step is over.
        BdAction.Visibility = string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
        TxtAction.Text = s ?? "";
    }

    private void UpdateAdbState()
    {
        // Searches for adb again, so the label and the download button reflect a tool installed
        // since the window opened.
        _adb = Adb.Find();
        TxtAdb.Text = _adb != null
            ? "✔ ADB-Werkzeug gefunden."
            : "Für die Installation wird das kostenlose ADB-Werkzeug von Google benötigt (einmalig, ca. 15 MB).";
        TxtAdb.Foreground = _adb != null ? Brushes.SeaGreen : Brushes.Black;
        BtnAdb.Visibility = _adb != null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task<string> AdbRun(string args, int timeoutMs = 60000, bool log = true)
    {
        // The null-forgiving operator relies on callers having checked _adb; Install_Click does so
        // before any AdbRun call.
        var (_, o) = await Adb.Run(_adb!, args, timeoutMs);
        // Multi-line output is indented on every line so it stands apart from the log's own
        // messages.
        if (log && o.Length > 0) Log("  " + o.Replace("\n", "\n  "));
        return o;
    }

    // ---- ADB bereitstellen --------------------------------------------------

    private async void InstallAdb_Click(object sender, RoutedEventArgs e)
    {
        // The whole window is disabled for the duration of the winget run, which is given up to
        // 600000 ms (ten minutes).
        IsEnabled = false;
        Log("Installiere Google Platform Tools per winget …");
        try
        {
            var (_, o) = await Adb.Exec("winget",
                "install --id Google.PlatformTools -e --accept-package-agreements --accept-source-agreements",
                600000);
            // Only the last 1500 characters of winget output are logged, taken with the C# range
            // operator.
            Log(o.Length > 1500 ? o[^1500..] : o);
        }
        catch (Exception ex)
        {
            // Starting winget throwing is treated as winget being absent, and the user is told how
            // to place the platform tools by hand.
            Log("winget nicht verfügbar: " + ex.Message);
            MessageBox.Show(this,
                "winget ist auf diesem PC nicht verfügbar.\n\n" +
                "Bitte die „SDK Platform-Tools for Windows“ von developer.android.com herunterladen, entpacken und den Ordner „platform-tools“ in den Programmordner des DS Controllers kopieren.",
                "ADB-Werkzeug");
        }
        // Runs after both success and failure so that a newly installed adb is picked up before
        // the window is enabled again.
        UpdateAdbState();
        IsEnabled = true;
    }

    // ---- Fire TV verbinden, Player installieren ----------------------------

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Only an IPv4 address is accepted; host names and IPv6 are rejected here.
        if (!IPAddress.TryParse(TbIp.Text.Trim(), out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
        {
            MessageBox.Show(this, "Bitte die IP-Adresse des Fire TV eintragen (z. B. 192.168.1.50).", "IP-Adresse");
            return;
        }
        if (_adb == null)
        {
            MessageBox.Show(this, "Bitte zuerst das ADB-Werkzeug installieren.", "ADB");
            return;
        }
        var host = ip.ToString();
        // ADB over the network addresses the device as host:5555, and this serial is passed with
        // -s to every later command.
        var serial = host + ":5555";
        var apk = Adb.ApkPath();

        BtnInstall.IsEnabled = false;
        TbIp.IsEnabled = false;
        PnlPair.Visibility = Visibility.Collapsed;
        try
        {
            Log("Prüfe Verbindung zu " + serial + " …");
            // A quick TCP check gives a clear error within about three seconds instead of waiting
            // on adb connect timeouts.
            if (!await PortOpen(host, 5555))
            {
                Action(null);
                Log("✖ Port 5555 nicht erreichbar.");
                MessageBox.Show(this,
                    "Der Fire TV (" + host + ") antwortet nicht auf Port 5555.\n\n" +
                    "• Ist ADB-Debugging eingeschaltet (Schritt 3)?\n" +
                    "• Ist der Fire TV im selben Netzwerk?\n" +
                    "• Stimmt die IP-Adresse (Schritt 4)?",
                    "Keine Verbindung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await Adb.StartServer(_adb);
            // The first connect makes the TV show its authorization prompt, which the polling loop
            // below then waits on.
            await AdbRun("connect " + serial, 20000, log: true);

            // Auf Freigabe warten: der Fernseher zeigt „USB-Debugging zulassen?“.
            var authorized = false;
            // Up to 40 polls with a 3-second pause between them, so the user has roughly two
            // minutes, plus command time, to confirm the prompt on the TV.
            for (var i = 0; i < 40 && !authorized; i++)
            {
                // Only the first poll is logged to avoid filling the log; get-state prints
                // "device" once this PC is authorized.
                var state = (await AdbRun("-s " + serial + " get-state", 15000, log: i == 0)).Trim();
                if (state == "device")
                {
                    authorized = true;
                    break;
                }
                // While unauthorized the user is prompted; any other state, such as offline or an
                // error message, leads to another connect attempt instead.
                if (state.Contains("unauthorized"))
                    Action("Bitte jetzt am Fernseher „USB-Debugging zulassen“ bestätigen\n(„Von diesem Computer immer zulassen“ anhaken).");
                else
                    await AdbRun("connect " + serial, 20000, log: false);
                await Task.Delay(3000);
            }
            Action(null);
            if (!authorized)
            {
                Log("✖ Keine Freigabe erhalten.");
                MessageBox.Show(this,
                    "Der Fire TV hat die Verbindung nicht freigegeben.\nBitte „Player installieren“ erneut klicken und die Abfrage am Fernseher bestätigen.",
                    "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Log("✔ Verbunden.");
            Log("Installiere DS Player … (kann eine Minute dauern)");
            // install -r replaces an existing copy of the player and keeps its data.
            var o = await AdbRun($"-s {serial} install -r \"{apk}\"", 300000, log: true);

            // A signature mismatch cannot be resolved by -r; after the user agrees, the old
            // package is removed, which deletes its data, and a plain install is run.
            if (o.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE") || o.Contains("signatures do not match"))
            {
                if (MessageBox.Show(this,
                        "Auf dem Fire TV ist bereits ein DS Player mit anderer Signatur installiert.\n\n" +
                        "Er muss erst entfernt werden. Dabei gehen Playlist und Medien auf diesem Gerät verloren, " +
                        "und es entsteht ein neuer Kopplungsschlüssel.\n\nAlten Player entfernen und neu installieren?",
                        "Neuinstallation nötig", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                await AdbRun("-s " + serial + " uninstall " + Pkg, 60000, log: true);
                o = await AdbRun($"-s {serial} install \"{apk}\"", 300000, log: true);
            }
            // adb reports a completed install with "Success" in its output; anything else is shown
            // to the user verbatim.
            if (!o.Contains("Success"))
            {
                Log("✖ Installation fehlgeschlagen.");
                MessageBox.Show(this, "Die Installation ist fehlgeschlagen:\n\n" + o, "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Log("✔ Installiert.");

            // Overlay-Recht für den Neustart setzen und Player starten.
            await AdbRun($"-s {serial} shell appops set {Pkg} SYSTEM_ALERT_WINDOW allow", 20000, log: true);
            // In am start, the leading dot in .MainActivity is resolved relative to the package
            // name.
            await AdbRun($"-s {serial} shell am start -n {Pkg}/.MainActivity", 20000, log: true);

            // Verbindung prüfen.
            Log("Warte auf den Player …");
            DeviceStatus? st = null;
            // Up to 15 status attempts against port 8080, with a 2-second pause after each failed
            // one, giving the started app time to bring up its HTTP server.
            for (var i = 0; i < 15 && st == null; i++)
            {
                // The status request is built without a key; the key is only known after the user
                // reads it off the TV.
                try { st = await new ApiClient(new DeviceEntry { Host = host, Port = 8080 }).GetStatus(); }
                catch { await Task.Delay(2000); }
            }
            if (st == null)
            {
                Log("⚠ Der Player antwortet nicht auf Port 8080.");
                MessageBox.Show(this,
                    "Der Player wurde installiert, antwortet aber noch nicht. Bitte die App „DS Player“ am Fire TV einmal öffnen.",
                    "Hinweis");
                return;
            }
            Log($"✔ DS Player {st.Version} läuft auf {host}.");
            // The name reported by the player is used as the default device name, with "Fire TV"
            // as fallback when it is blank.
            TbName.Text = string.IsNullOrWhiteSpace(st.Name) ? "Fire TV" : st.Name;
            PnlPair.Visibility = Visibility.Visible;
            Action("Fertig! Jetzt eine Taste auf der Fernbedienung drücken und den Kopplungsschlüssel unten eintragen.");
            TbKey.Focus();
        }
        catch (Exception ex)
        {
            Log("✖ " + ex.Message);
            MessageBox.Show(this, ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit, including the early returns above, so the button and the IP box
            // are always enabled again.
            BtnInstall.IsEnabled = true;
            TbIp.IsEnabled = true;
        }
    }

    /// <summary>Prüft, ob ein TCP-Port erreichbar ist (max. 3 Sekunden).</summary>
    private static async Task<bool> PortOpen(string ip, int port)
    {
        try
        {
            using var c = new TcpClient();
            // The token source cancels ConnectAsync after 3000 ms; cancellation and refused
            // connections both end in the catch and return false.
            using var cts = new CancellationTokenSource(3000);
            await c.ConnectAsync(ip, port, cts.Token);
            return true;
        }
        catch { return false; }
    }

    // ---- Koppeln -----------------------------------------------------------

    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        var key = TbKey.Text.Trim();
        // The key must be exactly six characters, each of which char.IsDigit accepts.
        if (key.Length != 6 || !key.All(char.IsDigit))
        {
            MessageBox.Show(this, "Der Kopplungsschlüssel hat 6 Ziffern.");
            return;
        }
        var dev = new DeviceEntry
        {
            Name = string.IsNullOrWhiteSpace(TbName.Text) ? "Fire TV" : TbName.Text.Trim(),
            Host = TbIp.Text.Trim(),
            Port = 8080,
            Key = key,
        };
        IsEnabled = false;
        try
        {
            // An authenticated request serves as the test; it returns normally only if the player
            // accepts the key.
            await new ApiClient(dev).GetPlaylog();
            Log("✔ Gekoppelt: " + dev.Name);
            Result = dev;
            // Setting DialogResult closes the modal dialog, so Result is assigned first for the
            // caller to read.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log("✖ Koppeln fehlgeschlagen: " + ex.Message);
            MessageBox.Show(this,
                ex.Message.Contains("401") ? "Der Schlüssel ist falsch. Bitte erneut vom Fernseher ablesen." : ex.Message,
                "Koppeln");
        }
        finally { IsEnabled = true; }
    }
}
