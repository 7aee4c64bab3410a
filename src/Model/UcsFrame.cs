/*
 * A coordinate system (UCS) of the part: origin and unit axes in model coordinates. Points and
 * vectors are converted between model and UCS coordinates; the axes are taken as orthonormal, so
 * the inverse is the transpose. UcsFrame.Model is the model's own frame.
 */
namespace MeasPoints.Model
{
    /// <summary>Souřadný systém (UCS) – počátek a osy v souřadnicích modelu.</summary>
    public sealed class UcsFrame
    {
        /// <summary>Souřadný systém modelu (náhrada, když UCS nelze načíst).</summary>
        public static UcsFrame Model { get; } =
            new UcsFrame("Model", new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1));

        public UcsFrame(string name, Vec3 origin, Vec3 xAxis, Vec3 yAxis, Vec3 zAxis)
        {
            Name = name;
            Origin = origin;
            XAxis = xAxis;
            YAxis = yAxis;
            ZAxis = zAxis;
        }

        public string Name { get; }
        public Vec3 Origin { get; }
        public Vec3 XAxis { get; }
        public Vec3 YAxis { get; }
        public Vec3 ZAxis { get; }

        public Vec3 ToLocalPoint(Vec3 p) => ToLocalVector(p - Origin);

        public Vec3 ToLocalVector(Vec3 v) => new Vec3(v.Dot(XAxis), v.Dot(YAxis), v.Dot(ZAxis));

        public Vec3 ToModelPoint(Vec3 p) => Origin + ToModelVector(p);

        public Vec3 ToModelVector(Vec3 v) => XAxis * v.X + YAxis * v.Y + ZAxis * v.Z;

        public override string ToString() => Name + " O=" + Origin + " X=" + XAxis + " Y=" + YAxis + " Z=" + ZAxis;
    }
}
