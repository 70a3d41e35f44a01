/*
 * Shows a license status dialog whose header color, texts and buttons depend on whether a premium
 * key is installed, a trial is running, or neither. Each edit of the key box revalidates it and
 * enables OK only for a premium result. OK checks the key again, saves it, records the premium
 * edition on Features and closes with a true dialog result.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DsController;

/// <summary>
/// Lizenz-/Status-Dialog: zeigt, ob Premium aktiv ist bzw. die Testphasen-Restzeit,
/// und erlaubt das Eingeben/Ersetzen des Schlüssels.
/// </summary>
public partial class LicenseDialog : Window
{
    /// <summary>
    /// atStartup only chooses the cancel button label, "Später" at startup and "Schließen"
    /// otherwise.
    /// </summary>
    public LicenseDialog(bool atStartup)
    {
        InitializeComponent();

        int left = Features.TrialDaysLeft;
        // An installed premium key takes precedence over a running trial, so the trial text is
        // never shown alongside it.
        if (Features.HasPremiumKey)
        {
            BdHead.Background = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09));
            TxtHead.Text = "★ Premium ist aktiviert";
            TxtSub.Text = "Vielen Dank! Alle Funktionen sind freigeschaltet. Hier können Sie bei Bedarf einen anderen Premium-Schlüssel eintragen.";
            PnlFeatures.Visibility = Visibility.Collapsed;
            BtnOk.Content = "Schlüssel ersetzen";
        }
        else if (Features.IsTrial)
        {
            BdHead.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x8A));
            // Only exactly one day takes the singular: left = 1 gives "noch 1 Tag", left = 5 gives
            // "noch 5 Tage".
            TxtHead.Text = $"Premium-Test: noch {left} {(left == 1 ? "Tag" : "Tage")}";
            TxtSub.Text = "Sie testen gerade alle Premium-Funktionen. Danach läuft der DS Controller als Standard-Version weiter – mit einem Premium-Schlüssel behalten Sie alle Funktionen.";
        }
        else
        {
            BdHead.Background = Brushes.SlateGray;
            TxtHead.Text = "Sie nutzen die Standard-Version";
            TxtSub.Text = "Die 30-tägige Testphase ist abgelaufen. Mit einem Premium-Schlüssel schalten Sie alle Funktionen wieder frei.";
        }

        TxtInstalled.Text = $"Installierter Schlüssel: {License.Normalize(License.LoadKey())} ({License.Label(Features.KeyEdition)})";
        BtnCancel.Content = atStartup ? "Später" : "Schließen";
        Loaded += (_, _) => TbKey.Focus();
    }

    private void Key_Changed(object sender, RoutedEventArgs e)
    {
        Edition edition = License.Check(TbKey.Text);
        // OK enablement is set before the empty check, so clearing the box also disables OK.
        BtnOk.IsEnabled = edition == Edition.Premium;
        if (string.IsNullOrWhiteSpace(TbKey.Text))
        {
            TxtResult.Text = "";
            return;
        }
        TxtResult.Text = edition switch
        {
            Edition.Premium => "✔ Gültiger Premium-Schlüssel",
            Edition.Standard => "Das ist ein Standard-Schlüssel – die Standard-Version ist bereits installiert. Bitte einen Premium-Schlüssel eingeben.",
            _ => "✖ Ungültiger Schlüssel",
        };
        TxtResult.Foreground = edition == Edition.Premium ? Brushes.SeaGreen : Brushes.Firebrick;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The click does nothing unless the text still validates as premium.
        if (License.Check(TbKey.Text) != Edition.Premium) return;
        try { License.SaveKey(TbKey.Text); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Lizenz konnte nicht gespeichert werden: " + ex.Message);
            return;
        }
        // The in-memory edition changes only after saving succeeded; on failure the dialog stays
        // open.
        Features.KeyEdition = Edition.Premium;
        DialogResult = true;
    }
}
