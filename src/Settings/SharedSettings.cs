/*
 * Settings shared by all workstations: probes, tolerances and dialog defaults, plus the rule that
 * picks a tolerance by face colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MeasPoints.Model;

namespace MeasPoints.Settings
{
    /// <summary>Sdílené nastavení (dotyky, tolerance, implicitní hodnoty).</summary>
    public class SharedSettings
    {
        public List<Probe> Probes { get; set; } = new List<Probe>();
        public List<ToleranceDef> Tolerances { get; set; } = new List<ToleranceDef>();
        public SettingsDefaults Defaults { get; set; } = new SettingsDefaults();

        /// <summary>
        /// Označení první tolerance, jejíž barva odpovídá barvě plochy; jinak první tolerance
        /// (null, když žádná není).
        /// </summary>
        public string ToleranceForColor(Color color)
        {
            string hex = ToHex(color);
            foreach (ToleranceDef t in Tolerances)
                if (string.Equals(t.Color?.Trim(), hex, StringComparison.OrdinalIgnoreCase)) return t.Label;
            return Tolerances.Count > 0 ? Tolerances[0].Label : null;
        }

        /// <summary>Barva jako „#RRGGBB“ (bez alfa kanálu).</summary>
        public static string ToHex(Color color)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }
    }
}
