/*
 * Loads and saves the settings as plain XML (XmlSerializer). The local settings live in the user's
 * application-data folder; the shared file is read from the path they name, and each successful
 * read refreshes a cache copy beside the local settings. Loading falls back from the shared file to
 * the cache copy and then to built-in defaults, and reports which one it used.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace MeasPoints.Settings
{
    /// <summary>Načítání a ukládání lokálního a sdíleného nastavení.</summary>
    public static class AppSettings
    {
        /// <summary>Složka lokálního nastavení a kopie sdíleného nastavení (testy ji mohou přesměrovat).</summary>
        internal static string Folder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeasPoints");

        private static string LocalPath { get { return Path.Combine(Folder, "LocalSettings.xml"); } }
        private static string CachePath { get { return Path.Combine(Folder, "SharedSettings.cache.xml"); } }

        /// <summary>Výchozí sdílené nastavení – SharedSettings.xml vedle doplňku.</summary>
        private static string DefaultSharedPath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(AppSettings).Assembly.Location), "SharedSettings.xml"); }
        }

        /// <summary>Lokální nastavení; chybějící nebo nečitelný soubor dá výchozí hodnoty. Nikdy nevyhodí výjimku.</summary>
        public static LocalSettings LoadLocal()
        {
            // A missing or corrupt file gives an empty path, which SharedFilePath turns into the default.
            try
            {
                return File.Exists(LocalPath) ? Read<LocalSettings>(LocalPath) : new LocalSettings();
            }
            catch (Exception ex)
            {
                Log.Error("Lokální nastavení nelze načíst: " + LocalPath, ex);
                return new LocalSettings();
            }
        }

        /// <summary>Cesta ke sdílenému souboru (prázdná cesta = výchozí vedle doplňku).</summary>
        public static string SharedFilePath(LocalSettings local)
        {
            return string.IsNullOrWhiteSpace(local.SharedSettingsPath) ? DefaultSharedPath : local.SharedSettingsPath;
        }

        /// <summary>Sdílený soubor, jinak jeho lokální kopie, jinak výchozí hodnoty.</summary>
        public static SharedSettings LoadShared(LocalSettings local, out SettingsSource source, out string message)
        {
            string path = SharedFilePath(local);
            try
            {
                SharedSettings shared = Read<SharedSettings>(path);
                source = SettingsSource.Shared;
                message = "Nastavení: " + path;
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.Copy(path, CachePath, true);
                }
                catch (Exception ex)
                {
                    Log.Error("Kopii nastavení nelze uložit: " + CachePath, ex);
                }
                return shared;
            }
            catch (Exception ex)
            {
                Log.Error("Sdílené nastavení nelze načíst: " + path, ex);
            }
            try
            {
                SharedSettings cached = Read<SharedSettings>(CachePath);
                source = SettingsSource.Cache;
                message = "Sdílené nastavení nedostupné – použita kopie: " + CachePath;
                return cached;
            }
            catch (Exception ex)
            {
                Log.Error("Kopii nastavení nelze načíst: " + CachePath, ex);
            }
            source = SettingsSource.Default;
            message = "Nastavení nenalezeno – výchozí hodnoty";
            return new SharedSettings();
        }

        /// <summary>Uloží lokální nastavení. Chyby propadnou volajícímu.</summary>
        public static void SaveLocal(LocalSettings local)
        {
            Directory.CreateDirectory(Folder);
            Write(LocalPath, local);
        }

        /// <summary>Uloží sdílený soubor a jeho lokální kopii. Chyby propadnou volajícímu.</summary>
        public static void SaveShared(LocalSettings local, SharedSettings shared)
        {
            Write(SharedFilePath(local), shared);
            Directory.CreateDirectory(Folder);
            Write(CachePath, shared);
        }

        private static T Read<T>(string path)
        {
            using (FileStream s = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(s);
        }

        private static void Write<T>(string path, T value)
        {
            using (FileStream s = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(s, value);
        }
    }
}
