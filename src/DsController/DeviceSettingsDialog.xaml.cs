/*
 * Reads rotation and quiet-hours settings from a display through ApiClient, shows them for editing
 * and writes them back. The Loaded handler fetches the settings into _s and fills the controls.
 * Ok_Click validates the quiet-hours input, rebuilds _s from the controls and sends it with
 * PutSettings. The window closes only after that call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DsController
{
    // Geräteeinstellungen (Bildschirmdrehung + Stummphase) direkt am Display.
    public partial class DeviceSettingsDialog : Window
    {
        readonly ApiClient _api;
        DeviceSettings _s;

        public DeviceSettingsDialog(DeviceEntry device)
        {
            InitializeComponent();
            _api = new ApiClient(device);
            TxtDevice.Text = device.Name + " – Einstellungen werden geladen …";
            // Settings are loaded asynchronously once the window is shown. PnlAll and BtnOk are
            // switched on only after _s has been filled.
            Loaded += async (_, _) =>
            {
                try
                {
                    _s = await _api.GetSettings();
                    // The device may return no quiet-hours block, so an empty one is used in that
                    // case.
                    _s.Quiet ??= new QuietHours();

                    // Selects the item whose Tag text equals the rotation (rotation 90 matches Tag
                    // "90"), or the first item if none matches.
                    CbRotation.SelectedItem = CbRotation.Items.Cast<ComboBoxItem>()
                        .FirstOrDefault(i => (string)i.Tag == _s.Rotation.ToString()) ?? CbRotation.Items[0];

                    CkQuiet.IsChecked = _s.Quiet.Enabled;
                    DaysUi.Set(PnlDays, _s.Quiet.Days);
                    TbFrom.Text = _s.Quiet.From ?? "22:00";
                    TbTo.Text = _s.Quiet.To ?? "06:00";
                    // Called directly so that PnlQuiet's enabled state matches the loaded checkbox
                    // value.
                    Quiet_Toggled(null, null);

                    TxtDevice.Text = device.Name;
                    PnlAll.IsEnabled = true;
                    BtnOk.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    // On failure PnlAll and BtnOk are not enabled here, so nothing can be saved.
                    TxtDevice.Text = device.Name + ": nicht erreichbar (" + ex.Message + ")";
                }
            };
        }

        void Quiet_Toggled(object sender, RoutedEventArgs e)
        {
            PnlQuiet.IsEnabled = CkQuiet.IsChecked == true;
        }

        async void Ok_Click(object sender, RoutedEventArgs e)
        {
            bool quiet = CkQuiet.IsChecked == true;
            var days = DaysUi.Get(PnlDays);
            // Days and times are checked only when quiet hours are on.
            if (quiet)
            {
                if (days.Count == 0)
                {
                    MessageBox.Show(this, "Bitte mindestens einen Wochentag auswählen.");
                    return;
                }
                // Both times must pass IsTrue checks and must differ, since equal From and To
                // values are rejected.
                if (!DaysUi.IsTime(TbFrom.Text.Trim(), false) || !DaysUi.IsTime(TbTo.Text.Trim(), true) ||
                    TbFrom.Text.Trim() == TbTo.Text.Trim())
                {
                    MessageBox.Show(this, "Bitte „Von“ und „Bis“ als unterschiedliche Uhrzeiten im Format HH:mm angeben.");
                    return;
                }
            }
            _s.Rotation = int.Parse((string)((ComboBoxItem)CbRotation.SelectedItem).Tag);
            // From and To are sent even when quiet hours are off, and in that case they are not
            // validated.
            _s.Quiet = new QuietHours
            {
                Enabled = quiet,
                Days = days.Count == 7 ? new List<int>() : days, // leer = tägl. (Geräteformat)
                From = TbFrom.Text.Trim(),
                To = TbTo.Text.Trim(),
            };
            // The whole window is locked during the request and unlocked again only if saving
            // fails.
            IsEnabled = false;
            try
            {
                await _api.PutSettings(_s);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Speichern fehlgeschlagen: " + ex.Message);
                IsEnabled = true;
            }
        }
    }
}
