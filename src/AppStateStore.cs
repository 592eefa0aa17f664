/*
 * Stores the tool's settings and per-mod cache records in a JSON file beside the executable, and
 * answers cache lookups from that file. Load reads the first file it finds among the current state
 * name, a log name and two fixed older names. If the schema, tool version or analyzer revision
 * differs, it drops the mod cache. It then writes the state back and deletes the other candidate
 * files. Every access to State goes through one lock, and Save writes a temp file and swaps it in.
 * Analysis and extraction puts save through RequestCacheSave, which waits until the outermost
 * BeginCacheBatch scope is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
namespace D2RMMVanillaRefManager
{
internal sealed class AppStateStore
{
/// <summary>
/// Written to SchemaVersion on every save; a loaded file with any other value loses its mod cache.
/// </summary>
private const int CurrentSchemaVersion = 5;

/// <summary>
/// Guards State, its Mods dictionary and the batch fields. Monitor locks are reentrant, so a method
/// already holding this lock can call GetOrCreateModRecord or Save.
/// </summary>
private readonly object _sync = new object();
private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
{
WriteIndented = true
};

/// <summary>
/// Nesting count of open cache batches; while it is above zero, RequestCacheSave only sets
/// _cacheSavePending.
/// </summary>
private int _cacheBatchDepth;
private bool _cacheSavePending;

private AppStateStore(string statePath, PersistedState state)
{
StatePath = statePath;
State = state;
}

public string StatePath { get; }
public PersistedState State { get; private set; }

public static AppStateStore Load()
{
string exePath = FrameworkCompat.ExecutablePath;
string folder = Path.GetDirectoryName(exePath) ?? System.AppContext.BaseDirectory;
string exeName = Path.GetFileNameWithoutExtension(exePath);
// Example: Tool.exe in C:\X gives C:\X\Tool_state.json and C:\X\Tool_log.json.
string statePath = Path.Combine(folder, exeName + "_state.json");
string logPath = Path.Combine(folder, exeName + "_log.json");
string previousNamedStatePath = Path.Combine(folder, "D2RMMVanillaRefManager_state.json");
string previousNamedLogPath = Path.Combine(folder, "D2RMMVanillaRefManager_log.json");

DeleteLegacyRegistryData();

PersistedState state;
try
{
// The first existing path in this order wins, so a current state file hides any older one; an
// empty string means none was found.
string sourcePath =
File.Exists(statePath) ? statePath :
File.Exists(logPath) ? logPath :
File.Exists(previousNamedStatePath) ? previousNamedStatePath :
File.Exists(previousNamedLogPath) ? previousNamedLogPath :
string.Empty;

if (string.IsNullOrEmpty(sourcePath))
{
state = new PersistedState();
}
else
{
string json = File.ReadAllText(sourcePath, Encoding.UTF8);
// A JSON null literal deserializes to null, so that case also falls back to defaults.
state = JsonSerializer.Deserialize<PersistedState>(json) ?? new PersistedState();
}
}
catch
{
state = new PersistedState();
}

if (state.Settings == null)
{
state.Settings = new PersistedSettings();
}

// Rebuilds the dictionary with a case-insensitive comparer, so CacheKey lookups ignore case.
state.Mods = state.Mods == null
? new Dictionary<string, ModCacheRecord>(System.StringComparer.OrdinalIgnoreCase)
: new Dictionary<string, ModCacheRecord>(state.Mods, System.StringComparer.OrdinalIgnoreCase);

// Any mismatch clears every cached mod record but keeps the settings.
if (state.SchemaVersion != CurrentSchemaVersion
|| !string.Equals(state.ToolVersion, "1.0.0", System.StringComparison.Ordinal)
|| !string.Equals(state.AnalyzerRevision, "20260819-r18", System.StringComparison.Ordinal))
{
state.Mods.Clear();
state.SchemaVersion = CurrentSchemaVersion;
state.ToolVersion = "1.0.0";
state.AnalyzerRevision = "20260819-r18";
}

AppStateStore store = new AppStateStore(statePath, state);
// Saving here creates statePath with the current version strings before the older files below are
// deleted.
store.Save();

try
{
// Deletion runs only if the save produced the state file, so a failed save does not remove the
// only copy of older data.
if (File.Exists(statePath))
{
// Each check skips a candidate equal to statePath. For example, when the executable is named
// D2RMMVanillaRefManager, previousNamedStatePath is statePath itself.
if (!string.Equals(statePath, logPath, System.StringComparison.OrdinalIgnoreCase)
&& File.Exists(logPath))
{
File.Delete(logPath);
}
if (!string.Equals(statePath, previousNamedStatePath, System.StringComparison.OrdinalIgnoreCase)
&& File.Exists(previousNamedStatePath))
{
File.Delete(previousNamedStatePath);
}
if (!string.Equals(statePath, previousNamedLogPath, System.StringComparison.OrdinalIgnoreCase)
&& File.Exists(previousNamedLogPath))
{
File.Delete(previousNamedLogPath);
}
}
}
catch
{
}

return store;
}

public void Save()
{
lock (_sync)
{
// Any IO or serialization exception is swallowed, so callers cannot tell whether the state reached
// disk.
try
{
State.SchemaVersion = CurrentSchemaVersion;
State.ToolVersion = "1.0.0";
State.AnalyzerRevision = "20260819-r18";

string directory = Path.GetDirectoryName(StatePath);
if (!string.IsNullOrEmpty(directory))
{
Directory.CreateDirectory(directory);
}

// Writing to a .tmp sibling and then swapping leaves the previous file intact if serializing or
// writing stops partway.
string tempPath = StatePath + ".tmp";
string json = JsonSerializer.Serialize(State, _jsonOptions);
File.WriteAllText(tempPath, json, new UTF8Encoding(false));

if (File.Exists(StatePath))
{
// File.Replace needs an existing destination, hence the Move branch for the first save.
File.Replace(tempPath, StatePath, null);
}
else
{
File.Move(tempPath, StatePath);
}
}
catch
{
}
}
}

/// <summary>
/// Each call must be matched by disposing the returned scope. Nested batches save once, when the
/// outermost scope ends, and only if a put happened inside.
/// </summary>
public IDisposable BeginCacheBatch()
{
lock (_sync)
{
_cacheBatchDepth++;
}

return new CacheBatchScope(this);
}

private void RequestCacheSave()
{
lock (_sync)
{
// Inside a batch, only note that a save is owed; outside one, Save runs after this lock block is
// left.
if (_cacheBatchDepth > 0)
{
_cacheSavePending = true;
return;
}
}

Save();
}

private void EndCacheBatch()
{
bool shouldSave = false;

lock (_sync)
{
// An end without a matching begin is ignored, so the depth never drops below zero.
if (_cacheBatchDepth <= 0)
{
return;
}

_cacheBatchDepth--;
// Example: at depth 2 with a save pending, the first end moves to 1 and saves nothing; the second
// moves to 0 and saves once.
if (_cacheBatchDepth == 0 && _cacheSavePending)
{
_cacheSavePending = false;
shouldSave = true;
}
}

if (shouldSave)
{
Save();
}
}

private sealed class CacheBatchScope : IDisposable
{
private AppStateStore _owner;

public CacheBatchScope(AppStateStore owner)
{
_owner = owner;
}

public void Dispose()
{
// Exchange clears the owner atomically, so disposing a scope twice, even from two threads, lowers
// the depth only once.
AppStateStore owner = Interlocked.Exchange(ref _owner, null);
if (owner != null)
{
owner.EndCacheBatch();
}
}
}

/// <summary>
/// On a miss this inserts an empty record without saving; callers' changes to the returned record
/// reach disk on the next Save.
/// </summary>
public ModCacheRecord GetOrCreateModRecord(ModIdentity mod)
{
lock (_sync)
{
ModCacheRecord record;
if (!State.Mods.TryGetValue(mod.CacheKey, out record))
{
record = new ModCacheRecord();
State.Mods[mod.CacheKey] = record;
}

return record;
}
}

/// <summary>
/// Returns the cached analysis only when its tool version, analyzer revision, mod path, mod version
/// and script hash all match the current constants and mod; otherwise it returns null.
/// </summary>
public AnalysisCacheRecord GetValidAnalysis(ModIdentity mod)
{
lock (_sync)
{
ModCacheRecord record;
if (!State.Mods.TryGetValue(mod.CacheKey, out record) || record.Analysis == null)
{
return null;
}

AnalysisCacheRecord analysis = record.Analysis;
return IsSameMod(
analysis.ToolVersion,
analysis.AnalyzerRevision,
analysis.ModPath,
analysis.ModVersion,
analysis.ModJsSha256,
mod)
? analysis
: null;
}
}

/// <summary>
/// Adds a data-root match through PathsEqual; GetCachedExtractionSameMod runs the same check
/// without the data root.
/// </summary>
public ExtractionCacheRecord GetValidExtraction(ModIdentity mod, string dataRoot)
{
lock (_sync)
{
ModCacheRecord record;
if (!State.Mods.TryGetValue(mod.CacheKey, out record) || record.Extraction == null)
{
return null;
}

ExtractionCacheRecord extraction = record.Extraction;
if (!IsSameMod(extraction.ToolVersion, extraction.AnalyzerRevision, extraction.ModPath, extraction.ModVersion, extraction.ModJsSha256, mod))
{
return null;
}

if (!PathsEqual(extraction.DataRoot, dataRoot))
{
return null;
}

return extraction;
}
}

public ExtractionCacheRecord GetCachedExtractionSameMod(ModIdentity mod)
{
lock (_sync)
{
ModCacheRecord record;
if (!State.Mods.TryGetValue(mod.CacheKey, out record) || record.Extraction == null)
{
return null;
}

ExtractionCacheRecord extraction = record.Extraction;
return IsSameMod(extraction.ToolVersion, extraction.AnalyzerRevision, extraction.ModPath, extraction.ModVersion, extraction.ModJsSha256, mod)
? extraction
: null;
}
}

/// <summary>
/// An empty result means either no status or a status saved for another version or hash, so a
/// review stops applying once the mod changes.
/// </summary>
public string GetManualReviewStatus(ModIdentity mod)
{
lock (_sync)
{
ModCacheRecord record;
if (!State.Mods.TryGetValue(mod.CacheKey, out record))
{
return string.Empty;
}

if (!string.Equals(record.ManualReviewModVersion ?? string.Empty, mod.Version ?? string.Empty, System.StringComparison.Ordinal))
{
return string.Empty;
}

if (!string.Equals(record.ManualReviewModJsSha256 ?? string.Empty, mod.ModJsSha256 ?? string.Empty, System.StringComparison.OrdinalIgnoreCase))
{
return string.Empty;
}

return record.ManualReviewStatus ?? string.Empty;
}
}

public void SetManualReviewStatus(ModIdentity mod, string status)
{
lock (_sync)
{
ModCacheRecord record = GetOrCreateModRecord(mod);
record.ManualReviewStatus = status ?? string.Empty;
record.ManualReviewModVersion = mod.Version ?? string.Empty;
record.ManualReviewModJsSha256 = mod.ModJsSha256 ?? string.Empty;
}

// Saves at once, even inside a cache batch, unlike the puts.
Save();
}

private static void ClearManualReview(ModCacheRecord record)
{
record.ManualReviewStatus = string.Empty;
record.ManualReviewModVersion = string.Empty;
record.ManualReviewModJsSha256 = string.Empty;
}

/// <summary>
/// A new analysis clears the manual review. If the stored extraction's hash or version differs from
/// the mod, the extraction is dropped.
/// </summary>
public void PutAnalysis(ModIdentity mod, AnalysisCacheRecord analysis)
{
lock (_sync)
{
ModCacheRecord record = GetOrCreateModRecord(mod);
record.Analysis = analysis;
ClearManualReview(record);

if (record.Extraction != null)
{
if (!string.Equals(record.Extraction.ModJsSha256, mod.ModJsSha256, System.StringComparison.OrdinalIgnoreCase)
|| !string.Equals(record.Extraction.ModVersion, mod.Version, System.StringComparison.Ordinal))
{
record.Extraction = null;
}
}
}

RequestCacheSave();
}

public void PutExtraction(ModIdentity mod, ExtractionCacheRecord extraction)
{
lock (_sync)
{
ModCacheRecord record = GetOrCreateModRecord(mod);
record.Extraction = extraction;
ClearManualReview(record);
}

RequestCacheSave();
}

/// <summary>
/// Compares against the same literals Save stamps. Version is compared case-sensitively and hash
/// case-insensitively, with null treated as empty for both.
/// </summary>
private static bool IsSameMod(string toolVersion, string analyzerRevision, string modPath, string modVersion, string hash, ModIdentity mod)
{
return string.Equals(toolVersion, "1.0.0", System.StringComparison.Ordinal)
&& string.Equals(analyzerRevision, "20260819-r18", System.StringComparison.Ordinal)
&& PathsEqual(modPath, mod.Path)
&& string.Equals(modVersion ?? string.Empty, mod.Version ?? string.Empty, System.StringComparison.Ordinal)
&& string.Equals(hash ?? string.Empty, mod.ModJsSha256 ?? string.Empty, System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Blank inputs never match, not even each other. Otherwise full paths with trailing separators
/// trimmed compare case-insensitively, so C:\Mods\A\ equals c:\mods\a.
/// </summary>
internal static bool PathsEqual(string a, string b)
{
if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
{
return false;
}

try
{
string fullA = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
string fullB = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
return string.Equals(fullA, fullB, System.StringComparison.OrdinalIgnoreCase);
}
catch
{
// If either path cannot be resolved, the raw strings are compared case-insensitively instead.
return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
}
}

/// <summary>
/// Removes two per-user registry keys. A missing key raises nothing because throwOnMissingSubKey is
/// false, and a failure on one key does not stop the other.
/// </summary>
private static void DeleteLegacyRegistryData()
{
string[] names = new string[]
{
@"Software\ExampleAuthor\D2RMMVanillaExtractor",
@"Software\ExampleAuthor\D2RMMVanillaRefManager"
};

foreach (string name in names)
{
try
{
Registry.CurrentUser.DeleteSubKeyTree(name, false);
}
catch
{
}
}
}
}
}
