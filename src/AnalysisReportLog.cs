/*
 * Formats analysis results as plain text. Write builds a full run log: a header, a fixed
 * instruction block, an optional operation error and one block per requested mod. It saves the log
 * as vmgr_log.txt beside the executable and keeps the prior run as vmgr_log.old.txt.
 * BuildModDetail produces the same per-mod block for the detail dialog and adds extraction
 * results. Both go through AppendAnalysis, which passes raw status strings through the FormatFinal
 * helpers and adds a Diagnostic line from Explain to each unresolved entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace D2RMMVanillaRefManager
{
    internal static class AnalysisReportLog
    {
        /// <summary>
        /// Returns the written log path, or null when anything in the body throws, since every
        /// exception is swallowed. Blocks follow the order of requestedMods, not outcomes, and a
        /// requested mod with no outcome gets a placeholder block.
        /// </summary>
        public static string Write(IReadOnlyList<ModIdentity> requestedMods, IReadOnlyList<AnalysisOutcome> outcomes, bool cancelled, string operationError = null)
        {
            try
            {
                // If the executable path has no directory part, the log goes to the application
                // base directory instead.
                string baseDir = Path.GetDirectoryName(FrameworkCompat.ExecutablePath) ?? AppContext.BaseDirectory;
                string logPath = Path.Combine(baseDir, "vmgr_log.txt");
                string previous = Path.Combine(baseDir, "vmgr_log.old.txt");
                DateTime now = DateTime.Now;
                // 로그는 화면과 같은 정규화명 기준으로 묶어 중복 항목 때문에 실제 후보 수가 눈에 띄게 달라지지 않도록 합니다.
                Dictionary<string, AnalysisOutcome> byKey = outcomes.GroupBy(x => x.Mod.CacheKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
                var sb = new StringBuilder();
                sb.AppendLine("ZaldeTix's D2RMM 바닐라원본 추출도구 1.0.0");
                sb.AppendLine("Analyzer  : 20260819-r18");
                // Only exactly one requested mod counts as SINGLE, so an empty request list is
                // reported as BATCH.
                sb.AppendLine("RunScope  : " + (requestedMods.Count == 1 ? "SINGLE" : "BATCH"));
                sb.AppendLine("Executable: " + FrameworkCompat.ExecutablePath);
                sb.AppendLine("LogFormat : 2");
                sb.AppendLine("RefPolicy : global/hd/local JSON/TXT by code path; CascView presence is extraction-only");
                sb.AppendLine("AnalyzerProfile: typed JS semantics + canonical lexical functions + reachable target-path audit + COW");
                sb.AppendLine("통합 분석 진단 로그 / Analyzer Diagnostic Report");
                sb.AppendLine(string.Format("Time      : {0:yyyy-MM-dd HH:mm:ss}", now));
                sb.AppendLine("Scope     : " + (requestedMods.Count == 1 ? "SINGLE" : "BATCH"));
                sb.AppendLine("Cancelled : " + (cancelled ? "YES" : "NO"));
                sb.AppendLine(string.Format("Requested : {0}", requestedMods.Count));
                sb.AppendLine();
                // The instruction block always comes before any error or mod block, so it opens
                // every log.
                AppendChatGptInstructions(sb);
                if (!string.IsNullOrWhiteSpace(operationError))
                {
                    sb.AppendLine("[OPERATION ERROR]");
                    sb.AppendLine(operationError);
                    sb.AppendLine();
                }
                foreach (ModIdentity mod in requestedMods)
                {
                    sb.AppendLine(new string('=', 78));
                    AnalysisOutcome outcome;
                    // Passing a null extraction means run logs never contain an [EXTRACTION]
                    // section. If outcome.Record is null, AppendAnalysis prints the needs-analysis
                    // status.
                    if (byKey.TryGetValue(mod.CacheKey, out outcome)) AppendAnalysis(sb, mod, outcome.Record, null);
                    else
                    {
                        sb.AppendLine("[MOD] " + mod.Name);
                        sb.AppendLine("Path     : " + mod.Path);
                        sb.AppendLine("Version  : " + mod.Version);
                        sb.AppendLine("SHA256   : " + mod.ModJsSha256);
                        sb.AppendLine("Analyzer : 20260819-r18");
                        // A missing outcome is worded as interrupted by the user when the run was
                        // cancelled, and as no result otherwise.
                        sb.AppendLine("Status   : " + (cancelled ? "미완료 / 사용자 중지" : "결과 없음"));
                        sb.AppendLine("Reason   : 이 분석 실행에서 해당 모드의 최종 결과가 수집되지 않았습니다.");
                    }
                    sb.AppendLine();
                }
                // The overwrite copy runs before the new write, so the old file always holds
                // exactly the previous run. If the copy throws, the catch returns null and no new
                // log is written.
                if (File.Exists(logPath))
                    File.Copy(logPath, previous, true);
                // UTF8Encoding(false) writes the text without a byte order mark.
                File.WriteAllText(logPath, sb.ToString(), new UTF8Encoding(false));
                return logPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike Write, this passes the extraction record through, so the detail view can show an
        /// [EXTRACTION] section. Either record may be null.
        /// </summary>
        public static string BuildModDetail(ModIdentity mod, AnalysisCacheRecord analysis, ExtractionCacheRecord extraction)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ZaldeTix's D2RMM 바닐라원본 추출도구 1.0.0");
            sb.AppendLine("모드 분석 상세 / Analysis Detail");
            sb.AppendLine();
            AppendAnalysis(sb, mod, analysis, extraction);
            return sb.ToString();
        }

        /// <summary>
        /// Emits fixed numbered guidance lines for whoever reads the log. The text takes no input
        /// and is the same on every run.
        /// </summary>
        private static void AppendChatGptInstructions(StringBuilder sb)
        {
            sb.AppendLine("[CHATGPT 분석 지시문]");
            sb.AppendLine("이 로그는 D2RMM mod.js 정적 분석기의 다음 빌드 개선을 위한 진단자료이다.");
            sb.AppendLine("1. 각 미해석/실패 항목을 실제 바닐라 참조 누락 위험, 분석기 보강 대상, 비대상 오탐/제외 후보로 구분할 것.");
            sb.AppendLine("2. 단순히 미해석이라는 이유만으로 해당 API/코드 패턴을 임의 제외하지 말고 기능 손상 가능성을 우선 검토할 것.");
            sb.AppendLine("3. 결과분석에 반드시 필요한 모드파일이 현재 대화에 없으면 사용자에게 그 파일을 반드시 첨부해달라고 할 것.");
            sb.AppendLine("4. 파일 요청은 가능한 한 구체적으로 할 것. 우선 mod.js를 확인하고, 경로 계산이 mod.json/config.json/다른 JS/모드 내부 JSON·TXT 등에 의존하면 필요한 파일을 추가 요청할 것. 범위를 특정하기 어렵거나 분석 복잡도 한도/엔진 응답 없음이 발생했다면 해당 모드 전체 ZIP을 요청할 것.");
            sb.AppendLine("5. 개선 시 기존에 정상 분석되던 패턴을 손상시키지 말고, 최소 변경으로 처리할 것.");
            sb.AppendLine("6. '빠른 1차 분석 지연 → 정밀 재분석'은 실패가 아니라 스케줄링 정보다. 최종 상태와 미해석 원인을 기준으로 판단할 것.");
            sb.AppendLine("7. 모드 내부의 한글 이름 디렉터리 또는 이름 전체가 (괄호)로 둘러싸인 디렉터리는 사용자 작업용으로 간주해 분석 대상에서 제외한다. 이 제외 규칙 자체를 누락 오류로 판단하지 말 것.");
            sb.AppendLine("8. 참조목록 등록은 global/hd/local 게임 데이터 경로 형태를 기준으로 하며 CascView의 현재 파일 존재 여부로 필터링하지 않는다. CascView data에 후보 파일이 없다는 사실만으로 신규/커스텀 파일이라고 단정하지 말 것. 사용자가 아직 해당 바닐라 원본을 추출하지 않았을 수 있다.");
            sb.AppendLine("9. 빨간 상태는 실제 read 경로 미해석, 파서/엔진 오류, 복잡도 한도처럼 코드 분석 자체가 불완전한 경우로 한정한다. write/copy 후보의 바닐라 여부 불확정은 확인 필요(주의)로 취급한다.");
            sb.AppendLine("10. 다른 바닐라 JSON 내부 값에서 파생되는 경로는 코드 미해석과 구분할 것. CascView에 기반 원본이 있으면 값까지 읽어 재해석하고, 원본이 없으면 완료·확인 필요로 남길 것.");
            sb.AppendLine("11. 각 [MOD] 블록의 Analyzer/AnalyzedAt 값을 우선 확인하여 해당 블록이 어느 분석기 리비전에서 생성됐는지 독립적으로 판별할 것. 전체 로그 헤더가 없어도 이 정보로 버전을 판단할 것.");
            sb.AppendLine("12. 최신 로그는 vmgr_log.txt, 직전 로그는 vmgr_log.old.txt이다. 비교 요청이 아니라면 최신 로그를 우선 기준으로 삼을 것.");
            sb.AppendLine("13. RunScope=SINGLE은 요청 항목이 정확히 1개, BATCH는 2개 이상인 실행이다. 우클릭 '선택된 항목만 다시 분석'은 행 선택 개수에 따라 SINGLE/BATCH가 될 수 있으며, 행 선택과 체크박스 체크는 서로 다른 상태다. Analyzer와 Executable 경로까지 함께 확인하여 오래된 EXE/로그 혼동을 방지할 것.");
            sb.AppendLine("14. [PERFORMANCE]가 있으면 Phase/HotScope/LastTrace를 함께 확인하여 느린 분석 또는 중단 지점을 판별할 것. Duration만으로 병목 위치를 추정하지 말 것.");
            sb.AppendLine("15. global/hd/local 바깥의 모드 내부 TXT/JSON 경로는 추출대상에서 제외한다. 반대로 global/hd/local 아래의 JSON/TXT 경로는 CascView에 현재 파일이 없어도 코드에서 확정되면 참조목록에 올리는 것이 정상이다.");
            sb.AppendLine();
        }
        /// <summary>
        /// With a null record, only the identity lines and a needs-analysis status are printed. The
        /// Analyzer line then falls back to the constant revision, and the same happens when the
        /// record's own revision is null.
        /// </summary>
        private static void AppendAnalysis(StringBuilder sb, ModIdentity mod, AnalysisCacheRecord record, ExtractionCacheRecord extraction)
        {
            sb.AppendLine("[MOD] " + mod.Name);
            sb.AppendLine("Path     : " + mod.Path);
            sb.AppendLine("Version  : " + mod.Version);
            sb.AppendLine("SHA256   : " + mod.ModJsSha256);
            sb.AppendLine("Analyzer : " + (record?.AnalyzerRevision ?? "20260819-r18"));
            if (record != null) sb.AppendLine(string.Format("AnalyzedAt: {0:yyyy-MM-dd HH:mm:ss}", record.AnalyzedAt));
            if (record == null) sb.AppendLine("Status   : 분석 필요");
            else
            {
                sb.AppendLine("Status   : " + FormatFinalStatus(record.Status));
                sb.AppendLine("Finalized: YES");
                sb.AppendLine(string.Format("Duration : {0} ms", record.DurationMs));
                // The total is the stored ReferenceCount, while the required and candidate figures
                // are counted live from References. Strengths other than Required and Optional
                // fall into neither, so the three numbers need not add up.
                sb.AppendLine(string.Format("References : {0} (required {1}, candidate {2})", record.ReferenceCount, record.References.Count(x => x.Strength == ReferenceStrength.Required), record.References.Count(x => x.Strength == ReferenceStrength.Optional)));
                // The advisory count is derived, not stored: UnresolvedCount 5 with
                // RequiredUnresolvedCount 2 prints advisory 3.
                sb.AppendLine(string.Format("Unresolved : {0} (critical {1}, advisory {2})", record.UnresolvedCount, record.RequiredUnresolvedCount, record.UnresolvedCount - record.RequiredUnresolvedCount));
                if (!string.IsNullOrWhiteSpace(record.AnalyzerNote))
                {
                    sb.AppendLine();
                    sb.AppendLine("[ANALYZER NOTE]");
                    sb.AppendLine(record.AnalyzerNote);
                }
                AnalyzerPerformanceDiagnostics performance = record.Performance;
                // The section appears only when the diagnostics carry some data: a positive
                // operation count, any phase or hot scope, or a last phase name.
                if (performance != null && (performance.Operations > 0 || performance.Phases.Count > 0 || performance.HotScopes.Count > 0 || !string.IsNullOrWhiteSpace(performance.LastPhase)))
                {
                    sb.AppendLine();
                    sb.AppendLine("[PERFORMANCE]");
                    sb.AppendLine("Mode      : " + performance.Mode);
                    sb.AppendLine(string.Format("Operations: {0:N0}", performance.Operations));
                    foreach (AnalyzerPhaseTiming phase in performance.Phases)
                        sb.AppendLine(string.Format("Phase     : {0} | {1} ms | {2:N0} ops", phase.Phase, phase.DurationMs, phase.Operations));
                    // At most twelve hot scopes are printed, in their stored order.
                    foreach (AnalyzerScopeTiming scope in performance.HotScopes.Take(12))
                        sb.AppendLine(string.Format("HotScope  : {0} | {1} ms | {2} calls | {3:N0} ops", scope.Scope, scope.DurationMs, scope.Calls, scope.Operations));
                    // The LastTrace line depends only on LastPhase being present; LastScope may
                    // still print empty.
                    if (!string.IsNullOrWhiteSpace(performance.LastPhase))
                        sb.AppendLine(string.Format("LastTrace : {0} ms | {1:N0} ops | phase={2} | scope={3}", performance.LastElapsedMs, performance.LastOperations, performance.LastPhase, performance.LastScope));
                }
                if (!string.IsNullOrWhiteSpace(record.Error)) { sb.AppendLine(); sb.AppendLine("[ERROR]"); sb.AppendLine(record.Error); }
                if (record.References.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("[RESOLVED REFERENCES]");
                    // References are sorted case-insensitively by relative path, so their order
                    // does not depend on the order in which they were collected.
                    foreach (VanillaReference reference in record.References.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase))
                    {
                        string kind = reference.Strength == ReferenceStrength.Required ? "REQUIRED" : "CANDIDATE";
                        sb.AppendLine("- " + kind + " | " + reference.Api + " | " + reference.RelativePath);
                        sb.AppendLine("  Origin : " + reference.Origin);
                    }
                }
                if (record.Unresolved.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("[UNRESOLVED REFERENCES]");
                    // Unresolved entries keep their stored order and are numbered from 1. The
                    // numbers therefore match positions in record.Unresolved.
                    for (int i = 0; i < record.Unresolved.Count; i++)
                    {
                        UnresolvedReference item = record.Unresolved[i];
                        sb.AppendLine(string.Format("#{0} {1} | {2}", i + 1, item.Optional ? "ADVISORY" : "CRITICAL", item.Api));
                        sb.AppendLine("  Origin     : " + item.Origin);
                        sb.AppendLine("  Reason     : " + item.Detail);
                        sb.AppendLine("  Diagnostic : " + Explain(item));
                    }
                }
            }
            // Extraction details are printed even when the analysis record is null, after the
            // needs-analysis status.
            if (extraction != null)
            {
                sb.AppendLine();
                sb.AppendLine("[EXTRACTION]");
                sb.AppendLine("Status   : " + FormatFinalExtractionStatus(extraction.Status));
                sb.AppendLine("Finalized: YES");
                sb.AppendLine("DataRoot : " + extraction.DataRoot);
                sb.AppendLine(string.Format("Copied   : {0}", extraction.CopiedCount));
                sb.AppendLine(string.Format("Unverified   : {0}", extraction.UnverifiedCount));
                sb.AppendLine(string.Format("CopyFailures : {0}", extraction.CopyFailureCount));
                // Unverified items are sorted case-insensitively by path, while copy failures
                // below keep their stored order.
                if (extraction.Unverified.Count > 0)
                    foreach (ExtractionReferenceIssue item in extraction.Unverified.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase)) sb.AppendLine("- CHECK | " + item.Api + " | " + item.RelativePath + " | " + item.Reason);
                if (extraction.CopyFailures.Count > 0)
                    foreach (ExtractionCopyFailure item in extraction.CopyFailures) sb.AppendLine("- COPY FAIL | " + item.RelativePath + " | " + item.Error);
                // The extraction error is appended as raw text with no heading, right after the
                // failure lines.
                if (!string.IsNullOrWhiteSpace(extraction.Error)) sb.AppendLine(extraction.Error);
            }
        }
        /// <summary>
        /// Turns a raw extraction status into its final label. Any status not listed passes through
        /// unchanged.
        /// </summary>
        private static string FormatFinalExtractionStatus(string status)
        {
            switch (status)
            {
                case "완료": return "완료";
                case "확인 필요": return "완료 · 확인 필요";
                default: return status;
            }
        }
        /// <summary>
        /// Prefixes non-clean analysis statuses with the completed label, so a finished run reads
        /// as done plus its caveat. Unknown statuses pass through as is.
        /// </summary>
        private static string FormatFinalStatus(string status)
        {
            switch (status)
            {
                case "완료": return "완료";
                case "주의": return "완료 · 주의";
                case "미해석": return "완료 · 미해석";
                default: return status;
            }
        }
        /// <summary>
        /// Checks run in order and the first match wins, so the Api checks take priority over the
        /// Detail text. A copyFile item whose detail mentions Identifier still gets the copyFile
        /// text. Detail names such as "MemberExpression inside CallExpression" get the
        /// CallExpression text, because that check comes first.
        /// </summary>
        private static string Explain(UnresolvedReference item)
        {
            // A null Detail becomes empty, so the substring tests below cannot throw and simply
            // fail to match.
            string detail = item.Detail ?? string.Empty;
            if (item.Api == "analyzer")
                return "시간초과가 아니라 정적 분석기의 결정론적 복잡도 한도에 도달한 것입니다. 이미 확보된 참조는 유효하며, 해당 모드 소스를 확인해 분석기 보강 또는 안전한 제외 규칙을 결정해야 합니다.";
            if (detail.Contains("다른 바닐라 JSON 내부 값"))
                return "코드 구조는 읽혔지만 최종 경로가 다른 바닐라 JSON의 내용에 의존합니다. CascView에 해당 원본이 있으면 자동으로 값을 읽어 재해석하고, 원본이 아직 추출되지 않았다면 분석 실패가 아니라 확인 필요로 취급합니다.";
            if (item.Api == "copyFile")
                return "copyFile의 source/destination을 정적으로 확정하지 못했거나 JSON/TXT 대상 여부가 불명확합니다. 실제 호출부와 대상 확장자를 확인하여 비대상 에셋이면 제외 후보, JSON/TXT 가능성이 있으면 분석기 보강 대상으로 판단해야 합니다.";
            // The node-name checks ignore case. The two Korean phrase checks use plain Contains,
            // which is case-sensitive and ordinal.
            if (detail.IndexOf("Identifier", StringComparison.OrdinalIgnoreCase) >= 0)
                return "경로에 사용된 변수가 현재 정적 환경에서 값으로 환원되지 않았습니다. 변수 대입/분기/외부 설정 의존 여부를 mod.js에서 확인해야 합니다.";
            if (detail.IndexOf("CallExpression", StringComparison.OrdinalIgnoreCase) >= 0)
                return "경로가 함수 호출 결과에 의존합니다. helper 함수 반환값 또는 아직 지원하지 않는 메서드 호출 패턴인지 mod.js를 확인해야 합니다.";
            if (detail.IndexOf("MemberExpression", StringComparison.OrdinalIgnoreCase) >= 0)
                return "배열/객체 속성 접근 결과를 확정하지 못했습니다. 인덱스 또는 객체 값 전파 규칙의 보강 가능성을 확인해야 합니다.";
            if (detail.IndexOf("TemplateLiteral", StringComparison.OrdinalIgnoreCase) >= 0)
                return "템플릿 문자열 내부 표현식 일부를 확정하지 못했습니다. 해당 치환값의 생성 경로를 확인해야 합니다.";
            if (detail.Contains("인수가 없습니다"))
                return "API 호출 형식 자체가 예상과 다릅니다. 실제 D2RMM 호출인지, wrapper/별도 API인지 소스 확인이 필요합니다.";
            // Fallback for any item that matches none of the patterns above.
            return "정적 분석기가 경로를 하나 이상의 안전한 JSON/TXT 상대경로로 환원하지 못했습니다. 실제 코드 패턴을 확인한 뒤 제외 또는 분석기 보강 여부를 결정해야 합니다.";
        }
    }
}
