using Madrasati.Data;

namespace Madrasati.WPF.Helpers;

public static class AppDiagnostics
{
    /// <summary>
    /// %LOCALAPPDATA%/Madrasati, the folder that also holds the databases and the logs.
    /// </summary>
    public static string AppDataFolder => AcademicYearDatabaseManager.GetAppDataFolder();
}
