/*
 * Copies each game file a mod was found to reference from the data root into the mod's vanilla
 * folder under the same relative path, and returns a record of the outcome. A missing source file
 * is listed as unverified rather than treated as new, and copy errors are collected per file. The
 * final status is chosen from these counts plus the analysis's unresolved entries. log.txt in the
 * mod folder is deleted first and rewritten only when the result is not the complete status. Empty
 * folders left under vanilla are pruned however the run ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace D2RMMVanillaRefManager
{
    internal static class VanillaExtractor
    {
        public static ExtractionOutcome Extract(ModIdentity mod, AnalysisCacheRecord analysis, string dataRoot, System.Threading.CancellationToken cancellationToken)
        {
            var record = new ExtractionCacheRecord
            {
                ToolVersion = "1.0.0",
                AnalyzerRevision = "20260819-r18",
                ModPath = mod.Path,
                ModVersion = mod.Version,
                ModJsSha256 = mod.ModJsSha256,
                DataRoot = dataRoot,
                ExtractedAt = DateTime.Now,
                Status = "추출 중"
            };
            string logPath = Path.Combine(mod.Path, "log.txt");
            string vanillaRoot = Path.Combine(mod.Path, "vanilla");
            try
            {
                // An earlier run's log is removed up front; if that fails, the run still proceeds.
                if (File.Exists(logPath)) File.Delete(logPath);
            }
            catch { }

            try
            {
                foreach (VanillaReference reference in analysis.References)
                {
                    // Checked once per reference, so a cancel takes effect before the next copy
                    // and is caught below as the stopped status.
                    cancellationToken.ThrowIfCancellationRequested();
                    string normalized = PathResolver.NormalizeGamePath(reference.RelativePath);
                    // Example: the reference "global/excel/a.txt" is read from
                    // dataRoot\global\excel\a.txt and written to mod\vanilla\global\excel\a.txt.
                    string source = Path.Combine(dataRoot, normalized.Replace('\\', Path.DirectorySeparatorChar));
                    string destination = Path.Combine(vanillaRoot, normalized.Replace('\\', Path.DirectorySeparatorChar));
                    if (!File.Exists(source))
                    {
                        // The reason wording differs for read APIs and all other APIs, and nothing
                        // is copied; an existing backup at the destination is left in place and
                        // noted.
                        string reason = IsReadApi(reference.Api)
                            ? "CascView data에 파일이 없습니다. 아직 해당 바닐라 파일을 추출하지 않았거나 실제 게임 데이터에 없을 수 있으므로 신규 파일로 단정하지 않습니다."
                            : "CascView data에 파일이 없어 기존 바닐라 덮어쓰기 대상인지 모드가 새로 생성하는 파일인지 판정할 수 없습니다.";
                        if (File.Exists(destination)) reason += " 기존 vanilla 백업 파일은 그대로 유지했습니다.";
                        record.Unverified.Add(new ExtractionReferenceIssue(normalized, reference.Api, reference.Strength, reason));
                        record.UnverifiedCount++;
                        continue;
                    }
                    try
                    {
                        string? destinationDirectory = Path.GetDirectoryName(destination);
                        if (!string.IsNullOrEmpty(destinationDirectory)) Directory.CreateDirectory(destinationDirectory);
                        // Overwrites an earlier copy, and a failure for one file is recorded while
                        // the loop moves on to the next reference.
                        File.Copy(source, destination, true);
                        record.CopiedCount++;
                    }
                    catch (Exception ex)
                    {
                        record.CopyFailures.Add(new ExtractionCopyFailure(normalized, ex.Message));
                        record.CopyFailureCount++;
                    }
                }
                bool unresolvedAnalysis = analysis.Unresolved.Count > 0;
                bool needsCheck = record.UnverifiedCount > 0 || unresolvedAnalysis;
                bool failed = record.CopyFailureCount > 0;
                // Copy failures outrank everything else: the status is failed if any copy failed,
                // needs-check if any reference was unverified or the analysis left unresolved
                // items, and complete otherwise. Example: 10 copied, 1 unverified and 0 failures
                // gives needs-check, and a log is written.
                record.Status = failed ? "실패" : (needsCheck ? "확인 필요" : "완료");
                if (record.Status != "완료") WriteModLog(mod, analysis, record, logPath);
                else
                {
                    try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
                }
            }
            catch (OperationCanceledException)
            {
                record.Status = "중지됨";
                record.Error = "사용자가 추출을 중지했습니다.";
            }
            catch (Exception ex)
            {
                record.Status = "실패";
                record.Error = ex.ToString();
                WriteModLog(mod, analysis, record, logPath);
            }
            finally
            {
                // Runs after success, cancellation or failure, so folders created for copies that
                // later failed are removed when they are left empty.
                PruneEmptyVanillaDirectories(vanillaRoot);
            }
            return new ExtractionOutcome { Mod = mod, Record = record };
        }

        /// <summary>
        /// Removes only empty subdirectories of the vanilla folder. Files, non-empty
        /// directories and reparse points are never deleted.
        /// </summary>
        private static void PruneEmptyVanillaDirectories(string vanillaRoot)
        {
            try
            {
                if (!Directory.Exists(vanillaRoot)) return;
                PruneEmptyDirectoriesRecursive(vanillaRoot, deleteSelf: true);
            }
            catch { }
        }

        /// <summary>
        /// Post-order prune: subdirectories are pruned first, then the directory itself
        /// is removed when it holds neither files nor subdirectories.
        /// </summary>
        private static bool PruneEmptyDirectoriesRecursive(string directory, bool deleteSelf)
        {
            try
            {
                foreach (string subDirectory in Directory.EnumerateDirectories(directory).ToList())
                {
                    try
                    {
                        FileAttributes attributes = File.GetAttributes(subDirectory);
                        // Reparse points such as junctions and symbolic links are skipped and
                        // never entered, so pruning does not descend through a link; entries whose
                        // attributes cannot be read are skipped too.
                        if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch
                    {
                        continue;
                    }
                    PruneEmptyDirectoriesRecursive(subDirectory, deleteSelf: true);
                }
                // Files and subdirectories, including skipped reparse points, are checked only
                // after the children have been pruned, so a chain of empty folders collapses
                // bottom-up in one pass. Example: a vanilla\a\b tree with no files deletes b, then
                // a, then vanilla itself.
                if (Directory.EnumerateFiles(directory).Any()) return false;
                if (Directory.EnumerateDirectories(directory).Any()) return false;
                // The delete is non-recursive, so it fails instead of removing a file that
                // appeared after the checks; the catch turns that into false.
                if (deleteSelf) Directory.Delete(directory, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsReadApi(string api) => api == "readJson" || api == "readTxt" || api == "readTsv";

        /// <summary>
        /// Builds a plain-text report with header fields, unverified references sorted by path,
        /// unresolved analysis items, copy failures, any error and a count summary, then writes it
        /// as UTF-8 without a byte-order mark. Exceptions are swallowed so that logging never
        /// changes the extraction result.
        /// </summary>
        private static void WriteModLog(ModIdentity mod, AnalysisCacheRecord analysis, ExtractionCacheRecord extraction, string logPath)
        {
            try
            {
                var builder = new StringBuilder();
                builder.AppendLine("ZaldeTix's D2RMM 바닐라원본 추출도구 1.0.0");
                builder.AppendLine("Analyzer : 20260819-r18");
                builder.AppendLine($"Time     : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                builder.AppendLine($"Mod      : {mod.Name}");
                builder.AppendLine($"Version  : {mod.Version}");
                builder.AppendLine($"DataRoot : {extraction.DataRoot}");
                builder.AppendLine();
                builder.AppendLine("[IMPORTANT]");
                builder.AppendLine("CascView data에 파일이 없다는 사실만으로 해당 경로를 신규/커스텀 파일이라고 판정하지 않습니다.");
                builder.AppendLine("아직 사용자가 그 바닐라 파일을 추출하지 않았을 가능성도 있으므로 아래 항목은 확인 대상으로 남깁니다.");
                builder.AppendLine();
                if (extraction.Unverified.Count > 0)
                {
                    builder.AppendLine("[CASC DATA 미확인 / CHECK REQUIRED]");
                    foreach (ExtractionReferenceIssue item in extraction.Unverified.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase))
                    {
                        // Required references are labelled READ/REQUIRED; every other strength is
                        // labelled CANDIDATE.
                        string severity = item.Strength == ReferenceStrength.Required ? "READ/REQUIRED" : "CANDIDATE";
                        builder.AppendLine($"- {severity} | {item.Api} | {item.RelativePath}");
                        builder.AppendLine($"  {item.Reason}");
                    }
                    builder.AppendLine();
                }
                if (analysis.Unresolved.Count > 0)
                {
                    builder.AppendLine("[ANALYSIS CHECK REQUIRED]");
                    foreach (UnresolvedReference item in analysis.Unresolved)
                    {
                        builder.AppendLine($"API      : {item.Api}");
                        builder.AppendLine($"Origin   : {item.Origin}");
                        // Optional unresolved items are marked ADVISORY, all others CRITICAL.
                        builder.AppendLine($"Severity : {(item.Optional ? "ADVISORY" : "CRITICAL")}");
                        builder.AppendLine($"Detail   : {item.Detail}");
                        builder.AppendLine();
                    }
                }
                if (extraction.CopyFailures.Count > 0)
                {
                    builder.AppendLine("[COPY FAILURE]");
                    foreach (var item in extraction.CopyFailures)
                    {
                        builder.AppendLine($"- {item.RelativePath}");
                        builder.AppendLine($"  {item.Error}");
                    }
                    builder.AppendLine();
                }
                if (!string.IsNullOrWhiteSpace(extraction.Error))
                {
                    builder.AppendLine("[ERROR]");
                    builder.AppendLine(extraction.Error);
                    builder.AppendLine();
                }
                builder.AppendLine("[SUMMARY]");
                builder.AppendLine($"References      : {analysis.ReferenceCount}");
                builder.AppendLine($"Copied          : {extraction.CopiedCount}");
                builder.AppendLine($"Casc Unverified : {extraction.UnverifiedCount}");
                builder.AppendLine($"Analysis Check  : {analysis.UnresolvedCount}");
                builder.AppendLine($"Copy Failures   : {extraction.CopyFailureCount}");
                File.WriteAllText(logPath, builder.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
