/*
 * Feature kinds for the Fenvivia export: a plane or a line.
 */
namespace MeasPoints.Export
{
    public enum FenviviaFeatureKind { Plane, Line }
}
