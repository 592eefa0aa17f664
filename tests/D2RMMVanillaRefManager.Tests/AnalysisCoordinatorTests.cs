/*
 * Runs AnalysisCoordinator end to end over real mod folders and collects every reported outcome
 * through a synchronous progress sink. Three scenarios are covered. Mixed mods must come back with
 * per-mod statuses. A heavy script must fall back from the quick pass to deep mode. A timed
 * cancellation must stop the running mod and skip the mods after it. The return value is checked
 * to hold only the abnormal outcomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace D2RMMVanillaRefManager.Tests
{
    public class AnalysisCoordinatorTests
    {
        [Fact]
        public async Task AnalyzesEachModInWorkerProcessesAndReportsStatuses()
        {
            using var folder = new TestFolder();
            // The C# "\\\\" becomes the JavaScript '\\', which is one backslash, so the path read
            // is global\excel\weapons.txt.
            folder.Write("mods/Good/mod.js", "const w = D2RMM.readTsv('global\\\\excel\\\\weapons.txt');\nD2RMM.writeTsv('global\\\\excel\\\\weapons.txt', w);\nD2RMM.writeJson('hd/items/items.json', []);\n");
            // The path comes from config and cannot be settled statically, so this mod is expected
            // to end as "미해석" rather than failing.
            folder.Write("mods/Unknown/mod.js", "const data = D2RMM.readJson(config.file);\n");
            // This is a syntax error, so the worker reports "실패" with the parser's "Unexpected
            // token" message.
            folder.Write("mods/Broken/mod.js", "const x = ;\n");
            // ResolveCascDataRoot expects the work\data\data layout under the CASC folder.
            folder.Write("casc/work/data/data/global/excel/weapons.txt", "name\n");
            List<ModIdentity> mods = ModScanner.Scan(Path.Combine(folder.Root, "mods"));
            var reported = new List<AnalysisOutcome>();

            List<AnalysisOutcome> abnormal = await AnalysisCoordinator.AnalyzeAsync(mods, PathResolver.ResolveCascDataRoot(Path.Combine(folder.Root, "casc")), new SyncProgress(reported.Add), CancellationToken.None);

            // Outcomes arrive in mod-name order, so reported[0] is Broken, reported[1] is Good and
            // reported[2] is Unknown.
            Assert.Equal(new[] { "Broken", "Good", "Unknown" }, reported.Select(x => x.Mod!.Name));
            AnalysisCacheRecord broken = reported[0].Record!;
            Assert.Equal("실패", broken.Status);
            Assert.Contains("Unexpected token", broken.Error);
            AnalysisCacheRecord good = reported[1].Record!;
            Assert.Equal("완료", good.Status);
            // mods is name-sorted as well, so mods[1] is Good and its hash must be carried into
            // the record.
            Assert.Equal(mods[1].ModJsSha256, good.ModJsSha256);
            // weapons.txt is both read and written, which makes it Required; items.json is only
            // written, which makes it Optional.
            Assert.Contains(good.References, x => x.RelativePath == @"global\excel\weapons.txt" && x.Strength == ReferenceStrength.Required);
            Assert.Contains(good.References, x => x.RelativePath == @"hd\items\items.json" && x.Strength == ReferenceStrength.Optional);
            Assert.Equal("미해석", reported[2].Record!.Status);
            // Only the failed mod counts as abnormal, and it must be the same instance that was
            // reported; the "미해석" mod is left out.
            Assert.Same(reported[0], Assert.Single(abnormal));
        }

        /// <summary>
        /// The nested loops make 150 × 150 = 22,500 calls, but the path depends only on x. That
        /// gives 150 distinct references, enough to exhaust the quick pass.
        /// </summary>
        private static readonly string HeavyModJs = "const a = [" + string.Join(",", Enumerable.Range(0, 150)) + "];\nfor (const x of a) { for (const y of a) { D2RMM.readJson('global/' + x + '.json'); } }\n";

        [Fact]
        public async Task RerunsInDeepModeWhenQuickPassReachesTheBudget()
        {
            using var folder = new TestFolder();
            folder.Write("mods/Heavy/mod.js", HeavyModJs);
            var reported = new List<AnalysisOutcome>();

            await AnalysisCoordinator.AnalyzeAsync(ModScanner.Scan(Path.Combine(folder.Root, "mods")), string.Empty, new SyncProgress(reported.Add), CancellationToken.None);

            AnalysisCacheRecord record = Assert.Single(reported).Record!;
            Assert.Equal("완료", record.Status);
            Assert.Equal("빠른 1차 분석 지연 → 정밀 재분석", record.AnalyzerNote);
            Assert.Equal("deep", record.Performance.Mode);
            // y never enters the path, so exactly 150 references (global\0.json to
            // global\149.json) survive the deep rerun.
            Assert.Equal(150, record.ReferenceCount);
        }

        [Fact]
        public async Task CancellationStopsTheRunningWorkerAndLeavesLaterModsAlone()
        {
            using var folder = new TestFolder();
            folder.Write("mods/A/mod.js", HeavyModJs);
            folder.Write("mods/B/mod.js", "D2RMM.readJson('global/b.json');");
            var reported = new List<AnalysisOutcome>();
            // The token fires after 700 ms, while A is still being analyzed, so B must never
            // start.
            using var cts = new CancellationTokenSource(700);

            List<AnalysisOutcome> abnormal = await AnalysisCoordinator.AnalyzeAsync(ModScanner.Scan(Path.Combine(folder.Root, "mods")), string.Empty, new SyncProgress(reported.Add), cts.Token);

            AnalysisOutcome outcome = Assert.Single(reported);
            Assert.True(outcome.Cancelled);
            Assert.Equal("중지됨", outcome.Record!.Status);
            Assert.Same(outcome, Assert.Single(abnormal));
        }

        /// <summary>
        /// Calls the handler inline, unlike Progress&lt;T&gt;, which may post to a synchronization
        /// context. That way the list is complete once AnalyzeAsync's await returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<AnalysisOutcome>
        {
            private readonly Action<AnalysisOutcome> _handler;
            public SyncProgress(Action<AnalysisOutcome> handler) { _handler = handler; }
            public void Report(AnalysisOutcome value) { _handler(value); }
        }
    }
}
