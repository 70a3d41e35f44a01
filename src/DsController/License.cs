using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DsController
{
    /// <summary>
    /// Freischalt-Schlüssel. Format:  NNNN-NNNN-NNNN-PPP
    ///   NNNN  zufällig gewählte Ziffern
    ///   PPP   dreistellige Schlüssel-Prüfsumme:
    ///         Ziffernsumme der ersten zwölf Ziffern
    ///         + (500, wenn PREMIUM freigeschaltet ist)
    /// </summary>
    public static class License
    {
        public const int PremiumOffset = 500;
        /// <summary>
        /// Its first twelve digits sum to 2+2+6+1 = 11, so checksum 011 makes it a Standard key.
        /// </summary>
        public const string DefaultStandardKey = "2026-0001-0000-011";

        static readonly Regex Pattern = new Regex(@"^\d{4}-\d{4}-\d{4}-\d{3}$");

        public static string Normalize(string key) => (key ?? "").Trim().Replace(" ", "");

        /// <summary>Gibt die Edition zurück, die der Schlüssel freischaltet, sonst None.</summary>
        public static Edition Check(string key)
        {
            key = Normalize(key);
            if (!Pattern.IsMatch(key)) return Edition.None;
            var digits = key.Replace("-", "");
            // Twelve digits sum to 0–108, so Standard checksums lie in 000–108 and Premium in
            // 500–608; the ranges never overlap, so a key unlocks at most one edition.
            int a = digits.Take(12).Sum(c => c - '0');
            int c = int.Parse(digits.Substring(12, 3));
            if (c == a) return Edition.Standard;
            if (c == a + PremiumOffset) return Edition.Premium;
            return Edition.None;
        }

        /// <summary>Erzeugt einen neuen Schlüssel für die angegebene Edition.</summary>
        public static string Generate(Edition edition, Random rnd = null)
        {
            if (edition == Edition.None) throw new ArgumentException("Edition fehlt", nameof(edition));
            rnd ??= Random.Shared;
            int[] z = new int[12];
            for (int i = 0; i < z.Length; i++) z[i] = rnd.Next(10);
            int c = z.Sum() + (edition == Edition.Premium ? PremiumOffset : 0);
            var digits = string.Concat(z);
            // The 000 format pads the checksum to three digits, e.g. 7 becomes "007"; the largest
            // value, 608, still fits the pattern.
            return $"{digits.Substring(0, 4)}-{digits.Substring(4, 4)}-{digits.Substring(8, 4)}-{c:000}";
        }

        public static string Label(Edition e) => e switch
        {
            Edition.Standard => "Standard",
            Edition.Premium => "Premium",
            _ => "keine gültige Lizenz",
        };

        public static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DsController", "license.txt");

        public static string LoadKey()
        {
            // Read errors yield an empty key, which Check rejects as None.
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : ""; }
            catch { return ""; }
        }

        public static void SaveKey(string key)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Normalize(key));
        }

        /// <summary>
        /// Stellt sicher, dass eine gültige Lizenz vorhanden ist.
        /// Ist kein gültiger Schlüssel hinterlegt, wird der fest vergebene
        /// Standard-Schlüssel eingetragen. Ein gültiger Schlüssel bleibt unangetastet.
        /// </summary>
        public static string EnsureKey()
        {
            var k = LoadKey();
            if (Check(k) != Edition.None) return Normalize(k);
            // A failed write is ignored so the default key is still returned and used for this
            // run.
            try { SaveKey(DefaultStandardKey); } catch { }
            return DefaultStandardKey;
        }
    }
}
