/*
 * Holds one snap outcome: the moved point, the distance it moved, whether it moved, and the normal
 * deviation in degrees.
 */
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>Výstup <see cref="SurfaceService"/> – posunutý bod, vzdálenost posunu a úhlová odchylka normály.</summary>
    public sealed class SnapResult
    {
        public MeasPoint Point { get; set; }
        public double Distance { get; set; }     // mm od výchozího středu
        public bool Moved { get; set; }
        public double NormalAngle { get; set; }  // odchylka normály na cílové ploše (°)
    }
}
