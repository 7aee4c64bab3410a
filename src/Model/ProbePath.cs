/*
 * The probe's way to one point, all in UCS coordinates: the contact point on the surface, the
 * ball centre one radius off it along the normal, the approach point a further approach distance
 * out, and the clearance point straight above the approach point at the clearance height.
 */
namespace MeasPoints.Model
{
    /// <summary>Dráha dotyku k bodu (v UCS).</summary>
    public sealed class ProbePath
    {
        public Vec3 Contact { get; set; }
        public Vec3 BallCenter { get; set; }
        public Vec3 Approach { get; set; }
        public Vec3 Clearance { get; set; }
    }

    /// <summary>Výpočet dráhy dotyku z bodu, normály, poloměru kuličky, nájezdu a roviny přejezdu.</summary>
    public static class PathCalculator
    {
        public static ProbePath Compute(Vec3 position, Vec3 normal, double radius, double approach, double zClear)
        {
            Vec3 n = normal.Normalized();
            Vec3 ball = position + n * radius;
            Vec3 near = ball + n * approach;
            return new ProbePath
            {
                Contact = position,
                BallCenter = ball,
                Approach = near,
                Clearance = new Vec3(near.X, near.Y, zClear)
            };
        }
    }
}
