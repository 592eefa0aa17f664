/*
 * Finds installed mods under a user-chosen folder and records each one's name, full path, manifest
 * version and a SHA-256 of its mod.js. Scan first lets PathResolver pick the actual mods root. It
 * then treats only subfolders holding mod.js as mods, reading the version and hash through the two
 * private helpers, both of which fall back to an empty string on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace D2RMMVanillaRefManager
{
    internal static class ModScanner
    {
        public static List<ModIdentity> Scan(string selectedRoot)
        {
            string modsRoot = PathResolver.ResolveModsRoot(selectedRoot);
            var result = new List<ModIdentity>();
            // An empty or missing root yields an empty list rather than an exception.
            if (string.IsNullOrEmpty(modsRoot) || !Directory.Exists(modsRoot)) return result;

            // Folders are sorted by name, ignoring case, so the returned list follows folder names
            // regardless of the order the file system enumerates them.
            foreach (string directory in Directory.EnumerateDirectories(modsRoot).OrderBy(x => Path.GetFileName(x), StringComparer.CurrentCultureIgnoreCase))
            {
                string modJs = Path.Combine(directory, "mod.js");
                if (!File.Exists(modJs)) continue;
                result.Add(new ModIdentity
                {
                    Name = Path.GetFileName(directory),
                    Path = Path.GetFullPath(directory),
                    Version = ReadModVersion(directory),
                    ModJsSha256 = ComputeSha256(modJs)
                });
            }
            return result;
        }

        private static string ReadModVersion(string modPath)
        {
            string manifest = Path.Combine(modPath, "mod.json");
            // A missing manifest, unparsable JSON or a non-string version all give an empty
            // string, so a mod without a usable manifest is still listed.
            if (!File.Exists(manifest)) return string.Empty;
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifest, Encoding.UTF8));
                JsonElement root = document.RootElement;
                if (root.TryGetProperty("version", out JsonElement version) && version.ValueKind == JsonValueKind.String)
                    return version.GetString() ?? string.Empty;
            }
            catch { }
            return string.Empty;
        }

        private static string ComputeSha256(string path)
        {
            try
            {
                using FileStream stream = File.OpenRead(path);
                return FrameworkCompat.ComputeSha256Hex(stream);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
