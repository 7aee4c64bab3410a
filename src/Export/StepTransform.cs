/*
 * Reads and rewrites an ISO 10303-21 (STEP) file. Describe summarizes it for the log; TransformToUcs
 * turns every 3D CARTESIAN_POINT into the measuring UCS and every 3D DIRECTION likewise, in place.
 * Records are split at ';' outside quoted strings and comments, so a record may span lines. Only
 * the text of the changed coordinate lists is replaced; every other byte is written back as read
 * (Latin-1 maps each byte to one character and back). New numbers are invariant and round-trip.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using MeasPoints.Model;

namespace MeasPoints.Export
{
    /// <summary>Převod souboru STEP do UCS měření (body i směry), beze změny ostatního obsahu.</summary>
    public static class StepTransform
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>Krátký popis obsahu pro log: počet entit, bodů a směrů a rozsah bodů.</summary>
        public static string Describe(string path)
        {
            string text;
            try { text = Latin1.GetString(File.ReadAllBytes(path)); }
            catch (Exception ex) { return "soubor nelze přečíst: " + ex.Message; }
            return Run(text, null, null, out string counts) ? counts : "soubor nemá sekci DATA";
        }

        /// <summary>
        /// Přepíše soubor tak, aby body a směry byly v UCS <paramref name="ucs"/>. False s důvodem
        /// v <paramref name="summary"/>, když soubor nejde přečíst (zapsat) nebo nemá sekci DATA.
        /// </summary>
        public static bool TransformToUcs(string path, UcsFrame ucs, out string summary)
        {
            string text;
            try { text = Latin1.GetString(File.ReadAllBytes(path)); }
            catch (Exception ex)
            {
                summary = "Soubor STEP nelze přečíst: " + ex.Message;
                return false;
            }
            var output = new StringBuilder(text.Length + text.Length / 8);
            if (!Run(text, ucs, output, out string counts))
            {
                summary = "Soubor STEP nemá sekci DATA – do UCS nepřeveden: " + path;
                return false;
            }
            try { File.WriteAllBytes(path, Latin1.GetBytes(output.ToString())); }
            catch (Exception ex)
            {
                summary = "Soubor STEP nelze zapsat (zůstal v souřadnicích modelu): " + ex.Message;
                return false;
            }
            summary = "převedeno do UCS „" + ucs.Name + "“: " + counts;
            return true;
        }

        /// <summary>
        /// Projde záznamy souboru; s UCS zapisuje do output text s převedenými seznamy souřadnic.
        /// Vrací, zda soubor má sekci DATA; counts = počty a rozsah bodů (po převodu).
        /// </summary>
        private static bool Run(string text, UcsFrame ucs, StringBuilder output, out string counts)
        {
            bool inData = false, found = false;
            int entities = 0, points = 0, directions = 0, other = 0, start = 0, copied = 0;
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'') i = SkipString(text, i);
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*') i = SkipComment(text, i);
                else if (c == ';')
                {
                    int s = SkipBlank(text, start, i);
                    string word = Word(text, s);
                    if (word == "DATA") inData = found = true;
                    else if (word == "ENDSEC") inData = false;
                    else if (inData && s < i && text[s] == '#')
                    {
                        entities++;
                        int eq = text.IndexOf('=', s, i - s);
                        int k = eq < 0 ? i : SkipBlank(text, eq + 1, i);
                        string type = Word(text, k);
                        bool point = type == "CARTESIAN_POINT";
                        if ((point || type == "DIRECTION") && FindList(text, k, i, out int open, out int close))
                        {
                            double[] v = ParseList(text, open, close);
                            if (v == null) other++;                 // 2D (v parametrickém prostoru) – beze změny
                            else
                            {
                                if (point) points++; else directions++;
                                if (ucs != null)
                                {
                                    Vec3 r = new Vec3(v[0], v[1], v[2]);
                                    r = point ? ucs.ToLocalPoint(r) : ucs.ToLocalVector(r);
                                    v = new[] { r.X, r.Y, r.Z };
                                    output.Append(text, copied, open - copied)
                                        .Append(Real(v[0])).Append(',').Append(Real(v[1])).Append(',').Append(Real(v[2]));
                                    copied = close;
                                }
                                if (point)
                                    for (int a = 0; a < 3; a++)
                                    {
                                        lo[a] = Math.Min(lo[a], v[a]);
                                        hi[a] = Math.Max(hi[a], v[a]);
                                    }
                            }
                        }
                    }
                    start = i + 1;
                }
            }
            output?.Append(text, copied, text.Length - copied);
            counts = string.Format(Inv, "{0} entit, {1} CARTESIAN_POINT, {2} DIRECTION", entities, points, directions)
                     + (other > 0 ? ", " + other + " 2D ponecháno" : "")
                     + (points > 0
                         ? ", rozsah bodů " + new Vec3(lo[0], lo[1], lo[2]) + " – " + new Vec3(hi[0], hi[1], hi[2])
                         : "");
            return found;
        }

        /// <summary>Index of the closing apostrophe; a doubled '' simply opens the next string.</summary>
        private static int SkipString(string t, int i)
        {
            int j = t.IndexOf('\'', i + 1);
            return j < 0 ? t.Length : j;
        }

        /// <summary>Index of the '/' that ends the comment starting at i.</summary>
        private static int SkipComment(string t, int i)
        {
            int j = t.IndexOf("*/", i + 2, StringComparison.Ordinal);
            return j < 0 ? t.Length : j + 1;
        }

        private static int SkipBlank(string t, int i, int end)
        {
            while (i < end)
            {
                if (char.IsWhiteSpace(t[i])) i++;
                else if (t[i] == '/' && i + 1 < end && t[i + 1] == '*') i = SkipComment(t, i) + 1;
                else break;
            }
            return i;
        }

        private static string Word(string t, int i)
        {
            int j = i;
            while (j < t.Length && (char.IsLetterOrDigit(t[j]) || t[j] == '_')) j++;
            return t.Substring(i, j - i);
        }

        /// <summary>
        /// The coordinate list is the first parenthesis nested in the parameter list, after the
        /// name string: in CARTESIAN_POINT('a(b)',(1.,2.,3.)) open points at "1." and close at ")".
        /// </summary>
        private static bool FindList(string t, int i, int end, out int open, out int close)
        {
            open = close = -1;
            int depth = 0;
            for (; i < end; i++)
            {
                if (t[i] == '\'') i = SkipString(t, i);
                else if (t[i] == '(' && ++depth == 2) open = i + 1;
                else if (t[i] == ')' && depth == 2)
                {
                    close = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Three numbers of the list, or null when it holds another count or non-numbers.</summary>
        private static double[] ParseList(string t, int open, int close)
        {
            string[] parts = t.Substring(open, close - open).Split(',');
            if (parts.Length != 3) return null;
            var v = new double[3];
            for (int a = 0; a < 3; a++)
                if (!double.TryParse(parts[a].Trim(), NumberStyles.Float, Inv, out v[a])) return null;
            return v;
        }

        /// <summary>Round-trip number as a STEP REAL, which needs a decimal point: 1 → "1.", 1E-07 → "1.E-07".</summary>
        private static string Real(double v)
        {
            string s = v.ToString("R", Inv);
            if (s.IndexOf('.') >= 0) return s;
            int e = s.IndexOf('E');
            return e < 0 ? s + "." : s.Insert(e, ".");
        }
    }
}
