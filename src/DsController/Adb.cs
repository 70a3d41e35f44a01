/*
 * Locates adb.exe and the player APK by returning the first existing path from an ordered
 * candidate list, or null if none exists, and runs external processes. Exec starts a process,
 * collects its standard output and standard error into one text and stops waiting after a timeout.
 * Run is Exec for the adb path. StartServer launches "adb start-server" and gives it at most 20
 * seconds, ignoring failures.
 */
using System.Diagnostics;
using System.IO;

namespace DsController;

/// <summary>Findet adb.exe und führt es aus.</summary>
public static class Adb
{
    /// <summary>adb.exe suchen: zuerst in den Ordnern aus PATH, danach an bekannten Orten
    /// (WinGet-Paket, Android-SDK, platform-tools im Programmordner).</summary>
    public static string? Find()
    {
        // Candidate order is the search priority: FirstOrDefault returns the first existing file,
        // so any PATH folder wins over the fixed locations added afterwards.
        var candidates = new List<string>();
        // A missing PATH becomes an empty string and adds nothing; entries are split on ';' only
        // and trimmed before adb.exe is appended.
        foreach (var p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(p.Trim(), "adb.exe"));
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // WinGet-Paket
        try
        {
            // Any error while listing this folder is swallowed, so the remaining candidates are
            // still checked.
            var winget = Path.Combine(local, "Microsoft", "WinGet", "Packages");
            if (Directory.Exists(winget))
                foreach (var d in Directory.GetDirectories(winget, "Google.PlatformTools*"))
                    candidates.Add(Path.Combine(d, "platform-tools", "adb.exe"));
        }
        catch { }
        candidates.Add(Path.Combine(local, "Android", "Sdk", "platform-tools", "adb.exe"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "platform-tools", "adb.exe"));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Die App-Datei: liegt im FireTV-Ordner des Programms, direkt im Programmordner
    /// oder im Ordner darüber.</summary>
    public static string? ApkPath()
    {
        var basedir = AppContext.BaseDirectory;
        // The FireTV subfolder is checked first, then the program folder, then its parent; the
        // result is null if none of the three files exists.
        return new[]
        {
            Path.Combine(basedir, "FireTV", "DsPlayer.apk"),
            Path.Combine(basedir, "DsPlayer.apk"),
            Path.GetFullPath(Path.Combine(basedir, "..", "DsPlayer.apk")),
        }.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Returns the exit code and the trimmed combined output, or -1 with the output so far plus a
    /// timeout note if the process runs longer than timeoutMs.
    /// </summary>
    public static async Task<(int code, string output)> Exec(string exe, string args, int timeoutMs = 60000)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        using var p = new Process { StartInfo = psi };
        var sb = new System.Text.StringBuilder();
        // The handlers can run concurrently on pool threads, so every access to the shared builder
        // is locked; a null Data marks the end of a stream and is skipped.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        p.Start();
        // Both streams are read asynchronously after Start; reading them keeps the child from
        // stalling on a full output pipe.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        using var cts = new CancellationTokenSource(timeoutMs);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            // Integer division truncates the seconds: 60000 ms gives "60 s", 1500 ms gives "1 s".
            lock (sb) sb.AppendLine($"(Zeitüberschreitung nach {timeoutMs / 1000} s)");
            return (-1, sb.ToString().Trim());
        }
        lock (sb) return (p.ExitCode, sb.ToString().Trim());
    }

    /// <summary>
    /// Output is not redirected; on timeout or any other error the wait simply ends without killing
    /// the process.
    /// </summary>
    public static async Task StartServer(string adb)
    {
        // Höchstens 20 s auf den Start des Servers warten.
        var psi = new ProcessStartInfo(adb, "start-server") { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        using var cts = new CancellationTokenSource(20000);
        try { await p.WaitForExitAsync(cts.Token); } catch { }
    }

    public static Task<(int code, string output)> Run(string adb, string args, int timeoutMs = 60000)
        => Exec(adb, args, timeoutMs);
}
