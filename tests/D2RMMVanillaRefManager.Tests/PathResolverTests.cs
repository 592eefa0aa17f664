/*
 * Covers ModScanner's discovery of mod folders, the CASC data-root lookup and PathResolver's
 * string rules for game-relative paths and ignored work folders.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace D2RMMVanillaRefManager.Tests
{
    public class PathResolverTests
    {
        [Fact]
        public void ScanFindsModsThroughNestedModsFolder()
        {
            using var folder = new TestFolder();
            folder.Write("D2RMM/mods/Beta/mod.js", "D2RMM.readJson('global/x.json');");
            folder.Write("D2RMM/mods/Beta/mod.json", "{\"name\":\"Beta\",\"version\":\"1.4\"}");
            folder.Write("D2RMM/mods/Alpha/mod.js", "");
            folder.Write("D2RMM/mods/NotAMod/readme.txt", "");

            // Scanning a folder that holds mods\ finds only subfolders with a mod.js, sorted by
            // name. Without a mod.json the version is empty, and 64 is the hex length of a SHA-256
            // hash.
            var mods = ModScanner.Scan(Path.Combine(folder.Root, "D2RMM"));

            Assert.Equal(new[] { "Alpha", "Beta" }, mods.Select(x => x.Name));
            Assert.Equal("1.4", mods[1].Version);
            Assert.Equal(string.Empty, mods[0].Version);
            Assert.Equal(64, mods[1].ModJsSha256.Length);
            Assert.Equal(Path.Combine(folder.Root, "D2RMM", "mods", "Beta"), mods[1].Path);
        }

        [Fact]
        public void CascDataRootResolvesToWorkDataData()
        {
            using var folder = new TestFolder();
            folder.Write("CascView/work/data/data/global/excel/weapons.txt", "");
            folder.Write("Other/readme.txt", "");

            // Returns the work\data\data folder when it exists. A folder lacking it, or a blank
            // input, gives an empty string.
            Assert.Equal(Path.Combine(folder.Root, "CascView", "work", "data", "data"), PathResolver.ResolveCascDataRoot(Path.Combine(folder.Root, "CascView")));
            Assert.Equal(string.Empty, PathResolver.ResolveCascDataRoot(Path.Combine(folder.Root, "Other")));
            Assert.Equal(string.Empty, PathResolver.ResolveCascDataRoot("  "));
        }

        [Fact]
        public void GamePathRules()
        {
            // Paths must start at a game folder. A leading ".\" and upper-case "HD" are accepted,
            // but a "data/" prefix and ".." climbing out are rejected.
            Assert.True(PathResolver.IsVanillaGameDataPath("global/excel/weapons.txt"));
            Assert.True(PathResolver.IsVanillaGameDataPath(@".\HD\items\items.json"));
            Assert.False(PathResolver.IsVanillaGameDataPath("data/global/excel/weapons.txt"));
            Assert.False(PathResolver.IsVanillaGameDataPath(@"global\..\..\secret.txt"));
            Assert.True(PathResolver.IsSafeRelativeGamePath("local/lng/strings/item-names.json"));
            Assert.False(PathResolver.IsSafeRelativeGamePath("../global/x.json"));
            Assert.False(PathResolver.IsSafeRelativeGamePath(""));
            // A component named 작업 or wrapped in parentheses marks a work folder. A parenthesized
            // last component counts only when lastComponentIsDirectory says it is a folder.
            Assert.True(PathResolver.ContainsIgnoredWorkDirectory(@"작업\global\x.json"));
            Assert.True(PathResolver.ContainsIgnoredWorkDirectory("hd/(backup)/x.json"));
            Assert.False(PathResolver.ContainsIgnoredWorkDirectory("hd/global/(x).json"));
            Assert.True(PathResolver.ContainsIgnoredWorkDirectory("hd/(backup)", lastComponentIsDirectory: true));
            Assert.False(PathResolver.ContainsIgnoredWorkDirectory("hd/global/ui/x.json"));
        }
    }
}
