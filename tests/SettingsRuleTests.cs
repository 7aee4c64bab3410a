/*
 * Settings rules: the shared settings load from the shared file (refreshing the cache copy), then
 * from the cache copy, then from defaults, each with its source and message; and the tolerance
 * chosen by face colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using MeasPoints.Model;
using MeasPoints.Settings;
using Xunit;

namespace MeasPoints.Tests
{
    public class SettingsRuleTests
    {
        [Fact]
        public void SharedSettingsFallBackToCacheThenDefaults()
        {
            // A fresh folder under the temp path keeps the shared file and the cache copy apart
            // from other runs; AppSettings.Folder points inside it, and that is where the cache
            // copy "SharedSettings.cache.xml" is later looked for.
            string dir = Path.Combine(Path.GetTempPath(), "measpoints-" + Guid.NewGuid().ToString("N"));
            AppSettings.Folder = Path.Combine(dir, "appdata");
            var local = new LocalSettings { SharedSettingsPath = Path.Combine(dir, "shared.xml") };
            var shared = new SharedSettings { Probes = { new Probe { Name = "P1" } } };
            shared.Defaults.ApproachDistance = 7;
            Directory.CreateDirectory(dir);
            using (var s = File.Create(local.SharedSettingsPath))
                new XmlSerializer(typeof(SharedSettings)).Serialize(s, shared);

            // The file written just above is read back as the shared source, and the message names
            // its path; ApproachDistance 7 shows values survive the XML round trip.
            SharedSettings loaded = AppSettings.LoadShared(local, out SettingsSource source, out string message);
            Assert.Equal((SettingsSource.Shared, "Nastavení: " + local.SharedSettingsPath, "P1", 7.0),
                         (source, message, loaded.Probes[0].Name, loaded.Defaults.ApproachDistance));

            // A broken shared file falls back to the copy the last good read left.
            File.WriteAllText(local.SharedSettingsPath, "<SharedSettings><Probes>");
            loaded = AppSettings.LoadShared(local, out source, out message);
            // The cache still yields P1 because the good read before it refreshed the copy.
            Assert.Equal((SettingsSource.Cache, "P1"), (source, loaded.Probes[0].Name));
            Assert.StartsWith("Sdílené nastavení nedostupné – použita kopie: ", message);

            // With both the shared file and the cache copy removed, only defaults remain: no
            // probes and an approach distance of 2.0.
            File.Delete(local.SharedSettingsPath);
            File.Delete(Path.Combine(AppSettings.Folder, "SharedSettings.cache.xml"));
            loaded = AppSettings.LoadShared(local, out source, out message);
            Assert.Equal((SettingsSource.Default, "Nastavení nenalezeno – výchozí hodnoty", 0, 2.0),
                         (source, message, loaded.Probes.Count, loaded.Defaults.ApproachDistance));
        }

        [Fact]
        public void ToleranceIsChosenByFaceColourElseTheFirst()
        {
            // The entries cover an empty colour, an upper-case hex colour and a lower-case hex
            // colour with surrounding spaces.
            var shared = new SharedSettings
            {
                Tolerances = new List<ToleranceDef>
                {
                    new ToleranceDef { Label = "A", Color = "" },
                    new ToleranceDef { Label = "B", Color = "#A0A0A0" },
                    new ToleranceDef { Label = "C", Color = " #ff8000 " }
                }
            };
            // Alpha 128 with RGB 255,128,0 is still expected to pick C, so the match looks past
            // alpha, spaces and hex case.
            Assert.Equal("C", shared.ToleranceForColor(Color.FromArgb(128, 255, 128, 0)));
            Assert.Equal("B", shared.ToleranceForColor(ColorTranslator.FromHtml("#A0A0A0")));
            // Blue matches no colour, so the first entry, A, is returned; with no tolerances at
            // all the result is null.
            Assert.Equal("A", shared.ToleranceForColor(Color.Blue));
            Assert.Null(new SharedSettings().ToleranceForColor(Color.Blue));
        }
    }
}
