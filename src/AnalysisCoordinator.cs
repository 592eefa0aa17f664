/*
 * Analyses each mod in a child process that reruns this same assembly in worker mode, then reads
 * that process's standard output line by line. AnalyzeAsync works through the mods one at a time.
 * It first runs a "quick" pass and reruns in "deep" mode when the quick result reports an exceeded
 * budget. It reports every finished outcome through progress and returns only the timed-out,
 * cancelled or failed ones. RunWorkerAsync fills a cache record from the mod identity and the
 * worker's final JSON envelope, and it kills the worker when it stays silent too long or the token
 * is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace D2RMMVanillaRefManager
{
    internal static class AnalysisCoordinator
    {
        /// <summary>
        /// Limit on the gap between two output lines, not on total run time, so a worker that keeps
        /// printing progress is never cut off.
        /// </summary>
        private const int WorkerSilenceLimitMs = 30000;

        public static async Task<List<AnalysisOutcome>> AnalyzeAsync(IReadOnlyList<ModIdentity> mods, string dataRoot, IProgress<AnalysisOutcome> progress, CancellationToken token)
        {
            var abnormal = new List<AnalysisOutcome>();
            foreach (ModIdentity mod in mods)
            {
                // Cancellation is checked here only between mods; a running worker is stopped
                // through the delay's token in RunWorkerAsync.
                if (token.IsCancellationRequested) break;
                // Started before the quick pass, so DurationMs covers both attempts when a deep
                // rerun follows.
                var stopwatch = Stopwatch.StartNew();
                string note = string.Empty;
                AnalysisOutcome outcome = await RunWorkerAsync(mod, dataRoot, "quick", token);
                if (outcome.Record.BudgetExceeded)
                {
                    note = "빠른 1차 분석 지연 → 정밀 재분석";
                    // The deep outcome fully replaces the quick one, so the quick record is
                    // discarded.
                    outcome = await RunWorkerAsync(mod, dataRoot, "deep", token);
                }
                outcome.Record.AnalyzerNote = note;
                outcome.Record.DurationMs = stopwatch.ElapsedMilliseconds;
                progress.Report(outcome);
                if (outcome.TimedOut || outcome.Cancelled || outcome.Record.Status == "실패") abnormal.Add(outcome);
            }
            return abnormal;
        }

        private static async Task<AnalysisOutcome> RunWorkerAsync(ModIdentity mod, string dataRoot, string mode, CancellationToken token)
        {
            var record = new AnalysisCacheRecord
            {
                ModPath = mod.Path,
                ModName = mod.Name,
                ModVersion = mod.Version,
                ModJsSha256 = mod.ModJsSha256,
                AnalyzedAt = DateTime.Now
            };
            // A null data root becomes an empty argument, so the worker always gets four
            // positional arguments in this order.
            string[] arguments = { "--analyze-worker", mod.Path, dataRoot ?? string.Empty, mode };
            var startInfo = new ProcessStartInfo
            {
                FileName = typeof(WorkerEntry).Assembly.Location,
                Arguments = string.Join(" ", arguments.Select(FrameworkCompat.QuoteProcessArgument)),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Last progress line seen, kept only to describe where a silent worker stopped.
            AnalyzerProgressSnapshot? snapshot = null;
            WorkerEnvelope? envelope = null;
            using (Process process = Process.Start(startInfo))
            {
                while (true)
                {
                    Task<string> read = process.StandardOutput.ReadLineAsync();
                    // Each line gets a fresh delay. Cancelling the token ends the delay early, so
                    // both silence and cancellation land in this branch, and the token tells them
                    // apart.
                    if (await Task.WhenAny(read, Task.Delay(WorkerSilenceLimitMs, token)) != read)
                    {
                        // Kill failures are ignored, for example when the worker has already
                        // exited.
                        try { process.Kill(); } catch { }
                        if (token.IsCancellationRequested)
                        {
                            record.Status = "중지됨";
                            return new AnalysisOutcome { Mod = mod, Record = record, Cancelled = true };
                        }
                        record.Status = "엔진 응답 없음";
                        record.Performance = new AnalyzerPerformanceDiagnostics
                        {
                            Mode = mode,
                            LastPhase = snapshot?.Phase ?? string.Empty,
                            LastScope = snapshot?.Scope ?? string.Empty,
                            LastElapsedMs = snapshot?.ElapsedMs ?? 0,
                            LastOperations = snapshot?.Operations ?? 0
                        };
                        return new AnalysisOutcome { Mod = mod, Record = record, TimedOut = true };
                    }
                    string line = await read;
                    // Null means the worker closed its output stream.
                    if (line == null) break;
                    // Lines are recognised by their leading JSON property, and any other output is
                    // ignored; if several envelopes appear, the last one wins.
                    if (line.StartsWith("{\"Success\"", StringComparison.Ordinal)) envelope = JsonSerializer.Deserialize<WorkerEnvelope>(line);
                    else if (line.StartsWith("{\"ElapsedMs\"", StringComparison.Ordinal)) snapshot = JsonSerializer.Deserialize<AnalyzerProgressSnapshot>(line);
                }
                // Waiting for exit makes ExitCode readable for the failure message below.
                process.WaitForExit();
                if (envelope == null || !envelope.Success || envelope.Analysis == null)
                {
                    record.Status = "실패";
                    record.Error = envelope != null ? envelope.Error : "분석 작업자가 결과 없이 종료되었습니다. 종료 코드: " + process.ExitCode;
                    return new AnalysisOutcome { Mod = mod, Record = record };
                }
            }
            ModAnalysisResult analysis = envelope.Analysis;
            record.BudgetExceeded = analysis.BudgetExceeded;
            record.Performance = analysis.Performance;
            record.References = analysis.References;
            record.Unresolved = analysis.Unresolved;
            // Any required unresolved item gives 미해석. For example, 3 unresolved with 0 required
            // gives 주의, and 0 unresolved gives 완료.
            record.Status = record.RequiredUnresolvedCount > 0 ? "미해석" : (record.UnresolvedCount > 0 ? "주의" : "완료");
            return new AnalysisOutcome { Mod = mod, Record = record };
        }
    }
}
