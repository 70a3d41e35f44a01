/*
 * Manages playlists stored as JSON files in a per-user folder under application data. The list
 * shows one Entry per file that can be read and parsed. Saving writes the current items to a named
 * file, and loading reads a file back and reconnects its media to the connected device by id or by
 * name. Export and Import copy files out of and into the folder. Every action that changes the
 * folder calls Reload, and a loaded playlist is handed back through Result while _current is never
 * modified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace DsController
{
    public partial class LibraryDialog : Window
    {
        private readonly List<PlaylistItem> _current;
        private readonly List<MediaInfo> _media;
        /// <summary>
        /// Set only by a successful Load_Click; stays null otherwise.
        /// </summary>
        public List<PlaylistItem> Result { get; private set; }

        public static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DsController", "playlists");

        public LibraryDialog(List<PlaylistItem> current, List<MediaInfo> media)
        {
            InitializeComponent();
            _current = current; _media = media;
            // Creating the folder first keeps Directory.GetFiles in Reload from failing on a first
            // run.
            Directory.CreateDirectory(Folder);
            Reload();
        }

        private void Reload()
        {
            var list = new List<Entry>();
            foreach (var file in Directory.GetFiles(Folder, "*.json"))
            {
                // Files that cannot be read or parsed are skipped without notice. A file whose
                // JSON is null or has no Items is listed with Count 0.
                try
                {
                    var pl = JsonSerializer.Deserialize<Playlist>(File.ReadAllText(file), J.Opt);
                    list.Add(new Entry
                    {
                        Path = file,
                        Name = Path.GetFileNameWithoutExtension(file),
                        Count = pl?.Items?.Count ?? 0,
                        Saved = File.GetLastWriteTime(file).ToString("dd.MM.yyyy HH:mm"),
                    });
                }
                catch { }
            }
            // The list is ordered by Name using the default culture-sensitive string comparison.
            LvLib.ItemsSource = list.OrderBy(e => e.Name).ToList();
        }

        /// <summary>
        /// Each character invalid in a file name becomes '_', then the result is trimmed. For
        /// example, "A/B " becomes "A_B". A name of only spaces becomes empty, and Save_Click then
        /// stops.
        /// </summary>
        private static string SafeName(string n)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n.Trim();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var dlg = PickDialog.Ask(this, "Playlist speichern", "Name der Playlist:",
                "Playlist " + DateTime.Now.ToString("dd.MM.yyyy"), "Speichern");
            if (dlg.ShowDialog() != true) return;
            var name = SafeName(dlg.Input);
            if (name.Length == 0) return;
            var file = Path.Combine(Folder, name + ".json");
            if (File.Exists(file) &&
                MessageBox.Show(this, "„" + name + "“ existiert bereits. Überschreiben?", "Speichern",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var items = J.Clone(_current);
            // Each item with a MediaId gets the current media name stored with it. Load_Click can
            // then match it by name on a device where the id differs. If the id is not found in
            // _media, the existing MediaName is kept.
            foreach (var it in items)
            {
                if (it.MediaId != null)
                    it.MediaName = _media.FirstOrDefault(m => m.Id == it.MediaId)?.Name ?? it.MediaName;
            }
            File.WriteAllText(file, JsonSerializer.Serialize(new Playlist { Items = items }, J.Opt));
            Reload();
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            if (LvLib.SelectedItem is not Entry sel) return;
            try
            {
                // JSON that is null yields an empty Playlist. Read or parse errors land in the
                // catch, which shows the message and keeps the dialog open.
                var pl = JsonSerializer.Deserialize<Playlist>(File.ReadAllText(sel.Path), J.Opt) ?? new Playlist();
                int missing = 0;
                foreach (var it in pl.Items)
                {
                    // Only image, video and pdf items are checked. If their id is unknown, the
                    // first medium with the same name supplies a new id. Items with no match are
                    // counted but still returned unchanged.
                    if ((it.Type is "image" or "video" or "pdf") && !_media.Any(m => m.Id == it.MediaId))
                    {
                        var byName = _media.FirstOrDefault(m => m.Name == it.MediaName);
                        if (byName != null) it.MediaId = byName.Id;
                        else missing++;
                    }
                }
                if (missing > 0)
                    MessageBox.Show(this, $"{missing} Medium/Medien dieser Playlist sind auf dem verbundenen Gerät nicht vorhanden. " +
                        "Diese Einträge werden mit „⚠ Medium fehlt“ markiert.", "Hinweis");
                // The loaded list itself becomes Result; the caller decides what to do with it.
                Result = pl.Items;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Laden fehlgeschlagen: " + ex.Message);
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (LvLib.SelectedItem is not Entry sel) return;
            if (MessageBox.Show(this, "„" + sel.Name + "“ löschen?", "Löschen", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            File.Delete(sel.Path);
            Reload();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (LvLib.SelectedItem is not Entry sel)
            {
                MessageBox.Show(this, "Bitte zuerst eine Playlist auswählen.");
                return;
            }
            var dlg = new SaveFileDialog { FileName = sel.Name + ".json", Filter = "Playlist (*.json)|*.json" };
            // Copies with overwrite set, so the file chosen in the save dialog is replaced.
            if (dlg.ShowDialog(this) == true) File.Copy(sel.Path, dlg.FileName, true);
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Playlist (*.json)|*.json", Multiselect = true };
            if (dlg.ShowDialog(this) != true) return;
            foreach (var file in dlg.FileNames)
            {
                try
                {
                    // Deserializing first rejects files without an Items list. Each file has its
                    // own try, so one bad file reports its error and the loop continues with the
                    // rest.
                    if (JsonSerializer.Deserialize<Playlist>(File.ReadAllText(file), J.Opt)?.Items == null)
                        throw new Exception("keine Playlist-Datei");
                    // The original file name is kept, so the list shows it without its extension.
                    var target = Path.Combine(Folder, Path.GetFileName(file));
                    if (File.Exists(target) &&
                        MessageBox.Show(this, "„" + Path.GetFileNameWithoutExtension(file) + "“ existiert bereits. Überschreiben?", "Import",
                            MessageBoxButton.YesNo) != MessageBoxResult.Yes) continue;
                    File.Copy(file, target, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Path.GetFileName(file) + ": " + ex.Message, "Import");
                }
            }
            Reload();
        }

        /// <summary>
        /// One row of the list. Saved holds the file's last write time, already formatted as text
        /// for display.
        /// </summary>
        public class Entry { public string Path { get; init; } public string Name { get; init; }
                             public int Count { get; init; } public string Saved { get; init; } }
    }
}
