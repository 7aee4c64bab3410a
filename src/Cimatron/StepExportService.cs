/*
 * Writes the active document's geometry to a STEP file at stpPath and then rewrites that file into
 * the measurement UCS. For a part it first exports the whole saved file. If that fails or leaves
 * no non-empty output, or the document is not a part, it exports only the bodies that have faces.
 * The CAD calls run inside RunInContext, while renaming and the UCS transform work on the file on
 * disk afterwards. Problems that still allow a usable file are appended to notes, and a missing or
 * empty result raises IOException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ApiShell;
using interop.CimBaseAPI;
using interop.CIMMiscAPI;
using interop.CimatronE;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>
    /// STEP export tělesa dílu.
    ///
    /// Postup: u dílu IDI.Export(celý soubor) → když selže (nebo dokument není díl), IDI.ExportEntities(tělesa).
    /// Výsledný soubor se pak převede do UCS měření.
    /// </summary>
    public sealed class StepExportService
    {
        private readonly CimatronSession _session;

        public StepExportService(CimatronSession session) { _session = session; }

        public void Export(string eltPath, string stpPath, UcsFrame ucs, List<string> notes)
        {
            // The exporter is given a path without an extension and may write it with or without
            // .stp; for "part.step", basePath is "part" and produced is "part.stp".
            var basePath = Path.ChangeExtension(stpPath, null);
            var produced = basePath + ".stp";

            // Stale outputs under every candidate name are deleted first, so the later existence
            // checks see only this export.
            foreach (var p in new[] { stpPath, produced, basePath })
                if (File.Exists(p)) File.Delete(p);

            _session.RunInContext(() =>
            {
                var doc = _session.App.GetActiveDoc() ?? throw new InvalidOperationException("Není aktivní dokument.");
                IDI di = (IDI)_session.App.GetDI();
                bool isPart = doc.Type == DocumentEnumType.cmPart;

                // Diagnostics only; its failures never stop the export.
                LogFrames(ucs);

                Exception fileError = null;
                if (isPart)
                {
                    // The whole-file export reads the file at eltPath, so unsaved edits are
                    // missing from it and the caller is told so.
                    if (doc.IsModified())
                        notes.Add("Díl má neuložené změny – STEP obsahuje poslední uložený stav dílu.");
                    try
                    {
                        di.Export(eltPath, basePath, EDIApplicationType.CIM_DI_EXPORT);
                        Log.Info($"STEP: IDI.Export({eltPath}) → {basePath} (+ přípona)");
                    }
                    catch (Exception ex)
                    {
                        // Kept as the inner exception in case the fallback then finds no bodies.
                        fileError = ex;
                        Log.Error("STEP: IDI.Export celého souboru selhal – zkouší se ExportEntities", ex);
                    }
                }

                // Fallback when the document is not a part, or when neither basePath nor produced
                // exists with a non-zero size.
                if (!isPart || !Exists(basePath, produced))
                {
                    var bodies = SolidAndSheetBodies(out int n, out int skipped);
                    // Only bodies with faces are counted, so a document containing only wire
                    // bodies ends here.
                    if (n == 0) throw new InvalidOperationException("Díl neobsahuje žádná tělesa s plochami.", fileError);
                    di.ExportEntities(bodies, basePath, EDIApplicationType.CIM_DI_EXPORT);
                    Log.Info($"STEP: IDI.ExportEntities({n} těles, vynecháno drátových {skipped}) → {basePath} (+ přípona)");
                    // The note is added only for parts, where the fallback means the whole-file
                    // export failed.
                    if (isPart) notes.Add("STEP obsahuje jen tělesa (bez UCS) – export celého souboru selhal.");
                }
                return true;
            });

            if (!File.Exists(produced) && File.Exists(basePath))
                File.Move(basePath, produced);                     // soubor mohl vzniknout bez přípony
            // A zero-length file counts as missing.
            if (!File.Exists(produced) || new FileInfo(produced).Length == 0)
                throw new IOException("Cimatron soubor STEP nevytvořil: " + produced);
            // Compared case-insensitively; "part.step" is moved from "part.stp", while a stpPath
            // already ending in .stp stays in place.
            if (!string.Equals(produced, stpPath, StringComparison.OrdinalIgnoreCase))
                File.Move(produced, stpPath);                      // požadovaný název

            Log.Info("STEP obsah: " + MeasPoints.Export.StepTransform.Describe(stpPath));
            // A failed transform does not throw; its summary becomes a note, and the summary is
            // logged in either case.
            if (!MeasPoints.Export.StepTransform.TransformToUcs(stpPath, ucs, out string summary))
                notes.Add(summary);                                // chyba se přidá k dodávce jako výhrada
            Log.Info("STEP: " + summary);
        }

        /// <summary>
        /// Diagnostika souřadných systémů: UCS měření, aktivní UCS v Cimatronu
        /// a obálka těles v modelu – jen do logu.
        /// </summary>
        private void LogFrames(UcsFrame ucs)
        {
            try
            {
                // Any exception in here is caught and logged at info level, so diagnostics cannot
                // abort the export.
                var geom = new GeomData(_session.App);
                geom.GetActiveUCSParameters(out double[] xDir, out _, out double[] zTop, out double[] origin, out string uName);
                Log.Info($"STEP: UCS měření {ucs}; aktivní UCS {uName} O=({Join(origin)}) X=({Join(xDir)}) Z=({Join(zTop)})");

                Box3 all = null;
                foreach (interop.CimServicesAPI.ICimEntity b in geom.GetEntitiesListByFilter(EntityEnumType.cmBody))
                {
                    var bb = geom.GetEntity_Box_Param(b);
                    // Boxes are skipped if null, shorter than six values, or with min X above max
                    // X.
                    if (bb == null || bb.Length < 6 || bb[0] > bb[3]) continue;
                    var one = new Box3(Vec3.FromArray(bb, 0), Vec3.FromArray(bb, 3));
                    // The overall box grows as the component-wise min and max of all body boxes.
                    all = all == null ? one : new Box3(
                        new Vec3(Math.Min(all.Min.X, one.Min.X), Math.Min(all.Min.Y, one.Min.Y), Math.Min(all.Min.Z, one.Min.Z)),
                        new Vec3(Math.Max(all.Max.X, one.Max.X), Math.Max(all.Max.Y, one.Max.Y), Math.Max(all.Max.Z, one.Max.Z)));
                }
                // With no valid box both ends print as empty.
                Log.Info($"STEP: obálka těles v modelu {all?.Min} – {all?.Max}");
            }
            catch (Exception ex) { Log.Info("STEP: diagnostika souřadných systémů selhala: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Null arrays print "?"; values use three decimals in invariant culture, so {1, 0.12345}
        /// prints "1; 0.123".
        /// </summary>
        private static string Join(double[] a) => a == null
            ? "?"
            : string.Join("; ", Array.ConvertAll(a, v => v.ToString("0.###", CultureInfo.InvariantCulture)));

        private static bool Exists(params string[] paths)
        {
            // True as soon as any path exists with a non-zero size.
            foreach (var p in paths) if (File.Exists(p) && new FileInfo(p).Length > 0) return true;
            return false;
        }

        private interop.CIMMiscAPI.ICimEntityList SolidAndSheetBodies(out int count, out int skipped)
        {
            var geom = new GeomData(_session.App);
            interop.CimServicesAPI.ICimEntityList all = geom.GetEntitiesListByFilter(EntityEnumType.cmBody);

            // Tělesa bez ploch (drátová) se z exportu vynechávají.
            var drop = new List<interop.CimServicesAPI.ICimEntity>();
            // Faceless bodies are collected first and removed afterwards, so the list is not
            // changed while it is being enumerated.
            foreach (interop.CimServicesAPI.ICimEntity body in all)
            {
                var faces = geom.GetEntitiesRelatedByFilter(body, EntityEnumType.cmFace);
                if (faces == null || faces.Count == 0) drop.Add(body);
            }

            // The filtered list is cast to the interface that ExportEntities takes and the
            // faceless bodies are removed from it; count is what remains.
            var bodies = (interop.CIMMiscAPI.ICimEntityList)all;
            foreach (var b in drop) bodies.Remove((interop.CIMMiscAPI.ICimEntity)b);
            skipped = drop.Count;
            count = bodies.Count;
            return bodies;
        }
    }
}
