/*
 * One tolerance from the shared settings: its label, limits and the face colour ("#RRGGBB") that
 * assigns it to a point.
 */
using System.ComponentModel;

namespace MeasPoints.Model
{
    /// <summary>Tolerance bodu; přiřazuje se podle barvy plochy (Color).</summary>
    public class ToleranceDef
    {
        [DisplayName("Označení")] public string Label { get; set; }
        [DisplayName("Horní")] public double Upper { get; set; }
        [DisplayName("Dolní")] public double Lower { get; set; }
        [DisplayName("Barva plochy (#RRGGBB)")] public string Color { get; set; }
    }
}
