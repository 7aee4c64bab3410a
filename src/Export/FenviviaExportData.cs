/*
 * Everything one FENVIVIA export needs: file names, date, UCS name, the project probe, approach,
 * clearance and feed, the points with the tolerance list, and for a preset its nominal centre and
 * features. The dialog fills it and FenviviaWriter reads it.
 */
using System;
using System.Collections.Generic;
using MeasPoints.Model;

namespace MeasPoints.Export
{
    /// <summary>Data pro zápis FENVIVIA XML (Kontrola i Preset).</summary>
    public sealed class FenviviaExportData
    {
        public string PartPath { get; set; }
        public string XmlPath { get; set; }
        public DateTime Date { get; set; }
        public string UcsName { get; set; }
        public Probe Probe { get; set; }               // dotyk projektu (bod bez vlastního dotyku)
        public double ApproachDistance { get; set; }
        public double ZClear { get; set; }
        public double Feed { get; set; }
        public List<MeasPoint> Points { get; set; }
        public IList<ToleranceDef> Tolerances { get; set; }
        public Vec3 Nominal { get; set; }              // jen Preset: střed horní plochy
        public List<FenviviaFeature> Features { get; set; } // jen Preset: rovina a čáry
    }
}
