/*
 * The probe's shape above the ball as frustums: the stylus rod from the ball centre along the
 * axis, then the cone widening from the stylus to the body diameter. Pieces of zero length are
 * left out; the preview draws the frustums and the collision check tests them.
 */
using System.Collections.Generic;

namespace MeasPoints.Model
{
    /// <summary>Komolý kužel mezi dvěma kruhovými základnami (stejné poloměry = válec).</summary>
    public sealed class Frustum
    {
        public Vec3 Bottom { get; set; }
        public Vec3 Top { get; set; }
        public double BottomRadius { get; set; }
        public double TopRadius { get; set; }
    }

    /// <summary>Tvar dotyku nad kuličkou: dřík a kužel k tělu.</summary>
    public static class ProbeGeometry
    {
        public static List<Frustum> GetSolids(Probe probe, Vec3 ballCenter, Vec3 axis)
        {
            var solids = new List<Frustum>();
            if (probe == null) return solids;
            Vec3 a = axis.Normalized();
            Vec3 rodTop = ballCenter + a * probe.StylusLength;
            if (probe.StylusLength > 0)
                solids.Add(new Frustum { Bottom = ballCenter, Top = rodTop,
                                         BottomRadius = probe.StylusDiameter / 2, TopRadius = probe.StylusDiameter / 2 });
            if (probe.ConeLength > 0)
                solids.Add(new Frustum { Bottom = rodTop, Top = rodTop + a * probe.ConeLength,
                                         BottomRadius = probe.StylusDiameter / 2, TopRadius = probe.BodyDiameter / 2 });
            return solids;
        }
    }
}
