/*
 * Feeds small mod.js sources to JsVanillaAnalyzer and compares the result against a text
 * rendering. The rendering lists one line per reference, followed by one line per unresolved
 * entry. The tests pin how paths are followed through functions, loops, destructuring, templates
 * and concatenation. They also cover copyFile folder expansion, values read from data-root files
 * and the work budget. Finally, they check that partly known values keep both branches of a
 * condition.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace D2RMMVanillaRefManager.Tests
{
    public class JsVanillaAnalyzerTests
    {
        /// <summary>
        /// References come first, as "Strength Api Path", then unresolved entries, as CRITICAL or
        /// ADVISORY by their Optional flag plus the API. Expected strings are in relative-path
        /// order, not source order.
        /// </summary>
        private static string Describe(ModAnalysisResult result)
        {
            return string.Join("\n", result.References.Select(x => x.Strength + " " + x.Api + " " + x.RelativePath)
                .Concat(result.Unresolved.Select(x => (x.Optional ? "ADVISORY " : "CRITICAL ") + x.Api)));
        }

        [Fact]
        public void ReferencesFollowReadsWritesAndPathExpressions()
        {
            using var folder = new TestFolder();
            // Each line reaches a path in a different way: a function parameter, for-of, a for-in
            // key lookup, forEach, a template with a const, or literal concatenation. The last two
            // calls use config values, which cannot be settled. global\f.png and
            // config\internal.json are expected to produce no entry at all.
            string source = string.Join("\n",
                "function patch(file) { const d = D2RMM.readJson(file); D2RMM.writeJson(file, d); }",
                "patch('global\\\\excel\\\\a.json');",
                "for (const f of ['hd/b.json']) { D2RMM.readJson(f); }",
                "const o = { x: 'local/lng/strings/c.json' };",
                "for (const k in o) { D2RMM.readJson(o[k]); }",
                "['global/d.txt'].forEach(p => D2RMM.readTsv(p));",
                "const lang = 'enUS';",
                "D2RMM.readJson(`local/lng/strings/${lang}.json`);",
                "D2RMM.writeJson('global/' + 'e.json', {});",
                "D2RMM.readJson('global/f.png');",
                "D2RMM.readJson('config/internal.json');",
                "D2RMM.readJson(config.input);",
                "D2RMM.writeJson(config.output, {});");

            ModAnalysisResult result = new JsVanillaAnalyzer(folder.Root).Analyze(source);

            // a.json is read and written in patch, yet comes out Required. e.json is only written,
            // so it is Optional. The unresolvable read is CRITICAL, while the unresolvable write
            // is only ADVISORY.
            Assert.Equal(string.Join("\n",
                @"Required readTsv global\d.txt",
                @"Optional writeJson global\e.json",
                @"Required readJson global\excel\a.json",
                @"Required readJson hd\b.json",
                @"Required readJson local\lng\strings\c.json",
                @"Required readJson local\lng\strings\enUS.json",
                "CRITICAL readJson",
                "ADVISORY writeJson"), Describe(result));
        }

        [Fact]
        public void CopyFileOfModFolderListsItsJsonAndTxtFilesButSkipsWorkFolders()
        {
            using var folder = new TestFolder();
            folder.Write("hd/global/ui/panel/a.json", "{}");
            folder.Write("hd/global/ui/panel/b.png", "");
            folder.Write("hd/global/ui/panel/e.txt", "");
            folder.Write("hd/global/ui/작업/c.json", "{}");
            folder.Write("hd/global/ui/(old)/d.json", "{}");

            // A folder copy expands into the .json and .txt files beneath it, all Optional. b.png
            // is skipped, and so is everything under the 작업 and (old) folders.
            ModAnalysisResult result = new JsVanillaAnalyzer(folder.Root).Analyze("D2RMM.copyFile('hd/global/ui', 'hd/global/ui', true);");

            Assert.Equal("Optional copyFile hd\\global\\ui\\panel\\a.json\nOptional copyFile hd\\global\\ui\\panel\\e.txt", Describe(result));
        }

        [Fact]
        public void PathsFromItemsJsonResolveOnlyWhenDataRootHoldsIt()
        {
            using var folder = new TestFolder();
            // With a data root, the analyzer reads items.json and takes "sword" from
            // items[0].asset. Without one, the second path stays unknown and becomes an ADVISORY
            // readJson.
            folder.Write("data/hd/items/items.json", "[{\"asset\":\"sword\"}]");
            string source = "const items = D2RMM.readJson('hd\\\\items\\\\items.json');\nD2RMM.readJson('hd/items/' + items[0].asset + '.json');";

            ModAnalysisResult withData = new JsVanillaAnalyzer(folder.Root, Path.Combine(folder.Root, "data")).Analyze(source);
            ModAnalysisResult withoutData = new JsVanillaAnalyzer(folder.Root).Analyze(source);

            Assert.Equal("Required readJson hd\\items\\items.json\nRequired readJson hd\\items\\sword.json", Describe(withData));
            Assert.Equal("Required readJson hd\\items\\items.json\nADVISORY readJson", Describe(withoutData));
        }

        [Fact]
        public void BudgetReachedKeepsFoundReferencesAndAddsAnalyzerEntry()
        {
            using var folder = new TestFolder();
            // 200 × 200 = 40,000 calls overrun the budget. References already found, such as
            // global\0.json, are kept, and a single non-optional "analyzer" entry is added.
            string source = "const a = [" + string.Join(",", Enumerable.Range(0, 200)) + "];\n"
                + "for (const x of a) { for (const y of a) { D2RMM.readJson('global/' + x + '.json'); } }";

            ModAnalysisResult result = new JsVanillaAnalyzer(folder.Root).Analyze(source);

            Assert.True(result.BudgetExceeded);
            Assert.Contains(result.References, x => x.RelativePath == @"global\0.json");
            UnresolvedReference budget = Assert.Single(result.Unresolved);
            Assert.Equal("analyzer", budget.Api);
            Assert.False(budget.Optional);
        }

        [Fact]
        public void PartlyKnownValueStaysUnknownInTemplatesAndJoins()
        {
            using var folder = new TestFolder();
            // lang is either config.lang or 'enUS'. Neither the template nor the join may fold it
            // to 'enUS', so all four branches are followed.
            string source = string.Join("\n",
                "const lang = config.lang || 'enUS';",
                "if (`${lang}` === 'enUS') { D2RMM.readTsv('global/a.txt'); } else { D2RMM.readTsv('global/b.txt'); }",
                "if (['x', lang].join('') === 'xenUS') { D2RMM.readTsv('global/c.txt'); } else { D2RMM.readTsv('global/d.txt'); }");

            ModAnalysisResult result = new JsVanillaAnalyzer(folder.Root).Analyze(source);

            Assert.Equal(string.Join("\n",
                @"Required readTsv global\a.txt",
                @"Required readTsv global\b.txt",
                @"Required readTsv global\c.txt",
                @"Required readTsv global\d.txt"), Describe(result));
        }

        [Fact]
        public void LoopsAndPatternsFollowWhatTheScriptRuns()
        {
            using var folder = new TestFolder();
            // Expected results: the loop starts at index 1, so only b is read, and rest[0] is d.
            // k++ returns 0 but leaves k at 1, which picks f. A return inside a loop over an
            // unknown list may never run, so g and h stay reachable. files[0], first and skipped
            // are never passed to D2RMM. The D2RMM[writeJson] call is expected to add no entry.
            string source = string.Join("\n",
                "const files = ['global/a.txt', 'global/b.txt'];",
                "for (let i = 1; i < files.length; i++) { D2RMM.readTsv(files[i]); }",
                "const [first, ...rest] = ['global/c.txt', 'global/d.txt'];",
                "D2RMM.readTsv(rest[0]);",
                "const paths = ['global/e.txt', 'global/f.txt'];",
                "let k = 0;",
                "const skipped = paths[k++];",
                "D2RMM.readTsv(paths[k]);",
                "function load(list) { for (const x of list) { return x; } D2RMM.readTsv('global/g.txt'); }",
                "load(config.list);",
                "function loadKey(map) { for (const key in map) { return key; } D2RMM.readTsv('global/h.txt'); }",
                "loadKey(config.map);",
                "const writeJson = 'readTsv';",
                "D2RMM[writeJson]('global/i.txt');");

            ModAnalysisResult result = new JsVanillaAnalyzer(folder.Root).Analyze(source);

            Assert.Equal(string.Join("\n",
                @"Required readTsv global\b.txt",
                @"Required readTsv global\d.txt",
                @"Required readTsv global\f.txt",
                @"Required readTsv global\g.txt",
                @"Required readTsv global\h.txt"), Describe(result));
        }

        [Fact]
        public void ValuesThatMayDifferKeepBothBranchesAndComputeLikeJavaScript()
        {
            using var folder = new TestFolder();
            // The join builds 300 parts while the comparison string holds only the first 256. Both
            // g and h are expected, so that equality is not settled either way.
            string parts = string.Join(", ", Enumerable.Range(0, 300).Select(x => "'p" + x + "'"));
            string first256 = string.Concat(Enumerable.Range(0, 256).Select(x => "p" + x));
            string source = string.Join("\n",
                "const o = config.f ? { length: 2 } : { length: 0.5 };",
                "if (o.length + 1 === 3) { D2RMM.readTsv('global/a.txt'); } else { D2RMM.readTsv('global/b.txt'); }",
                "const v = config.f ? ['x'] : 'x';",
                "if (Array.isArray(v)) { D2RMM.readTsv('global/c.txt'); } else { D2RMM.readTsv('global/d.txt'); }",
                "if (v === 'x') { D2RMM.readTsv('global/e.txt'); } else { D2RMM.readTsv('global/f.txt'); }",
                "if ([" + parts + "].join('') === '" + first256 + "') { D2RMM.readTsv('global/g.txt'); } else { D2RMM.readTsv('global/h.txt'); }",
                "if (JSON.stringify('한<b>') === '\"한<b>\"') { D2RMM.readTsv('global/i.txt'); } else { D2RMM.readTsv('global/j.txt'); }",
                "let n = 1;",
                "n /= 0;",
                "D2RMM.readTsv('global/' + n + '.txt');",
                "D2RMM.readTsv('global/k.txt'.split()[0]);");

            ModAnalysisResult result = new JsVanillaAnalyzer(folder.Root).Analyze(source);

            Assert.Equal(string.Join("\n",
                @"Required readTsv global\a.txt",
                @"Required readTsv global\b.txt",
                @"Required readTsv global\c.txt",
                @"Required readTsv global\d.txt",
                @"Required readTsv global\e.txt",
                @"Required readTsv global\f.txt",
                @"Required readTsv global\g.txt",
                @"Required readTsv global\h.txt",
                @"Required readTsv global\i.txt",
                @"Required readTsv global\Infinity.txt",
                @"Optional readTsv global\j.txt",
                @"Required readTsv global\k.txt"), Describe(result));
        }
    }
}
