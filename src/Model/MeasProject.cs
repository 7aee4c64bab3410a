/*
 * The state of the dialog: the point list the grid binds, type, UCS, project probe, path and
 * preview values, the selected point and the preset top face. It numbers the points in export
 * order, replaces the preset lines and Z-plane points, and gives each point's probe and path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MeasPoints.Model
{
    /// <summary>Rozpracované měření: body, UCS, dotyk a hodnoty dráhy.</summary>
    public sealed class MeasProject
    {
        public BindingList<MeasPoint> Points { get; } = new BindingList<MeasPoint>();
        public MeasType Type { get; set; }
        public UcsFrame Ucs { get; private set; } = UcsFrame.Model;
        /// <summary>Dotyk projektu (bodů bez vlastního dotyku a presetu).</summary>
        public Probe Probe { get; set; }
        public double ApproachDistance { get; set; } = 2.0;
        public double ZClear { get; set; } = 50.0;
        /// <summary>Průhlednost náhledu (%).</summary>
        public int PreviewTransparency { get; set; }
        public bool ShowProbeShape { get; set; }
        public MeasPoint Selected { get; set; }
        /// <summary>Preset: obálka horní plochy v UCS; null, dokud není vybrána.</summary>
        public Box3 PresetTop { get; private set; }

        public Probe ProbeOf(MeasPoint p) => p.Probe ?? Probe;

        public double RadiusOf(MeasPoint p) => ProbeOf(p)?.Diameter / 2 ?? 0;

        public ProbePath GetPath(MeasPoint p) =>
            PathCalculator.Compute(p.Position, p.Normal, RadiusOf(p), ApproachDistance, ZClear);

        /// <summary>Nový UCS; body zůstanou na dílu, jejich poloha a normála se přepočtou do něj.</summary>
        public void ChangeUcs(UcsFrame ucs)
        {
            foreach (MeasPoint p in Points)
            {
                p.Position = ucs.ToLocalPoint(Ucs.ToModelPoint(p.Position));
                p.Normal = ucs.ToLocalVector(Ucs.ToModelVector(p.Normal));
            }
            Ucs = ucs;
        }

        public void Clear()
        {
            PresetTop = null;
            Selected = null;
            Points.Clear();
        }

        /// <summary>
        /// Seřadí a přečísluje body (B1, B2, …) v pořadí exportu: rovina Z a přímky 1–4, body se
        /// seskupí podle dotyku v pořadí jeho prvního výskytu. Nakonec Reset seznamu.
        /// </summary>
        public void Renumber()
        {
            List<string> probes = Points.Select(p => ProbeOf(p)?.Name).Distinct().ToList();
            List<MeasPoint> ordered = Points.OrderBy(FeatureRank)
                                            .ThenBy(p => probes.IndexOf(ProbeOf(p)?.Name)).ToList();
            Points.RaiseListChangedEvents = false;
            Points.Clear();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].Name = "B" + (i + 1);
                Points.Add(ordered[i]);
            }
            Points.RaiseListChangedEvents = true;
            Points.ResetBindings();
        }

        /// <summary>Kolize všech bodů je třeba ověřit znovu (tabulka a náhled se obnoví).</summary>
        public void InvalidateCollisions()
        {
            foreach (MeasPoint p in Points) p.Collision = CollisionResult.Unknown;
            Points.ResetBindings();
        }

        public void Load(MeasType type, Box3 presetTop, List<MeasPoint> points)
        {
            Type = type;
            PresetTop = presetTop;
            Replace(p => false, points);
        }

        /// <summary>Nová horní plocha a z ní body přímek; InvalidOperationException, je-li pro odstup malá.</summary>
        public void SetPresetTop(Box3 box, double edgeOffset, double depth)
        {
            // The points are generated first, so a face too small for the offset changes nothing.
            List<MeasPoint> lines = PresetGenerator.LinePoints(box, edgeOffset, depth);
            PresetTop = box;
            Replace(p => p.Feature != null && p.Feature != PresetGenerator.PlaneFeature, lines);
        }

        public void RegeneratePresetLines(double edgeOffset, double depth)
        {
            if (PresetTop != null) SetPresetTop(PresetTop, edgeOffset, depth);
        }

        public void SetPresetPlane(List<MeasPoint> planePoints)
        {
            Replace(p => p.Feature == PresetGenerator.PlaneFeature, planePoints);
        }

        /// <summary>
        /// Obálka horní plochy v XY podle (přichycených) bodů přímek – každá stěna průměrem svých bodů;
        /// Z zůstává. True, když se změnila.
        /// </summary>
        public bool UpdatePresetTopFromPoints()
        {
            if (PresetTop == null) return false;
            // Walls as PresetGenerator lays them out: line 1 Y = min, 2 X = max, 3 Y = max, 4 X = min.
            var box = new Box3(new Vec3(Wall(4, p => p.X, PresetTop.Min.X), Wall(1, p => p.Y, PresetTop.Min.Y), PresetTop.Min.Z),
                               new Vec3(Wall(2, p => p.X, PresetTop.Max.X), Wall(3, p => p.Y, PresetTop.Max.Y), PresetTop.Max.Z));
            if ((box.Min - PresetTop.Min).Length < 1e-6 && (box.Max - PresetTop.Max).Length < 1e-6) return false;
            PresetTop = box;
            return true;
        }

        private double Wall(int line, Func<MeasPoint, double> coordinate, double current)
        {
            List<MeasPoint> points = Points.Where(p => p.Feature == PresetGenerator.LineLabel(line)).ToList();
            return points.Count > 0 ? points.Average(coordinate) : current;
        }

        /// <summary>Odebere body podle podmínky, přidá nové a přečísluje (jeden Reset seznamu).</summary>
        private void Replace(Func<MeasPoint, bool> remove, IEnumerable<MeasPoint> added)
        {
            Points.RaiseListChangedEvents = false;
            foreach (MeasPoint p in Points.Where(remove).ToList()) Points.Remove(p);
            foreach (MeasPoint p in added) Points.Add(p);
            Points.RaiseListChangedEvents = true;
            Renumber();
        }

        // Export order of the preset features: plane (and free points) 0, then lines 1..4.
        private static int FeatureRank(MeasPoint p)
        {
            for (int i = 1; i <= 4; i++)
                if (p.Feature == PresetGenerator.LineLabel(i)) return i;
            return 0;
        }
    }
}
