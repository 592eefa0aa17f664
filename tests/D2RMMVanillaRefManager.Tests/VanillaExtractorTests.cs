/*
 * Runs VanillaExtractor against a fake data root. It checks which referenced files get copied into
 * the mod's vanilla folder, how missing ones are logged, how a later complete run cleans up, and
 * that a cancelled token stops work before anything is written.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace D2RMMVanillaRefManager.Tests
{
    public class VanillaExtractorTests
    {
        private static AnalysisCacheRecord Analysis(params VanillaReference[] references)
        {
            var analysis = new AnalysisCacheRecord { Status = "완료" };
            analysis.References.AddRange(references);
            return analysis;
        }

        [Fact]
        public void CopiesReferencesIntoVanillaFolderAndLogsMissingOnes()
        {
            using var folder = new TestFolder();
            folder.Write("data/global/excel/weapons.txt", "name\tlevel\n");
            folder.Write("mods/M/mod.js", "");
            var mod = new ModIdentity { Name = "M", Path = Path.Combine(folder.Root, "mods", "M") };
            string dataRoot = Path.Combine(folder.Root, "data");
            var weapons = new VanillaReference(@"global\excel\weapons.txt", ReferenceStrength.Required, "readTsv", "mod.js / <global>");
            var missing = new VanillaReference(@"hd\items\items.json", ReferenceStrength.Optional, "writeJson", "mod.js / <global>");

            // weapons.txt exists and is copied with its content unchanged. items.json is absent
            // from the data root, so the status becomes "확인 필요", the file is listed as unverified
            // and log.txt records it as a CANDIDATE.
            ExtractionCacheRecord partial = VanillaExtractor.Extract(mod, Analysis(weapons, missing), dataRoot, CancellationToken.None).Record!;

            Assert.Equal("확인 필요", partial.Status);
            Assert.Equal(1, partial.CopiedCount);
            Assert.Equal(@"hd\items\items.json", Assert.Single(partial.Unverified).RelativePath);
            Assert.Equal("name\tlevel\n", File.ReadAllText(Path.Combine(mod.Path, "vanilla", "global", "excel", "weapons.txt")));
            Assert.Contains("CANDIDATE | writeJson | hd\\items\\items.json", File.ReadAllText(Path.Combine(mod.Path, "log.txt")));

            // An empty hd\items folder is planted before the second run, which references only
            // weapons.txt.
            Directory.CreateDirectory(Path.Combine(mod.Path, "vanilla", "hd", "items"));
            ExtractionCacheRecord complete = VanillaExtractor.Extract(mod, Analysis(weapons), dataRoot, CancellationToken.None).Record!;

            // A complete run removes log.txt and leaves no folder under vanilla except global, so
            // the planted hd folder is gone.
            Assert.Equal("완료", complete.Status);
            Assert.False(File.Exists(Path.Combine(mod.Path, "log.txt")));
            Assert.Equal(new[] { Path.Combine(mod.Path, "vanilla", "global") }, Directory.GetDirectories(Path.Combine(mod.Path, "vanilla")));
        }

        [Fact]
        public void CancelledTokenStopsExtraction()
        {
            using var folder = new TestFolder();
            folder.Write("data/global/excel/weapons.txt", "");
            var mod = new ModIdentity { Name = "M", Path = Path.Combine(folder.Root, "M") };
            var analysis = Analysis(new VanillaReference(@"global\excel\weapons.txt", ReferenceStrength.Required, "readTsv", "mod.js"));

            // The token is already cancelled, so the status is "중지됨" and the vanilla folder is
            // never created.
            ExtractionCacheRecord record = VanillaExtractor.Extract(mod, analysis, Path.Combine(folder.Root, "data"), new CancellationToken(true)).Record!;

            Assert.Equal("중지됨", record.Status);
            Assert.False(Directory.Exists(Path.Combine(mod.Path, "vanilla")));
        }
    }
}
