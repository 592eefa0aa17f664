/*
 * Turns user-selected folders into the mods root or game data root the rest of the program works
 * from, and classifies relative game paths. The two resolve methods probe the disk and return an
 * empty string when nothing usable is found. The checks that split a path into segments first pass
 * it through NormalizeGamePath, so forward slashes and a leading dot or backslash prefix do not
 * change their answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace D2RMMVanillaRefManager
{
    internal static class PathResolver
    {
        public static string ResolveModsRoot(string selected)
        {
            if (string.IsNullOrWhiteSpace(selected)) return string.Empty;
            string full = Path.GetFullPath(selected.Trim());
            if (!Directory.Exists(full)) return string.Empty;
            // The folder itself is accepted if any direct child holds mod.js; otherwise a nested
            // mods folder with such a child is used. If neither matches, the selection is returned
            // unchanged and the scan finds nothing.
            if (HasDirectMods(full)) return full;
            string nested = Path.Combine(full, "mods");
            if (Directory.Exists(nested) && HasDirectMods(nested)) return nested;
            return full;
        }

        private static bool HasDirectMods(string path)
        {
            try { return Directory.EnumerateDirectories(path).Any(d => File.Exists(Path.Combine(d, "mod.js"))); }
            catch { return false; }
        }

        /// <summary>
        /// Example: selecting C:\X\work checks C:\X\work first, then work\data\data, work\data,
        /// data\data and data under it, then the same four under C:\X. The first candidate that
        /// looks like a data root wins, and repeats such as C:\X\work\data\data are removed by
        /// Distinct.
        /// </summary>
        public static string ResolveCascDataRoot(string selected)
        {
            if (string.IsNullOrWhiteSpace(selected)) return string.Empty;
            string full;
            try { full = Path.GetFullPath(selected.Trim()); }
            catch { return string.Empty; }

            var bases = new List<string>();
            if (Directory.Exists(full)) bases.Add(full);
            // The parent is added even when the selected path does not exist, so a selection that
            // has not been created yet can still resolve through its parent.
            string? parent = Directory.GetParent(full)?.FullName;
            if (!string.IsNullOrEmpty(parent)) bases.Add(parent);

            var candidates = new List<string> { full };
            foreach (string baseDir in bases.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(Path.Combine(baseDir, "work", "data", "data"));
                candidates.Add(Path.Combine(baseDir, "work", "data"));
                candidates.Add(Path.Combine(baseDir, "data", "data"));
                candidates.Add(Path.Combine(baseDir, "data"));
            }
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (LooksLikeD2RDataRoot(candidate)) return Path.GetFullPath(candidate);
            }
            return string.Empty;
        }

        private static bool LooksLikeD2RDataRoot(string path)
        {
            if (!Directory.Exists(path)) return false;
            // Any one of global, hd or local is enough; the folder need not hold all three.
            return Directory.Exists(Path.Combine(path, "global")) || Directory.Exists(Path.Combine(path, "hd")) || Directory.Exists(Path.Combine(path, "local"));
        }

        public static string NormalizeGamePath(string path)
        {
            // Example: " ./data/global " becomes "data\global", and "\\hd\x" becomes "hd\x".
            string normalized = path.Trim().Replace('/', '\\');
            while (normalized.StartsWith(".\\", StringComparison.Ordinal)) normalized = normalized.Substring(2);
            normalized = normalized.TrimStart('\\');
            return normalized;
        }

        public static bool IsSafeRelativeGamePath(string path)
        {
            // Rooted input is rejected before normalization, and any ".." segment after splitting
            // makes the path fail.
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path)) return false;
            string[] parts = NormalizeGamePath(path).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            return parts.All(x => x != "..");
        }

        public static bool IsVanillaGameDataPath(string path)
        {
            if (!IsSafeRelativeGamePath(path)) return false;
            string[] parts = NormalizeGamePath(path).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            // Only the first segment decides, and it is compared ignoring case, so "Global\x.json"
            // counts but "data\global\x.json" does not.
            string root = parts[0];
            return root.Equals("global", StringComparison.OrdinalIgnoreCase)
                || root.Equals("hd", StringComparison.OrdinalIgnoreCase)
                || root.Equals("local", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsIgnoredWorkDirectoryName(string name)
        {
            if (name == null || name.Trim().Length == 0) return false;
            string value = name.Trim();
            // A name wrapped in parentheses counts as ignored, for example "(backup)".
            if (value.Length >= 2 && value[0] == '(' && value[value.Length - 1] == ')') return true;
            foreach (char ch in value)
            {
                // These ranges are the Unicode Hangul Jamo, Hangul Compatibility Jamo and Hangul
                // Syllables blocks; a single such character anywhere in the name is enough.
                if ((ch >= '\u1100' && ch <= '\u11FF') || (ch >= '\u3130' && ch <= '\u318F') || (ch >= '\uAC00' && ch <= '\uD7AF'))
                    return true;
            }
            return false;
        }

        public static bool ContainsIgnoredWorkDirectory(string relativePath, bool lastComponentIsDirectory = false)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return false;
            string[] parts = NormalizeGamePath(relativePath).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // By default the last segment is taken to be a file name and is not checked. Example:
            // "(old)\a.txt" returns true, while "a\(old)" returns false unless
            // lastComponentIsDirectory is true.
            int limit = lastComponentIsDirectory ? parts.Length : Math.Max(0, parts.Length - 1);
            for (int index = 0; index < limit; index++)
            {
                if (IsIgnoredWorkDirectoryName(parts[index])) return true;
            }
            return false;
        }

        public static bool IsJsonOrTxt(string path)
        {
            // Path.GetExtension gives an empty string for names without an extension, which
            // matches neither.
            string ext = Path.GetExtension(path);
            return ext.Equals(".json", StringComparison.OrdinalIgnoreCase) || ext.Equals(".txt", StringComparison.OrdinalIgnoreCase);
        }
    }
}
