/*
 * Decides which premium functions are available. A premium key or remaining trial days make
 * IsPremium true, and Label turns this state into display text. Require lets callers check the
 * state and show a notice when a feature is refused.
 */
using System;
using System.Windows;

namespace DsController
{
    // Zwei Ausgaben: Standard und Premium. Funktionsfreigabe ueber Lizenzschluessel.
    public static class Features
    {
        public static int TrialDaysLeft { get; set; }

        public static bool HasPremiumKey => KeyEdition == Edition.Premium;

        // Testphase: solange noch Testtage uebrig sind, sind die
        // Premium-Funktionen voll nutzbar - danach auf Standard zurueck.
        public static bool IsTrial => !HasPremiumKey && TrialDaysLeft > 0;

        /// <summary>
        /// Stays true during the trial even without a key.
        /// </summary>
        public static bool IsPremium => HasPremiumKey || IsTrial;

        /// <summary>
        /// Without a set key, only the Standard edition applies.
        /// </summary>
        public static Edition KeyEdition { get; set; } = Edition.Standard;

        /// <summary>
        /// With TrialDaysLeft at 1 and no key, this gives "Premium-Test (noch 1 Tag)".
        /// </summary>
        public static string Label =>
            HasPremiumKey ? "Premium" : IsTrial ? $"Premium-Test (noch {TrialDaysLeft} {(TrialDaysLeft == 1 ? "Tag" : "Tage")})" : "Standard";

        /// <summary>
        /// Returns true at once if premium is active. Otherwise it shows a notice, owned by the
        /// given window if there is one, and returns false.
        /// </summary>
        public static bool Require(string feature, Window owner = null)
        {
            if (IsPremium) return true;
            string msg = "„" + feature + "“ ist in der Premium-Version enthalten.\n\n" +
                         "Ihre 30-tägige Testphase ist abgelaufen. Einen Premium-Schlüssel können Sie " +
                         "oben rechts über „Lizenz…“ eingeben.";
            if (owner != null)
                MessageBox.Show(owner, msg, "Premium-Funktion", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(msg, "Premium-Funktion", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }
}
