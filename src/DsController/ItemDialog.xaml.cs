/*
 * Edits one playlist item in a modal window. The constructor copies the item's fields into the
 * controls and picks which panels to show from the item's Type string. Ok_Click checks the inputs
 * and writes them back into the same item object, then sets DialogResult. The item is changed only
 * at the end of a successful Ok_Click, so cancelling or failing a check leaves it as it was.
 * Dashboard edits are kept in _layout and reach the item only on OK.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace DsController
{
    public partial class ItemDialog : Window
    {
        private readonly PlaylistItem _it;
        private readonly List<MediaInfo> _media;
        private readonly ApiClient _api;
        private DashLayout _layout;

        public ItemDialog(PlaylistItem it, List<MediaInfo> media, ApiClient api)
        {
            InitializeComponent();
            _it = it; _media = media; _api = api;
            // A missing layout stays null here, so UpdateDashText shows 0 and EditLayout_Click
            // starts from a new DashLayout.
            _layout = it.Layout != null ? J.Clone(it.Layout) : null;
            TbTitle.Text = it.Title;
            TbDuration.Text = it.Duration.ToString();
            CbEnabled.IsChecked = it.Enabled;
            TbText.Text = it.Text ?? "";
            TbBg.Text = it.Bg ?? "#0F172A";
            TbFg.Text = it.Fg ?? "#FFFFFF";
            TbSize.Text = it.FontSize.ToString();
            PnlText.Visibility = it.Type == "text" ? Visibility.Visible : Visibility.Collapsed;
            PnlDash.Visibility = it.Type == "dashboard" ? Visibility.Visible : Visibility.Collapsed;
            // Video items hide the duration field, and Ok_Click keeps their stored Duration.
            PnlDuration.Visibility = it.Type == "video" ? Visibility.Collapsed : Visibility.Visible;
            if (it.Type == "pdf") LblDuration.Text = "Anzeigedauer pro Seite (Sekunden)";
            UpdateDashText();
            // ---- Zeitsteuerung
            var sc = it.Schedule;
            CkSchedule.IsChecked = sc != null;
            DaysUi.Set(PnlDays, sc?.Days);
            TbFrom.Text = sc?.From ?? ""; TbTo.Text = sc?.To ?? "";
            DpStart.SelectedDate = ParseDate(sc?.StartDate);
            DpEnd.SelectedDate = ParseDate(sc?.EndDate);
            // Called with null arguments so PnlSchedule's enabled state matches the checkbox as
            // loaded.
            Schedule_Toggled(null, null);
        }

        /// <summary>
        /// Accepts only the exact yyyy-MM-dd shape in invariant culture. Null, empty or any other
        /// shape gives null, so the DatePicker shows no date.
        /// </summary>
        private static DateTime? ParseDate(string iso) =>
            DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d : null;

        private void Schedule_Toggled(object sender, RoutedEventArgs e)
        {
            PnlSchedule.IsEnabled = CkSchedule.IsChecked == true;
        }

        private void UpdateDashText()
        {
            TxtDash.Text = $"{_layout?.Widgets.Count ?? 0} Elemente im Layout";
        }

        private void EditLayout_Click(object sender, RoutedEventArgs e)
        {
            // The editor result replaces _layout only when it returns true; a cancelled editor
            // keeps the previous layout.
            var dlg = new DashboardEditor(_layout ?? new DashLayout(), _media, _api) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _layout = dlg.Result;
                UpdateDashText();
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Starts from the stored value so video items, whose field is hidden, keep it. For
            // other types TryParse overwrites it, and only 1 to 3600 passes: "0", "3601" or "abc"
            // stop the method before the item is touched.
            int duration = _it.Duration;
            if (_it.Type != "video" && (!int.TryParse(TbDuration.Text, out duration) || duration < 1 || duration > 3600))
            {
                MessageBox.Show("Die Anzeigedauer muss zwischen 1 und 3600 Sekunden liegen.");
                return;
            }
            // Same pattern for text items: font size must parse and lie between 1 and 50,
            // otherwise nothing is saved.
            double size = _it.FontSize;
            if (_it.Type == "text" && (!double.TryParse(TbSize.Text, out size) || size < 1 || size > 50))
            {
                MessageBox.Show("Die Schriftgröße muss zwischen 1 und 50 (% der Bildhöhe) liegen.");
                return;
            }

            // Stays null when scheduling is unchecked, so saving clears any schedule the item had.
            ItemSchedule schedule = null;
            if (CkSchedule.IsChecked == true)
            {
                var days = DaysUi.Get(PnlDays);
                var from = TbFrom.Text.Trim();
                var to = TbTo.Text.Trim();
                if (days.Count == 0) { MessageBox.Show("Bitte mindestens einen Wochentag auswählen."); return; }
                if (from.Length > 0 && !DaysUi.IsTime(from, false)) { MessageBox.Show("„Von“ bitte als HH:mm angeben, z. B. 08:30."); return; }
                if (to.Length > 0 && !DaysUi.IsTime(to, true)) { MessageBox.Show("„Bis“ bitte als HH:mm angeben, z. B. 17:00."); return; }
                // Equal times are rejected only when From is set; both empty passes.
                if (from.Length > 0 && from == to) { MessageBox.Show("„Von“ und „Bis“ dürfen nicht gleich sein."); return; }
                // Dates are compared only when both are chosen; either one alone is accepted.
                if (DpStart.SelectedDate is DateTime start && DpEnd.SelectedDate is DateTime end && end < start)
                {
                    MessageBox.Show("„Bis Datum“ liegt vor „Ab Datum“.");
                    return;
                }
                schedule = new ItemSchedule
                {
                    Days = days.Count == 7 ? new List<int>() : days,
                    From = from.Length > 0 ? from : null,
                    To = to.Length > 0 ? to : null,
                    StartDate = DpStart.SelectedDate?.ToString("yyyy-MM-dd"),
                    EndDate = DpEnd.SelectedDate?.ToString("yyyy-MM-dd"),
                };
            }

            // A blank or whitespace title becomes "Ohne Titel"; otherwise the trimmed text is
            // stored.
            _it.Title = string.IsNullOrWhiteSpace(TbTitle.Text) ? "Ohne Titel" : TbTitle.Text.Trim();
            _it.Duration = duration;
            _it.Enabled = CbEnabled.IsChecked == true;
            _it.Schedule = schedule;
            // Text, colours and size are written only for text items; other types keep their
            // existing values.
            if (_it.Type == "text")
            {
                _it.Text = TbText.Text;
                _it.Bg = TbBg.Text.Trim();
                _it.Fg = TbFg.Text.Trim();
                _it.FontSize = size;
            }
            // Dashboard items always leave with a non-null layout, even if none was ever edited.
            if (_it.Type == "dashboard") _it.Layout = _layout ?? new DashLayout();
            DialogResult = true;
        }
    }
}
