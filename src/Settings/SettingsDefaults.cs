/*
 * Default values of the measuring dialog, part of the shared settings.
 */
using System.ComponentModel;

namespace MeasPoints.Settings
{
    /// <summary>Implicitní hodnoty dialogu (sdílené nastavení).</summary>
    public class SettingsDefaults
    {
        /// <summary>
        /// The DisplayName text labels each row in the settings dialog's property grid, and
        /// PropertySort.NoSort keeps the rows in this declaration order. A value missing from a
        /// saved XML file keeps its initializer here, because the serializer sets only the elements
        /// it reads.
        /// </summary>
        [DisplayName("Nájezd [mm]")] public double ApproachDistance { get; set; } = 2;
        [DisplayName("Průhlednost náhledu [%]")] public int PreviewTransparency { get; set; } = 40;
        [DisplayName("Preferovaný UCS (část názvu)")] public string UcsNameFilter { get; set; } = "";
        [DisplayName("Bezpečná Z nad dílem [mm]")] public double ZClearOffset { get; set; } = 10;
        [DisplayName("Bezpečná vzdálenost [mm]")] public double SafetyDistance { get; set; } = 1;
        [DisplayName("Preset – odsazení od hrany [mm]")] public double PresetEdgeOffset { get; set; } = 5;
        [DisplayName("Preset – hloubka [mm]")] public double PresetDepth { get; set; } = 3;
        /// <summary>
        /// Feed's label gives no unit, unlike the millimetre entries above.
        /// </summary>
        [DisplayName("Posuv")] public double Feed { get; set; } = 500;
    }
}
