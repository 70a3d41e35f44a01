/*
 * At startup the license and trial values are stored in Features before the main window is
 * created. A "--setup" argument, in any letter case, sets OpenSetupOnStart.
 */
using System.Windows;

namespace DsController;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Features.KeyEdition = License.Check(License.EnsureKey());
        Features.TrialDaysLeft = Trial.DaysLeft();
        var w = new MainWindow { OpenSetupOnStart = e.Args.Any(
            a => a.Equals("--setup", StringComparison.OrdinalIgnoreCase)) };
        MainWindow = w;
        w.Show();
    }
}
