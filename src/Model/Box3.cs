/*
 * An axis-aligned box given by its minimum and maximum corner. ToLocal returns the box of its
 * eight corners moved into a UCS, so it encloses the original box when the UCS is rotated.
 */
using System;

namespace MeasPoints.Model
{
    /// <summary>Skříňka (obálka) rovnoběžná s osami.</summary>
    public sealed class Box3
    {
        public Box3(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public Vec3 Min { get; }
        public Vec3 Max { get; }

        /// <summary>Skříňka osmi rohů převedených do souřadnic UCS.</summary>
        public Box3 ToLocal(UcsFrame ucs)
        {
            Vec3 min = default, max = default;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick min or max for X, Y and Z.
                Vec3 c = ucs.ToLocalPoint(new Vec3((i & 1) == 0 ? Min.X : Max.X,
                                                   (i & 2) == 0 ? Min.Y : Max.Y,
                                                   (i & 4) == 0 ? Min.Z : Max.Z));
                min = i == 0 ? c : new Vec3(Math.Min(min.X, c.X), Math.Min(min.Y, c.Y), Math.Min(min.Z, c.Z));
                max = i == 0 ? c : new Vec3(Math.Max(max.X, c.X), Math.Max(max.Y, c.Y), Math.Max(max.Z, c.Z));
            }
            return new Box3(min, max);
        }

        public override string ToString() => Min + " – " + Max;
    }
}
