/*
 * Appends timestamped, level-tagged lines to one fixed file in the temp folder. Info lines are
 * written only while DebugEnabled is set; Error lines are written always. Both go through one
 * lock-guarded append that swallows every exception, so any thread can log without handling I/O
 * failures.
 */
using System;
using System.IO;

namespace MeasPoints
{
    /// <summary>
    /// Tichý diagnostický log pro ladění uvnitř Cimatronu.
    /// Píše do %TEMP%\MeasPoints.log — protože Cimatron .gsf nemá konzoli
    /// a trace se v release režimu nikam nedostane.
    /// Append po každém zápisu, takže stopa přežije i pád procesu.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Serializes appends so that concurrent callers never interleave or collide while opening
        /// the file.
        /// </summary>
        private static readonly object Sync = new object();

        public static string FilePath { get; } =
            Path.Combine(Path.GetTempPath(), "MeasPoints.log");

        /// <summary>Podrobný trace. Zapíná se v nastavení (Debug).</summary>
        public static bool DebugEnabled { get; set; }

        /// <summary>Běžný informační záznam (jen když je DebugEnabled).</summary>
        public static void Info(string message)
        {
            if (DebugEnabled) Write("INFO ", message);
        }

        /// <summary>
        /// Chybový záznam — ZAPISUJE SE VŽDY, bez ohledu na přepínač Debug.
        /// Předává se <paramref name="ex"/>, pokud existuje (vypíše celý stack).
        /// </summary>
        public static void Error(string message, Exception ex = null)
        {
            // With an exception, its full ToString text (type, message, stack) follows on a new
            // line; without one, only the message is written.
            Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (Sync)
                {
                    // Each call opens, appends and closes the file, and keeps no handle between
                    // writes. The timestamp includes milliseconds, and the level strings are five
                    // characters wide so that messages line up.
                    File.AppendAllText(FilePath,
                        string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}",
                                      DateTime.Now, level, message, Environment.NewLine));
                }
            }
            catch
            {
                // Logování nesmí nikdy shodit plugin.
            }
        }
    }
}
