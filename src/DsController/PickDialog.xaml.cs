/*
 * One window in two modes: Choose shows a list with its first entry preselected, Ask shows
 * editable text instead. OK stores the selection in Choice and sets DialogResult, which closes a
 * window opened with ShowDialog.
 */
using System.Windows;

namespace DsController;

/// <summary>Kleiner Auswahl- bzw. Eingabedialog: einen Eintrag aus einer Liste wählen oder einen Text eingeben.</summary>
public partial class PickDialog : Window
{
    /// <summary>Der gewählte Eintrag (nach OK).</summary>
    public object? Choice { get; private set; }

    /// <summary>Der eingegebene Text (nach OK).</summary>
    public string Input => TbInput.Text;

    private PickDialog(Window owner, string title, string prompt, string okText)
    {
        InitializeComponent();
        Owner = owner;
        Title = title;
        TxtPrompt.Text = prompt;
        BtnOk.Content = okText;
    }

    public static PickDialog Choose(Window owner, string title, string prompt, IEnumerable<object> items, string okText, string hint)
    {
        var dlg = new PickDialog(owner, title, prompt, okText);
        dlg.LbItems.ItemsSource = items;
        dlg.LbItems.SelectedIndex = 0;
        dlg.TbInput.Visibility = Visibility.Collapsed;
        dlg.TxtHint.Text = hint;
        return dlg;
    }

    public static PickDialog Ask(Window owner, string title, string prompt, string text, string okText)
    {
        var dlg = new PickDialog(owner, title, prompt, okText);
        dlg.LbItems.Visibility = Visibility.Collapsed;
        dlg.TxtHint.Visibility = Visibility.Collapsed;
        dlg.TbInput.Text = text;
        // Focus waits for Loaded because the text box cannot take focus before the window is
        // shown; selecting all lets typing replace the preset text.
        dlg.Loaded += (_, _) => { dlg.TbInput.Focus(); dlg.TbInput.SelectAll(); };
        return dlg;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the dialog open when the list is shown but nothing is selected, as with an empty
        // item list; in Ask mode the list is hidden, so the check is skipped.
        if (LbItems.IsVisible && LbItems.SelectedItem == null) return;
        Choice = LbItems.SelectedItem;
        DialogResult = true;
    }
}
