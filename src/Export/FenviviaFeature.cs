/*
 * One preset feature of the FENVIVIA export: a plane or a line with its label, feature ID, the
 * UseForC flag and its points.
 */
using System.Collections.Generic;
using MeasPoints.Model;

namespace MeasPoints.Export
{
    /// <summary>Prvek presetu (rovina Z nebo čára) s jeho body.</summary>
    public sealed class FenviviaFeature
    {
        public FenviviaFeatureKind Kind { get; set; }
        public string Label { get; set; }
        public string FeatureId { get; set; }
        public bool UseForC { get; set; }              // čára určující směr C
        public List<MeasPoint> Points { get; set; }
    }
}
