using System.Runtime.CompilerServices;

namespace DsController.Tests;

static class Setup
{
    /// <summary>ApplicationData (unter Linux XDG_CONFIG_HOME) zeigt auf einen temporären Ordner:
    /// kein Test berührt die Dateien des Benutzers.</summary>
    [ModuleInitializer]
    internal static void AppDataInTemp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dscontroller-tests").FullName);
        Directory.CreateDirectory(AppFile(""));
    }

    public static string AppFile(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DsController", name);
}
