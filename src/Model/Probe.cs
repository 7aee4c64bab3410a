/*
 * One measuring probe from the shared settings: the ball, its CMM parameters and the shape of the
 * stylus (rod from the ball centre up, then a cone widening to the body). Plain settable
 * properties, so XmlSerializer and the settings grid can read and write it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace MeasPoints.Model
{
    /// <summary>Dotyk (sonda) CMM – kulička, parametry pro FENVIVIA a tvar dříku.</summary>
    public class Probe
    {
        [DisplayName("Název")] public string Name { get; set; }
        [DisplayName("Popis")] public string Description { get; set; }
        [DisplayName("Ø kuličky")] public double Diameter { get; set; }
        [DisplayName("Typ")] public string ProbeType { get; set; }
        [DisplayName("Nájezd")] public double Approach { get; set; }
        [DisplayName("Odjezd")] public double Retract { get; set; }
        [DisplayName("Hledání")] public double Search { get; set; }
        [DisplayName("Senzor")] public string Sensor { get; set; }
        [DisplayName("Nástroj")] public int ToolNumber { get; set; }
        [DisplayName("Ø dříku")] public double StylusDiameter { get; set; }
        [DisplayName("Délka dříku")] public double StylusLength { get; set; }
        [DisplayName("Délka kužele")] public double ConeLength { get; set; }
        [DisplayName("Ø těla")] public double BodyDiameter { get; set; }

        /// <summary>Text pro výběr dotyku, např. „T1 – Ø3 mm“.</summary>
        [XmlIgnore, Browsable(false)]
        public string DisplayText
        {
            get { return Name + " – Ø" + Diameter.ToString("0.###", CultureInfo.InvariantCulture) + " mm"; }
        }
    }
}
