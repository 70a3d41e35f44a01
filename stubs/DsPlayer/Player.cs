// Stand-in für den DS Player (App auf Fire TV / Android TV) und DsServer.exe: die HTTP-API, die der DS Controller
// anspricht (ApiClient), auf 127.0.0.1, die UDP-Suche auf Port 8081 und eine einfache Wiedergabe mit Protokoll.
// Zustand im Speicher, Mediendateien in einem temporären Ordner.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DsPlayer;

public sealed class Player : IDisposable
{
    public const string Version = "1.0-stub";
    public int Port { get; }
    public string Key { get; }
    public string Name { get; }

    readonly HttpListener _http = new();
    readonly UdpClient? _udp;
    readonly CancellationTokenSource _stop = new();
    readonly SemaphoreSlim _restart = new(0);
    readonly string _dir = Directory.CreateTempSubdirectory("dsplayer").FullName;
    readonly List<JsonObject> _media = [];
    readonly StringBuilder _log = new("Zeit;Titel;Typ\n");
    readonly object _lock = new();
    string _playlist = """{"items":[]}""";
    string _settings = """{"rotation":0}""";
    string _now = "";
    string? _alert;
    DateTime _alertUntil;

    public Player(int port, string key, string name, bool discovery = true)
    {
        Port = port;
        Key = key;
        Name = name;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        if (discovery) _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8081));
    }

    public void Start()
    {
        _http.Start();
        _ = Task.Run(Serve);
        _ = Task.Run(Play);
        if (_udp != null) _ = Task.Run(Answer);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _http.Close();
        _udp?.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    // ---- Suche im Netzwerk: "DS_DISCOVER" → {"name": …, "port": …} an den Absender
    async Task Answer()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var r = await _udp!.ReceiveAsync(_stop.Token);
                if (Encoding.ASCII.GetString(r.Buffer) != "DS_DISCOVER") continue;
                var reply = Encoding.UTF8.GetBytes(new JsonObject { ["name"] = Name, ["port"] = Port }.ToJsonString());
                await _udp.SendAsync(reply, r.RemoteEndPoint, _stop.Token);
            }
            catch { if (_stop.IsCancellationRequested) return; }
        }
    }

    // ---- Wiedergabe: aktive Einträge nacheinander, je Eintrag eine Zeile im Protokoll
    async Task Play()
    {
        var i = 0;
        try
        {
            while (true)
            {
                var items = (JsonNode.Parse(_playlist)?["items"]?.AsArray() ?? [])
                    .Where(n => (bool?)n?["enabled"] != false).ToList();
                var wait = 1;
                _now = "";
                if (items.Count > 0)
                {
                    var it = items[i++ % items.Count]!;
                    _now = (string?)it["title"] ?? "";
                    wait = Math.Max(1, (int?)it["duration"] ?? 0);
                    lock (_lock) _log.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss};{_now};{(string?)it["type"]}\n");
                }
                if (await _restart.WaitAsync(TimeSpan.FromSeconds(wait), _stop.Token)) i = 0;
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---- HTTP
    async Task Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(c));
        }
    }

    async Task Handle(HttpListenerContext c)
    {
        var req = c.Request;
        var path = req.Url!.AbsolutePath;
        var route = req.HttpMethod + " " + path;
        try
        {
            using var reader = new StreamReader(req.InputStream);
            if (route == "GET /api/status")
                await Reply(c, 200, new JsonObject
                {
                    ["name"] = Name, ["version"] = Version, ["freeBytes"] = new DriveInfo(_dir).AvailableFreeSpace,
                }.ToJsonString());
            else if (route.StartsWith("GET /media/"))
            {
                var m = Find(Path.GetFileNameWithoutExtension(path));
                if (m == null) await Reply(c, 404, Error("Medium nicht gefunden"));
                else await Reply(c, 200, await File.ReadAllBytesAsync(FileOf(m)), "application/octet-stream");
            }
            else if (route == "GET /player")
            {
                var shown = _alert != null && DateTime.Now < _alertUntil ? _alert : _now;
                await Reply(c, 200, $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"2\">" +
                    $"<title>{WebUtility.HtmlEncode(Name)}</title></head><body><h1>{WebUtility.HtmlEncode(shown)}</h1></body></html>", "text/html");
            }
            else if (route == "GET /api/local/info")
            {
                if (!IPAddress.IsLoopback(req.RemoteEndPoint.Address)) await Reply(c, 403, Error("Nur auf diesem PC abrufbar"));
                else await Reply(c, 200, new JsonObject { ["name"] = Name, ["ip"] = "127.0.0.1", ["key"] = Key }.ToJsonString());
            }
            else if (path.StartsWith("/api/") && req.Headers["X-Api-Key"] != Key)
                await Reply(c, 401, Error("Falscher Kopplungsschlüssel"));
            else if (route == "GET /api/playlist") await Reply(c, 200, _playlist);
            else if (route == "PUT /api/playlist")
            {
                _playlist = await reader.ReadToEndAsync();
                _restart.Release();
                await Reply(c, 200, "{}");
            }
            else if (route == "GET /api/media")
            {
                string list;
                lock (_lock) list = new JsonArray([.. _media.Select(m => m.DeepClone())]).ToJsonString();
                await Reply(c, 200, list);
            }
            else if (route == "POST /api/media") await Reply(c, 200, await Store(req));
            else if (route.StartsWith("DELETE /api/media/"))
            {
                var m = Find(path["/api/media/".Length..]);
                if (m == null) { await Reply(c, 404, Error("Medium nicht gefunden")); return; }
                lock (_lock) _media.Remove(m);
                File.Delete(FileOf(m));
                await Reply(c, 200, "{}");
            }
            else if (route == "GET /api/settings") await Reply(c, 200, _settings);
            else if (route == "PUT /api/settings")
            {
                _settings = await reader.ReadToEndAsync();
                await Reply(c, 200, "{}");
            }
            else if (route == "PUT /api/alert")
            {
                var a = JsonNode.Parse(await reader.ReadToEndAsync())!;
                _alert = (string?)a["text"] ?? "";
                _alertUntil = DateTime.Now.AddMinutes((int?)a["minutes"] ?? 0);
                Console.WriteLine($"Meldung bis {_alertUntil:HH:mm}: {_alert}");
                await Reply(c, 200, "{}");
            }
            else if (route == "DELETE /api/alert")
            {
                _alert = null;
                Console.WriteLine("Meldung beendet.");
                await Reply(c, 200, "{}");
            }
            else if (route == "POST /api/reload")
            {
                _restart.Release();
                await Reply(c, 200, "{}");
            }
            else if (route == "GET /api/playlog")
            {
                string csv;
                lock (_lock) csv = _log.ToString();
                await Reply(c, 200, csv, "text/csv");
            }
            else await Reply(c, 404, Error("Unbekannter Aufruf: " + route));
        }
        catch (Exception ex)
        {
            try { await Reply(c, 500, Error(ex.Message)); } catch { }
        }
    }

    async Task<string> Store(HttpListenerRequest req)
    {
        var name = req.QueryString["name"] ?? "datei";
        var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        var type = ext switch
        {
            "jpg" or "jpeg" or "png" or "gif" or "webp" or "bmp" => "image",
            "mp4" or "m4v" or "mov" or "webm" or "mkv" => "video",
            "pdf" => "pdf",
            _ => throw new InvalidOperationException("Dateityp nicht unterstützt: " + name),
        };
        var m = new JsonObject { ["id"] = Guid.NewGuid().ToString("N")[..12], ["name"] = name, ["type"] = type, ["ext"] = ext };
        await using (var fs = File.Create(FileOf(m))) await req.InputStream.CopyToAsync(fs);
        lock (_lock) _media.Add(m);
        return m.ToJsonString();
    }

    JsonObject? Find(string id)
    {
        lock (_lock) return _media.FirstOrDefault(m => (string?)m["id"] == id);
    }

    string FileOf(JsonObject m) => Path.Combine(_dir, $"{m["id"]}.{m["ext"]}");

    static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();

    static Task Reply(HttpListenerContext c, int code, string body, string type = "application/json")
        => Reply(c, code, Encoding.UTF8.GetBytes(body), type + "; charset=utf-8");

    static async Task Reply(HttpListenerContext c, int code, byte[] body, string type)
    {
        c.Response.StatusCode = code;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = body.Length;
        await c.Response.OutputStream.WriteAsync(body);
        c.Response.Close();
    }
}
