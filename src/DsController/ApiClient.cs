/*
 * HTTP client for one device's REST API, plus UDP discovery of devices. Each instance is bound to
 * one DeviceEntry; every call builds its request with Req, which adds the key header, and sends it
 * through Send, which returns the body or throws on a non-success status. Bodies are read and
 * written as JSON with J.Opt, except in Rename. Discover is static and needs no device.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DsController;

public class ApiClient
{
    public DeviceEntry Device { get; }
    /// <summary>
    /// Each instance owns its own HttpClient; the 30-minute timeout leaves room for large uploads,
    /// and GetStatus shortens its own wait with a token.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public ApiClient(DeviceEntry device) { Device = device; }

    public string BaseUrl => $"http://{Device.Host}:{Device.Port}";
    public string MediaUrl(MediaInfo m) => $"{BaseUrl}/media/{m.Id}.{m.Ext}";

    /// <summary>
    /// A null device key is sent as an empty X-Api-Key header.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod method, string path, HttpContent? content = null)
        => new(method, BaseUrl + path) { Content = content, Headers = { { "X-Api-Key", Device.Key ?? "" } } };

    /// <summary>
    /// The body is read even on failure; if it is JSON with an "error" string, that text is used,
    /// otherwise the raw body, e.g. 404 with {"error":"x"} becomes "Gerät antwortet mit 404: x".
    /// </summary>
    private async Task<string> Send(HttpRequestMessage r, CancellationToken ct = default)
    {
        using var resp = await _http.SendAsync(r, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = body;
            try { err = JsonDocument.Parse(body).RootElement.GetProperty("error").GetString(); } catch { }
            throw new Exception($"Gerät antwortet mit {(int)resp.StatusCode}: {err}");
        }
        return body;
    }

    public async Task<DeviceStatus?> GetStatus()
    {
        // Status requests give up after six seconds, so polling an unreachable device fails
        // quickly.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        return JsonSerializer.Deserialize<DeviceStatus>(await Send(Req(HttpMethod.Get, "/api/status"), cts.Token), J.Opt);
    }

    public async Task<Playlist?> GetPlaylist()
        => JsonSerializer.Deserialize<Playlist>(await Send(Req(HttpMethod.Get, "/api/playlist")), J.Opt);

    public async Task PutPlaylist(Playlist p)
        => await Send(Req(HttpMethod.Put, "/api/playlist",
            new StringContent(JsonSerializer.Serialize(p, J.Opt), Encoding.UTF8, "application/json")));

    /// <summary>
    /// A JSON "null" body would still come back as null despite the non-null return type.
    /// </summary>
    public async Task<List<MediaInfo>> GetMedia()
        => JsonSerializer.Deserialize<List<MediaInfo>>(await Send(Req(HttpMethod.Get, "/api/media")), J.Opt)!;

    /// <summary>
    /// The file is streamed as octet-stream with an explicit length; the escaped file name goes in
    /// the query string, and the device's reply is returned as the new MediaInfo.
    /// </summary>
    public async Task<MediaInfo> Upload(string path)
    {
        using var fs = File.OpenRead(path);
        var c = new StreamContent(fs);
        c.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        c.Headers.ContentLength = fs.Length;
        var name = "?name=" + Uri.EscapeDataString(Path.GetFileName(path));
        return JsonSerializer.Deserialize<MediaInfo>(await Send(Req(HttpMethod.Post, "/api/media" + name, c)), J.Opt)!;
    }

    public async Task DeleteMedia(string id) => await Send(Req(HttpMethod.Delete, "/api/media/" + id));

    /// <summary>
    /// Serialized without J.Opt, so the body is exactly {"name":...}.
    /// </summary>
    public async Task Rename(string name) => await Send(Req(HttpMethod.Put, "/api/device",
        new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json")));

    private static StringContent Json(object o) => new(JsonSerializer.Serialize(o, J.Opt), Encoding.UTF8, "application/json");

    /// <summary>
    /// A "null" body yields default settings instead of null.
    /// </summary>
    public async Task<DeviceSettings> GetSettings()
        => JsonSerializer.Deserialize<DeviceSettings>(await Send(Req(HttpMethod.Get, "/api/settings")), J.Opt) ?? new();

    public async Task PutSettings(DeviceSettings s) => await Send(Req(HttpMethod.Put, "/api/settings", Json(s)));

    public async Task PutAlert(AlertMessage a) => await Send(Req(HttpMethod.Put, "/api/alert", Json(a)));

    public async Task ClearAlert() => await Send(Req(HttpMethod.Delete, "/api/alert"));

    /// <summary>
    /// The reload request carries an empty JSON object "{}".
    /// </summary>
    public async Task Reload() => await Send(Req(HttpMethod.Post, "/api/reload", Json(new { })));

    /// <summary>Der Einsatzbericht des Geräts als Rohtext.</summary>
    public async Task<string> GetPlaylog() => await Send(Req(HttpMethod.Get, "/api/playlog"));

    public async Task Download(MediaInfo m, string path)
    {
        // Headers-only completion lets the body stream straight into the file; on a non-success
        // status the exception comes before the file is created.
        using var resp = await _http.GetAsync(MediaUrl(m), HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        using var fs = File.Create(path);
        await resp.Content.CopyToAsync(fs);
    }

    /// <summary>Sendet eine Suchanfrage per UDP-Broadcast und sammelt die Antworten der Geräte ein.</summary>
    public static async Task<List<DeviceEntry>> Discover(System.Net.IPAddress? address = null)
    {
        // Sends "DS_DISCOVER" to UDP port 8081, by default as a broadcast, and collects replies
        // for two seconds; each reply must be JSON with "name" and "port", and the host is the
        // sender's address. Repeated replies are added again.
        var found = new List<DeviceEntry>();
        using var udp = new UdpClient { EnableBroadcast = true };
        var req = Encoding.ASCII.GetBytes("DS_DISCOVER");
        await udp.SendAsync(req, req.Length, new System.Net.IPEndPoint(address ?? System.Net.IPAddress.Broadcast, 8081));
        var until = DateTime.UtcNow.AddSeconds(2);
        while (DateTime.UtcNow < until)
        {
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) break;
            var recv = udp.ReceiveAsync();
            // If the delay finishes first, the pending receive is abandoned and collection ends.
            if (await Task.WhenAny(recv, Task.Delay(left)) != recv) break;
            try
            {
                // The receive has completed, so Result doesn't block; a failed receive throws here
                // and is skipped by the catch.
                var r = recv.Result;
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(r.Buffer));
                found.Add(new DeviceEntry { Name = doc.RootElement.GetProperty("name").GetString()!,
                    Host = r.RemoteEndPoint.Address.ToString(),
                    Port = doc.RootElement.GetProperty("port").GetInt32() });
            }
            catch { /* Empfangsfehler oder ungültige Antwort → überspringen */ }
        }
        return found;
    }
}
