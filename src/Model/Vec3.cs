/*
 * A 3D point or vector with the few operations the add-in uses: arithmetic, dot and cross
 * product, length and normalization. ToString prints it for the log in invariant culture.
 */
using System;
using System.Globalization;

namespace MeasPoints.Model
{
    /// <summary>Bod nebo vektor ve 3D (mm).</summary>
    public readonly struct Vec3
    {
        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Length => Math.Sqrt(Dot(this));

        public static Vec3 FromArray(double[] a) => FromArray(a, 0);

        public static Vec3 FromArray(double[] a, int offset) => new Vec3(a[offset], a[offset + 1], a[offset + 2]);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(Vec3 a, double k) => new Vec3(a.X * k, a.Y * k, a.Z * k);
        public static Vec3 operator *(double k, Vec3 a) => a * k;
        public static Vec3 operator /(Vec3 a, double k) => new Vec3(a.X / k, a.Y / k, a.Z / k);

        public double Dot(Vec3 b) => X * b.X + Y * b.Y + Z * b.Z;

        public Vec3 Cross(Vec3 b) => new Vec3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

        /// <summary>Jednotkový vektor; nulový vektor dá NaN.</summary>
        public Vec3 Normalized() => this / Length;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####}, {2:0.####})", X, Y, Z);
    }
}
