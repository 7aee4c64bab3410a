/*
 * One measuring point in UCS coordinates: what the grid shows (name, feature, coordinates,
 * normal, face colour, probe, tolerance, collision text) and what the surface and collision
 * checks write back (collision, off-surface flag, distance, normal deviation).
 */
using System.Drawing;

namespace MeasPoints.Model
{
    /// <summary>Měřicí bod (poloha a normála v UCS měření).</summary>
    public sealed class MeasPoint
    {
        /// <summary>Odchylka normály od plochy (°), nad kterou se bod označí varováním.</summary>
        private const double NormalWarnAngle = 5.0;

        private CollisionResult _collision = CollisionResult.Unknown;

        public string Name { get; set; }
        /// <summary>Prvek presetu („Rovina Z“ nebo přímka); null u bodu Kontroly.</summary>
        public string Feature { get; set; }
        public Vec3 Position { get; set; }
        public Vec3 Normal { get; set; }

        public double X => Position.X;
        public double Y => Position.Y;
        public double Z => Position.Z;
        public double NX => Normal.X;
        public double NY => Normal.Y;
        public double NZ => Normal.Z;

        public Color FaceColor { get; set; }
        /// <summary>Vlastní dotyk bodu; null = dotyk projektu.</summary>
        public Probe Probe { get; set; }
        public string ToleranceLabel { get; set; }

        /// <summary>Výsledek kontroly kolize; null se uloží jako Unknown.</summary>
        public CollisionResult Collision
        {
            get { return _collision; }
            set { _collision = value ?? CollisionResult.Unknown; }
        }

        public bool OffSurface { get; set; }
        /// <summary>Vzdálenost od nejbližší plochy (mm); NaN = neznámá.</summary>
        public double SurfaceDistance { get; set; } = double.NaN;
        /// <summary>Odchylka normály od plochy (°); NaN = neznámá.</summary>
        public double NormalDeviation { get; set; } = double.NaN;

        // NaN compares false, so an unknown deviation gives no warning.
        public bool NormalWarning => NormalDeviation > NormalWarnAngle;

        public bool HasError => Collision.IsCollision || OffSurface;

        /// <summary>Text sloupce Kolize; u bodu mimo plochu jeho vzdálenost od plochy.</summary>
        public string CollisionText
        {
            get
            {
                if (!OffSurface) return Collision.ShortText;
                return double.IsNaN(SurfaceDistance) || double.IsInfinity(SurfaceDistance)
                    ? "mimo plochu"
                    : string.Format("mimo plochu ({0:0.###} mm)", SurfaceDistance);
            }
        }
    }
}
