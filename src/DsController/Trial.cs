using System.IO;
using Microsoft.Win32;

namespace DsController;

/// <summary>30 days from the first start, tracked in two independent places — a plain file in AppData and a
/// HKCU registry value. To slow a customer down it stays on this level; it is no DRM. A "restart" carries
/// from both sources and the earliest date wins, so attempts to simply bump the system clock do not help (at
/// most an already earlier start is kept).</summary>
public static class Trial
{
    public const int Days = 30;
    private const string RegPath = @"Software\DsController";
    private const string Fmt = "yyyy-MM-dd";
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DsController", "trial.txt");

    private static DateTime? Parse(string? s) =>
        DateTime.TryParseExact((s ?? "").Trim(), Fmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Start date (created on first use) — earliest of the file, the registry and today; the
    /// result is written back to both so they stay in sync.</summary>
    public static DateTime Start()
    {
        DateTime? file = null, reg = null;
        // Unreadable or unparsable values become null and are ignored, so one damaged store falls
        // back to the other or to today.
        try { if (File.Exists(FilePath)) file = Parse(File.ReadAllText(FilePath)); } catch { }
        try { using var k = Registry.CurrentUser.OpenSubKey(RegPath); reg = Parse(k?.GetValue("TrialStart") as string); } catch { }
        // Today is always in the set, so Min is never null.
        var start = new[] { file, reg, DateTime.Today }.Where(d => d.HasValue).Min()!.Value;
        if (start > DateTime.Today) start = DateTime.Today;
        var iso = start.ToString(Fmt, System.Globalization.CultureInfo.InvariantCulture);
        // Each store is rewritten only when it differs from the result, which also restores a
        // deleted or changed copy.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); if (file != start) File.WriteAllText(FilePath, iso); } catch { }
        try { if (reg != start) using (var k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue("TrialStart", iso); } catch { }
        return start;
    }

    /// <summary>
    /// Both dates are midnights, so the difference is whole days: a start 10 days ago leaves 20,
    /// and after 30 or more it stays 0.
    /// </summary>
    public static int DaysLeft() => Math.Max(0, Days - (int)(DateTime.Today - Start()).TotalDays);
}
