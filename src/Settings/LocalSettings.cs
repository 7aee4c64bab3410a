/*
 * Settings of one workstation, kept in the user's application-data folder: the debug log switch
 * and the path of the shared settings file.
 */
namespace MeasPoints.Settings
{
    /// <summary>Lokální nastavení uživatele (Debug, cesta ke sdílenému nastavení).</summary>
    public class LocalSettings
    {
        public bool Debug { get; set; }
        public string SharedSettingsPath { get; set; }
    }
}
