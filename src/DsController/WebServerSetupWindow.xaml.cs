/*
 * Runs a setup window that either helps host the DS server for browser displays or turns this
 * Windows PC into a display. It finds DsServer.exe and starts it. It then polls the server's local
 * info endpoint through CheckRunning, which fills the shared _name, _ip and _key fields and
 * switches the UI to its running state. Autostart and kiosk mode are both shortcuts in the user's
 * Startup folder, created through WScript.Shell. Pairing first checks again that the server
 * answers. It then builds a DeviceEntry from the fetched fields, tests it with an API call and
 * closes the dialog with it as Result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace DsController;

/// <summary>
/// Assistent für den WEB-Server / Windows-PC als Display: startet DsServer.exe,
/// legt Autostart und Kiosk-Betrieb (Edge --kiosk) an und koppelt den Browser-Player.
/// </summary>
public partial class WebServerSetupWindow : Window
{
    /// <summary>
    /// The same port is used for the loopback probe, the player URL and the paired device, so all
    /// three point at one server.
    /// </summary>
    private const int Port = 8080;
    /// <summary>
    /// Set once in the constructor; it picks the step list and header texts, and the device name
    /// used when pairing.
    /// </summary>
    private readonly bool _windowsMode;
    /// <summary>
    /// These fields are filled only by a successful CheckRunning and keep the values from the last
    /// success; Pair_Click reads them right after its own check succeeds.
    /// </summary>
    private string? _ip;
    private string? _key;
    private string? _name;
    /// <summary>
    /// Stays null unless the pairing connection test succeeds.
    /// </summary>
    public DeviceEntry? Result { get; private set; }

    /// <summary>
    /// Steps for hosting the server for browser displays; Tip is null where a step has no hint.
    /// </summary>
    private static readonly (string Title, string Text, string? Tip)[] WebSteps =
    {
        ("Wo läuft der Server?",
         "Der DS-Server ist die Zentrale: Er speichert Playlist und Medien. Er kann auf diesem PC laufen oder auf einem Rechner, der ständig eingeschaltet ist (z. B. Mini-PC oder Server im Netzwerk).",
         "Ein Server versorgt beliebig viele Browser-Anzeigen – alle zeigen dieselbe Playlist."),
        ("Server starten",
         "Rechts auf „DS-Server starten“ klicken. Fragt die Windows-Firewall nach, den Zugriff für „Private Netzwerke“ erlauben.",
         "Mit „bei der Windows-Anmeldung automatisch starten“ läuft der Server nach jedem Neustart wieder."),
        ("Anzeige öffnen",
         "Auf jedem Bildschirm (PC, Smart-TV-Browser, Tablet) die angezeigte Adresse im Browser öffnen und mit F11 auf Vollbild schalten.",
         "Videos mit Ton starten im Browser erst nach einem Klick automatisch – für den Dauerbetrieb den Kiosk-Modus nutzen."),
        ("Kiosk-Modus (empfohlen)",
         "Windows: Verknüpfung auf msedge.exe mit den Parametern --kiosk \"ADRESSE\" --edge-kiosk-type=fullscreen anlegen. Auf diesem PC erledigt das der Knopf „Diesen PC als Anzeige einrichten“. Beenden mit Alt+F4.",
         null),
        ("Als App installieren (optional)",
         "Auf dem Server-PC selbst lässt sich der Player in Chrome oder Edge über das Symbol „App installieren“ in der Adressleiste als Vollbild-App installieren.",
         "Auf anderen Rechnern geht das nur über HTTPS – dort den Kiosk-Modus verwenden."),
        ("Koppeln",
         "„Als Display hinzufügen“ übernimmt den Server samt Schlüssel automatisch in den Controller. Für Server auf anderen Rechnern: Display hinzufügen › Vorhandenes Display manuell eintragen.",
         null),
    };

    /// <summary>
    /// Steps used when windowsMode is true, where this PC is itself the display.
    /// </summary>
    private static readonly (string Title, string Text, string? Tip)[] WindowsSteps =
    {
        ("Auf dem Anzeige-PC ausführen",
         "Diesen Assistenten auf dem PC öffnen, der am Bildschirm hängt. Dort läuft der DS-Server, und Microsoft Edge zeigt den Player im Vollbild.",
         "Gesteuert wird von jedem anderen PC mit dem DS Controller – oder direkt hier."),
        ("Server starten",
         "Rechts auf „DS-Server starten“ klicken und „bei der Windows-Anmeldung automatisch starten“ anhaken. Fragt die Windows-Firewall nach, „Private Netzwerke“ erlauben.",
         null),
        ("Anzeige einrichten",
         "„Diesen PC als Anzeige einrichten“ klicken: Microsoft Edge startet bei jeder Anmeldung im Vollbild mit dem Player. Beenden mit Alt+F4.",
         null),
        ("Dauerbetrieb einstellen",
         "Einstellungen › System › Netzbetrieb und Energiesparen: Bildschirm ausschalten und Energiesparmodus auf „Nie“ stellen.",
         "Mit der automatischen Windows-Anmeldung (Befehl „netplwiz“) startet der Player nach einem Stromausfall von selbst."),
        ("Koppeln",
         "„Als Display hinzufügen“ übernimmt diesen PC in den Controller. Von einem anderen PC aus: Display hinzufügen › Vorhandenes Display manuell eintragen (IP und Schlüssel stehen im Server-Fenster).",
         null),
    };

    public WebServerSetupWindow(bool windowsMode = false)
    {
        InitializeComponent();
        _windowsMode = windowsMode;
        if (windowsMode)
        {
            Title = "Windows-PC als Display einrichten – DS Controller";
            TxtTitle.Text = "Windows-PC als Display einrichten";
            TxtSubtitle.Text = "DS-Server und Microsoft Edge im Vollbild – der PC wird zum Digital-Signage-Player.";
        }
        // The step panel is built by the helper from the Fire TV setup window, fed with the list
        // that matches the mode.
        FireTvSetupWindow.BuildSteps(PnlSteps, windowsMode ? WindowsSteps : WebSteps);
        // The checkbox mirrors an existing Startup shortcut. It is set before the window is
        // loaded, so Autostart_Toggled's IsLoaded guard ignores this change and creates no
        // shortcut.
        CkAutostart.IsChecked = File.Exists(StartupLink("DS-Server"));

        Log(ServerExe != null ? "DS-Server: " + ServerExe : "⚠ DsServer.exe nicht gefunden – bitte den DS Controller neu installieren.");
        // Without the executable the start button stays disabled for the window's lifetime.
        BtnStart.IsEnabled = ServerExe != null;

        // The first probe is quiet: it writes no log line, but on failure it shows the "not
        // running" text.
        Loaded += async (_, _) => await CheckRunning(quiet: true);
    }

    /// <summary>
    /// Re-evaluated on each access. It returns the first existing path, checking the WebServer
    /// subfolder of the app directory before a WebServer folder one level up, and null if neither
    /// exists.
    /// </summary>
    private static string? ServerExe =>
        new[]
        {
            Path.Combine(AppContext.BaseDirectory, "WebServer", "DsServer.exe"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "WebServer", "DsServer.exe")),
        }.FirstOrDefault(File.Exists);

    private string PlayerUrl(string host) => $"http://{host}:{Port}/player?device=1";

    private void Log(string s)
    {
        TbLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {s}\n");
        TbLog.ScrollToEnd();
    }

    /// <summary>
    /// Resolves a .lnk path in the current user's Startup folder; the same name must be used to
    /// check, create and delete a shortcut.
    /// </summary>
    private static string StartupLink(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), name + ".lnk");

    /// <summary>Legt eine Windows-Verknüpfung per WScript.Shell an (Autostart-Ordner / Kiosk).</summary>
    private static void CreateShortcut(string lnkPath, string target, string args, string workDir, int windowStyle)
    {
        // The COM object is bound late through dynamic; if the ProgID is not registered, an
        // InvalidOperationException is thrown. WindowStyle follows WScript values, with 1 for a
        // normal window and 7 for minimized.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell nicht verfügbar"))!;
        dynamic link = shell.CreateShortcut(lnkPath);
        link.TargetPath = target;
        link.Arguments = args;
        link.WorkingDirectory = workDir;
        link.WindowStyle = windowStyle;
        link.Save();
    }

    /// <summary>
    /// The 32-bit Program Files folder is checked before the native one; the result is null when
    /// msedge.exe is in neither.
    /// </summary>
    private static string? EdgeExe =>
        new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
        }.FirstOrDefault(File.Exists);

    /// <summary>Prüft, ob der DS-Server auf diesem PC läuft, und übernimmt dessen Adresse/Schlüssel.</summary>
    private async Task<bool> CheckRunning(bool quiet = false)
    {
        // Any failure, such as a refused connection, the 2-second timeout, invalid JSON or a
        // missing property, ends in the catch and yields false.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // The probe uses loopback, so it only detects a server on this PC. The server's own
            // reported IP is used below so that other devices can reach it.
            using var doc = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{Port}/api/local/info"));
            _name = doc.RootElement.GetProperty("name").GetString();
            _ip = doc.RootElement.GetProperty("ip").GetString();
            _key = doc.RootElement.GetProperty("key").GetString();
            TxtServer.Text = $"✔ Der DS-Server läuft auf diesem PC ({_ip}:{Port}).";
            TxtServer.Foreground = Brushes.SeaGreen;
            TbUrl.Text = PlayerUrl(_ip!);
            PnlRunning.Visibility = Visibility.Visible;
            BtnStart.Content = "▶  DS-Server läuft";
            // Once the server is detected, Start cannot launch a second instance.
            BtnStart.IsEnabled = false;
            // The quiet flag only suppresses the log line; the UI is updated either way.
            if (!quiet)
            {
                Log("✔ Server läuft – Anzeige-Adresse: " + TbUrl.Text);
            }

            return true;
        }
        catch
        {
            if (quiet)
            {
                TxtServer.Text = "Der DS-Server läuft auf diesem PC noch nicht.";
            }

            return false;
        }
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // If a server already answers, nothing is started.
        if (await CheckRunning())
        {
            return;
        }

        // The button is only enabled when the executable was found in the constructor.
        var exe = ServerExe!;
        Log("Starte DS-Server …");
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        BtnStart.IsEnabled = false;

        // Each round waits one second and then probes with a 2-second timeout, so a silent server
        // keeps this loop busy for roughly 20 to 60 seconds before giving up.
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(1000);
            if (await CheckRunning())
            {
                return;
            }
        }

        // Re-enabled so the user can retry after fixing the problem.
        BtnStart.IsEnabled = true;
        Log("✖ Der Server antwortet nicht. Bitte das Server-Fenster prüfen (z. B. Port 8080 belegt).");
    }

    private void Autostart_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores the programmatic IsChecked change made in the constructor.
        if (!IsLoaded)
        {
            return;
        }

        var lnk = StartupLink("DS-Server");
        try
        {
            if (CkAutostart.IsChecked == true)
            {
                // A missing executable is thrown into the catch below and reported in the log.
                var exe = ServerExe ?? throw new FileNotFoundException("DsServer.exe nicht gefunden");
                CreateShortcut(lnk, exe, "", Path.GetDirectoryName(exe)!, 7); // minimiert starten
                Log("✔ Autostart eingerichtet (Autostart-Ordner von Windows).");
            }
            else if (File.Exists(lnk))
            {
                // Unchecking when no shortcut exists does nothing.
                File.Delete(lnk);
                Log("Autostart entfernt.");
            }
        }
        catch (Exception ex)
        {
            Log("✖ Autostart: " + ex.Message);
        }
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(TbUrl.Text);
        Log("Adresse kopiert.");
    }

    private void OpenUrl_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(TbUrl.Text) { UseShellExecute = true });
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (ServerExe == null)
        {
            MessageBox.Show(this, "Der Ordner „WebServer“ wurde nicht gefunden.");
            return;
        }

        // The /select switch opens the folder with DsServer.exe highlighted.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + ServerExe + "\"") { UseShellExecute = true });
    }

    /// <summary>Legt die Verknüpfung an, die Microsoft Edge beim Anmelden im Vollbild (Kiosk) startet.</summary>
    private void Kiosk_Click(object sender, RoutedEventArgs e)
    {
        var edge = EdgeExe;
        if (edge == null)
        {
            MessageBox.Show(this, "Microsoft Edge wurde nicht gefunden.", "Kiosk");
            return;
        }

        // Uses loopback because Edge runs on the same PC as the server. The autoplay flag lets
        // videos with sound start without a click, which plain browser tabs would block.
        var args = "--kiosk \"" + PlayerUrl("127.0.0.1") + "\" --edge-kiosk-type=fullscreen " +
                   "--no-first-run --autoplay-policy=no-user-gesture-required";
        try
        {
            // Uses a separate shortcut name, so it never overwrites the server's autostart link.
            CreateShortcut(StartupLink("DS-Player (Kiosk)"), edge, args, Path.GetDirectoryName(edge)!, 1);
            Log("✔ Edge-Kiosk startet ab sofort bei jeder Anmeldung.");
            if (CkAutostart.IsChecked != true)
            {
                // Because the window is loaded, this raises Autostart_Toggled, which creates the
                // server's Startup shortcut.
                CkAutostart.IsChecked = true; // ohne Server bliebe die Anzeige leer
            }

            if (MessageBox.Show(this, "Kiosk-Anzeige jetzt starten?\n\nDer Player füllt dann den ganzen Bildschirm – beenden mit Alt+F4.",
                    "Diesen PC als Anzeige", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Launches msedge.exe directly with the same arguments the shortcut uses.
                Process.Start(new ProcessStartInfo(edge, args) { UseShellExecute = false });
            }
        }
        catch (Exception ex)
        {
            Log("✖ Kiosk: " + ex.Message);
        }
    }

    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        // The non-quiet check refreshes _ip, _key and _name and logs the address.
        if (!await CheckRunning())
        {
            Log("✖ Server läuft nicht.");
            return;
        }

        // In Windows mode the name is "PC " plus the machine name; otherwise it is the server's
        // reported name, or "DS-Webserver" when that is null.
        var dev = new DeviceEntry
        {
            Name = _windowsMode ? "PC " + Environment.MachineName : _name ?? "DS-Webserver",
            Host = _ip!,
            Port = Port,
            Key = _key!,
        };
        try
        {
            // If this request fails, Result stays null and the window remains open for another
            // try.
            await new ApiClient(dev).GetPlaylog(); // Verbindungstest
            Result = dev;
            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log("✖ Koppeln fehlgeschlagen: " + ex.Message);
        }
    }
}
