/*
 * Point type with explicit values; Measure is 0, the default.
 */
namespace MeasPoints.Model
{
    public enum MeasType
    {
        Measure = 0,
        Preset = 1
    }
}
