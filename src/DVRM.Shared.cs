/*
 * Plain data types describe what a mod needs from the vanilla game files, and what the tool
 * records while it analyses and extracts them. A ModAnalysisResult holds lists of VanillaReference
 * and UnresolvedReference together with performance diagnostics. AnalysisCacheRecord and
 * ExtractionCacheRecord add status, error and timing fields to that data, and ModCacheRecord
 * groups one of each per mod. PersistedState holds those records in a dictionary next to
 * PersistedSettings. The only behaviour is a few computed properties, so callers must keep the
 * records consistent with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2RMMVanillaRefManager
{
    /// <summary>
    /// The members are declared in order, so Optional has the underlying value 0 and Required has
    /// 1, and the enum's default value is Optional.
    /// </summary>
    internal enum ReferenceStrength
    {
        Optional,
        Required
    }

    /// <summary>
    /// As a positional record it compares by value, so two references with the same path, strength,
    /// Api and Origin are equal and collapse under Distinct or a HashSet.
    /// </summary>
    internal sealed record VanillaReference(
        string RelativePath,
        ReferenceStrength Strength,
        string Api,
        string Origin);

    /// <summary>
    /// Strength is held as a bool here, while the other reference records carry a ReferenceStrength
    /// value.
    /// </summary>
    internal sealed record UnresolvedReference(string Api, string Origin, bool Optional, string Detail);

    internal sealed record ExtractionReferenceIssue(
        string RelativePath,
        string Api,
        ReferenceStrength Strength,
        string Reason);

    internal sealed record ExtractionCopyFailure(string RelativePath, string Error);

    internal sealed class AnalyzerPhaseTiming
    {
        public string Phase { get; set; } = string.Empty;
        public long DurationMs { get; set; }
        public long Operations { get; set; }
    }

    internal sealed class AnalyzerScopeTiming
    {
        public string Scope { get; set; } = string.Empty;
        public long DurationMs { get; set; }
        public long Operations { get; set; }
        public int Calls { get; set; }
    }

    internal sealed class AnalyzerGuardedScope
    {
        public string Scope { get; set; } = string.Empty;
        public long Operations { get; set; }
        public long Limit { get; set; }
    }

    /// <summary>
    /// Every list starts empty rather than null, so callers can add to it or enumerate it at once.
    /// </summary>
    internal sealed class AnalyzerPerformanceDiagnostics
    {
        public string Mode { get; set; } = string.Empty;
        public long Operations { get; set; }
        public List<AnalyzerPhaseTiming> Phases { get; set; } = new List<AnalyzerPhaseTiming>();
        public List<AnalyzerScopeTiming> HotScopes { get; set; } = new List<AnalyzerScopeTiming>();
        public List<AnalyzerGuardedScope> GuardedScopes { get; set; } = new List<AnalyzerGuardedScope>();
        public string LastPhase { get; set; } = string.Empty;
        public string LastScope { get; set; } = string.Empty;
        public long LastElapsedMs { get; set; }
        public long LastOperations { get; set; }
    }

    internal sealed record AnalyzerProgressSnapshot(
        long ElapsedMs,
        long Operations,
        string Phase,
        string Scope);

    /// <summary>
    /// BudgetExceeded and Operations are independent settable fields, and nothing here derives one
    /// from the other.
    /// </summary>
    internal sealed class ModAnalysisResult
    {
        public List<VanillaReference> References { get; set; } = new List<VanillaReference>();
        public List<UnresolvedReference> Unresolved { get; set; } = new List<UnresolvedReference>();
        public bool BudgetExceeded { get; set; }
        public long Operations { get; set; }
        public AnalyzerPerformanceDiagnostics Performance { get; set; } = new AnalyzerPerformanceDiagnostics();
    }

    internal sealed class ModIdentity
    {
        public string Name { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string ModJsSha256 { get; init; } = string.Empty;

        /// <summary>
        /// The path is normalised into a comparable key. For example, C:\Mods\Foo\ becomes
        /// C:\MODS\FOO, because the trailing separators are trimmed and the letters upper-cased
        /// with invariant rules. An empty Path makes GetFullPath throw, so the key is only usable
        /// after Path is set.
        /// </summary>
        public string CacheKey =>
            System.IO.Path.GetFullPath(Path)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
    }

    internal sealed class AnalysisCacheRecord
    {
        /// <summary>
        /// The same ToolVersion and AnalyzerRevision literals are repeated in ExtractionCacheRecord
        /// and PersistedState. Changing one copy without the others makes newly built objects
        /// disagree.
        /// </summary>
        public string ToolVersion { get; set; } = "1.0.0";
        public string AnalyzerRevision { get; set; } = "20260819-r18";
        public string ModPath { get; set; } = string.Empty;
        public string ModName { get; set; } = string.Empty;
        public string ModVersion { get; set; } = string.Empty;
        public string ModJsSha256 { get; set; } = string.Empty;
        public string Status { get; set; } = "분석 필요";
        public string Error { get; set; } = string.Empty;
        public DateTime AnalyzedAt { get; set; }
        public long DurationMs { get; set; }
        public bool BudgetExceeded { get; set; }
        public string AnalyzerNote { get; set; } = string.Empty;
        public AnalyzerPerformanceDiagnostics Performance { get; set; } = new AnalyzerPerformanceDiagnostics();
        public List<VanillaReference> References { get; set; } = new List<VanillaReference>();
        public List<UnresolvedReference> Unresolved { get; set; } = new List<UnresolvedReference>();

        /// <summary>
        /// These counts are get-only and derived from the lists on each read. For example, three
        /// unresolved entries with one marked Optional give an UnresolvedCount of 3 and a
        /// RequiredUnresolvedCount of 2. System.Text.Json writes these values but cannot set them
        /// when reading.
        /// </summary>
        public int ReferenceCount => References.Count;
        public int UnresolvedCount => Unresolved.Count;
        public int RequiredUnresolvedCount => Unresolved.Count(x => !x.Optional);
    }

    internal sealed class ExtractionCacheRecord
    {
        public string ToolVersion { get; set; } = "1.0.0";
        public string AnalyzerRevision { get; set; } = "20260819-r18";
        public string ModPath { get; set; } = string.Empty;
        public string ModVersion { get; set; } = string.Empty;
        public string ModJsSha256 { get; set; } = string.Empty;
        public string DataRoot { get; set; } = string.Empty;
        public string Status { get; set; } = "추출 필요";
        public DateTime ExtractedAt { get; set; }
        /// <summary>
        /// Unlike AnalysisCacheRecord, the counts here are stored fields rather than derived ones,
        /// so whoever fills the record must keep them in step with the Unverified and CopyFailures
        /// lists.
        /// </summary>
        public int CopiedCount { get; set; }
        public int UnverifiedCount { get; set; }
        public int CopyFailureCount { get; set; }
        public List<ExtractionReferenceIssue> Unverified { get; set; } = new List<ExtractionReferenceIssue>();
        public List<ExtractionCopyFailure> CopyFailures { get; set; } = new List<ExtractionCopyFailure>();
        public string Error { get; set; } = string.Empty;
    }

    internal sealed class ModCacheRecord
    {
        /// <summary>
        /// Both stage records may be null independently, so a mod can have an analysis record
        /// without an extraction record, or the other way round.
        /// </summary>
        public AnalysisCacheRecord? Analysis { get; set; }
        public ExtractionCacheRecord? Extraction { get; set; }
        /// <summary>
        /// The manual review status, version and hash are plain strings that start empty, and
        /// nothing in this class ties them to Analysis or Extraction.
        /// </summary>
        public string ManualReviewStatus { get; set; } = string.Empty;
        public string ManualReviewModVersion { get; set; } = string.Empty;
        public string ManualReviewModJsSha256 { get; set; } = string.Empty;
    }

    internal sealed class PersistedSettings
    {
        public string D2RMMModsPath { get; set; } = string.Empty;
        public string CascViewPath { get; set; } = string.Empty;
        public List<string> SelectedModPaths { get; set; } = new List<string>();
        public int WindowX { get; set; } = -1;
        public int WindowY { get; set; } = -1;
        /// <summary>
        /// The window width and height default to 980 by 720.
        /// </summary>
        public int WindowWidth { get; set; } = 980;
        public int WindowHeight { get; set; } = 720;
    }

    internal sealed class PersistedState
    {
        public int SchemaVersion { get; set; } = 5;
        public string ToolVersion { get; set; } = "1.0.0";
        public string AnalyzerRevision { get; set; } = "20260819-r18";
        public PersistedSettings Settings { get; set; } = new PersistedSettings();
        /// <summary>
        /// The initializer makes key lookups ordinal and case-insensitive for the dictionary built
        /// here.
        /// </summary>
        public Dictionary<string, ModCacheRecord> Mods { get; set; } =
            new Dictionary<string, ModCacheRecord>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Analysis is nullable, so Success and Error have to be checked before using it.
    /// </summary>
    internal sealed class WorkerEnvelope
    {
        public bool Success { get; set; }
        public long DurationMs { get; set; }
        public ModAnalysisResult? Analysis { get; set; }
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// Record is nullable, and TimedOut and Cancelled are separate flags, so a caller has to
    /// inspect all three to know whether the attempt produced a usable record.
    /// </summary>
    internal sealed class AnalysisOutcome
    {
        public ModIdentity? Mod { get; init; }
        public AnalysisCacheRecord? Record { get; init; }
        public bool TimedOut { get; init; }
        public bool Cancelled { get; init; }
    }

    internal sealed class ExtractionOutcome
    {
        public ModIdentity? Mod { get; init; }
        public ExtractionCacheRecord? Record { get; init; }
    }
}
