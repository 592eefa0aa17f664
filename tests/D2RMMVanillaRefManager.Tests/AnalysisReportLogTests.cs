/*
 * Checks that the per-mod detail text merges analysis and extraction results into the labels and
 * counts a reader sees.
 */
using Xunit;

namespace D2RMMVanillaRefManager.Tests
{
    public class AnalysisReportLogTests
    {
        [Fact]
        public void ModDetailListsReferencesUnresolvedEntriesAndExtraction()
        {
            var mod = new ModIdentity { Name = "M", Path = "/mods/M", Version = "2.0" };
            var analysis = new AnalysisCacheRecord { Status = "주의", AnalyzerNote = "빠른 1차 분석 지연 → 정밀 재분석" };
            analysis.References.Add(new VanillaReference(@"global\excel\weapons.txt", ReferenceStrength.Required, "readTsv", "mod.js / <global>"));
            analysis.References.Add(new VanillaReference(@"hd\items\items.json", ReferenceStrength.Optional, "writeJson", "mod.js / <global>"));
            analysis.Unresolved.Add(new UnresolvedReference("writeJson", "mod.js / patch", true, "경로 표현식을 정적으로 확정하지 못했습니다 (Identifier)."));
            var extraction = new ExtractionCacheRecord { Status = "확인 필요", CopiedCount = 1, UnverifiedCount = 1 };

            string detail = AnalysisReportLog.BuildModDetail(mod, analysis, extraction);

            // The analysis status "주의" is shown after a "완료 · " prefix.
            Assert.Contains("Status   : 완료 · 주의", detail);
            // Required references count as "required", and Optional ones as "candidate".
            Assert.Contains("References : 2 (required 1, candidate 1)", detail);
            Assert.Contains(@"- REQUIRED | readTsv | global\excel\weapons.txt", detail);
            Assert.Contains(@"- CANDIDATE | writeJson | hd\items\items.json", detail);
            // An unresolved entry marked optional is numbered from #1 and labelled ADVISORY.
            Assert.Contains("#1 ADVISORY | writeJson", detail);
            Assert.Contains("빠른 1차 분석 지연 → 정밀 재분석", detail);
            // The extraction status gets the same "완료 · " prefix.
            Assert.Contains("Status   : 완료 · 확인 필요", detail);
        }
    }
}
