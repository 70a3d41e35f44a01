using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace DsController;

/// <summary>Helpers for the Mon–Sun day-checkbox rows (7 CheckBoxes with Tag 0–6, Monday=0) and for validating
/// HH:mm times in text boxes — shared by the daily macro, open macros, the device action and warm-up settings.</summary>
public static class DaysUi
{
    public static void Set(Panel p, IEnumerable<int>? days)
    {
        // Every box is checked when the list is null or empty. Each CheckBox Tag must be a numeric
        // string, or int.Parse throws.
        var set = days?.ToHashSet() ?? new();            // empty/null = every day
        foreach (var cb in p.Children.OfType<CheckBox>())
            cb.IsChecked = set.Count == 0 || set.Contains(int.Parse((string)cb.Tag));
    }
    /// <summary>
    /// Day numbers come back sorted, and all seven when every box is checked, so an empty list
    /// never round-trips.
    /// </summary>
    public static List<int> Get(Panel p) => p.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
                                             .Select(c => int.Parse((string)c.Tag)).OrderBy(d => d).ToList();

    /// <summary>
    /// Two-digit hours are required, so "9:30" fails.
    /// </summary>
    private static readonly Regex Time = new(@"^([01]\d|2[0-3]):[0-5]\d$");
    /// <summary>HH:mm (hours 00–23, minutes 00–59); with allow24 additionally exactly 24:00 (= midnight, for range ends).</summary>
    public static bool IsTime(string s, bool allow24 = false) => Time.IsMatch(s ?? "") || (allow24 && s == "24:00");
}
