/*
 * Converts points between model coordinates and the drawing area of the active view through its
 * OpenGL service. Each call fetches the active view anew through View, and turns a missing view or
 * an API exception into a false result or an error text instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ApiShell;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>
    /// Režim vybírání bodu v okně aplikace.
    /// </summary>
    public enum PickMode
    {
        PointOnFace,
        Face
    }

    /// <summary>
    /// Převod bodů mezi obrazovkou a modelem v aktivním pohledu Cimatronu.
    /// </summary>
    public sealed class ViewService
    {
        private readonly CimatronSession _session;

        public ViewService(CimatronSession session)
        {
            _session = session;
        }

        private IOpenGLService View
        {
            // The as cast yields null when the active view's service is not an IOpenGLService;
            // callers treat that as no view.
            get { return _session.App.GetActiveViewOpenGlService() as IOpenGLService; }
        }

        /// <summary>
        /// Bod modelu v souřadnicích obrazovky.
        /// </summary>
        public bool TryWorldToScreen(Vec3 model, out double x, out double y)
        {
            // x and y stay NaN on every failure path.
            x = y = double.NaN;
            try
            {
                IOpenGLService view = View;
                if (view == null)
                {
                    return false;
                }
                view.ConvertWorldPointToDrawablePoint(new[] { model.X, model.Y, model.Z }, ref x, ref y);
                return true;
            }
            catch (Exception ex)
            {
                Log.Info("ConvertWorldPointToDrawablePoint selhal: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Bod obrazovky převedený na bod modelu jako text pro diagnózu.
        /// </summary>
        public string ScreenToWorldText(int x, int y)
        {
            try
            {
                // A null view leaves raw null, which produces the text "null".
                object raw = View?.ConvertDrawablePointToWorldPoint(x, y);
                var seq = raw as IEnumerable;
                if (seq != null)
                {
                    var parts = new List<string>();
                    foreach (var item in seq)
                    {
                        // Doubles are shown with up to three decimals; other items use ToString,
                        // and null items show as empty in the join.
                        parts.Add(item is double ? ((double)item).ToString("0.###") : (item == null ? null : item.ToString()));
                    }
                    return "[" + string.Join("; ", parts) + "]";
                }
                return raw != null ? raw.ToString() : "null";
            }
            catch (Exception ex)
            {
                return "chyba " + ex.GetType().Name + ": " + ex.Message;
            }
        }
    }
}
