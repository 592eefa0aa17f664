/*
 * Defines the abstract values and variable environments a JavaScript analyzer uses to track what
 * each name may hold. AValue is a set-like summary of possible values: scalar kind bits with their
 * textual forms, a capped list of distinct array elements, object properties, statically known key
 * names, and flags for unknown, external-data and memo-stable states. Env maps names to AValues
 * and offers deep, shared and selective copies, plus a merge that unions two branches. Signatures
 * built from an AValue deduplicate array elements, key memo lookups and size recursion budgets.
 * Writes through SetNested, or reads into array elements through GetNested, clear MemoStable so an
 * altered value is no longer accepted as a memo key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Esprima;

namespace D2RMMVanillaRefManager
{
    internal sealed partial class JsVanillaAnalyzer
    {
        /// <summary>
        /// Records one observed call: the argument values, the outer values and outer function
        /// scopes seen at the call, and a Signature string for the whole call.
        /// </summary>
        private sealed record ObservedFunctionInvocation(
            List<AValue> Args,
            Dictionary<string, AValue> OuterValues,
            List<Dictionary<string, List<FunctionInfo>>> OuterFunctionScopes,
            string Signature);
        /// <summary>
        /// Facts gathered about one function node. The constructor fixes most of them;
        /// PureMemoStructureEligible stays null until something assigns it, and RuntimeBindings can
        /// be replaced later.
        /// </summary>
        private sealed class FunctionInfo
        {
            /// <summary>
            /// The sets are stored by reference, not copied, so a caller that later changes a
            /// passed HashSet changes this FunctionInfo as well.
            /// </summary>
            public FunctionInfo(JsonElement node, HashSet<string> localNames, bool hasCostlyControlFlow, bool mutatesParameters, HashSet<string> outerMutationNames, HashSet<string> outerReadNames)
            {
                Node = node;
                LocalNames = localNames;
                HasCostlyControlFlow = hasCostlyControlFlow;
                MutatesParameters = mutatesParameters;
                OuterMutationNames = outerMutationNames;
                OuterReadNames = outerReadNames;
            }
            public JsonElement Node { get; }
            public HashSet<string> LocalNames { get; }
            public bool HasCostlyControlFlow { get; }
            public bool MutatesParameters { get; }
            public HashSet<string> OuterMutationNames { get; }
            public HashSet<string> OuterReadNames { get; }
            public bool? PureMemoStructureEligible { get; set; }
            public Dictionary<string, List<FunctionInfo>> RuntimeBindings { get; set; }
        }
        private sealed class MutableScopeTiming
        {
            public long DurationMs { get; set; }
            public long Operations { get; set; }
            public int Calls { get; set; }
        }
        /// <summary>
        /// A class rather than a value, so every ExecContext copy holding the same FlowState sees
        /// Returned as soon as one of them sets it.
        /// </summary>
        private sealed class FlowState
        {
            public bool Returned { get; set; }
        }
        /// <summary>
        /// Because this is a record, a `with` copy gets a new ScopeName or depth but keeps the same
        /// Returns list and Flow object, so results and early returns are shared with the context
        /// it was copied from.
        /// </summary>
        private sealed record ExecContext(
            string ScopeName,
            int OptionalDepth = 0,
            List<AValue> Returns = null,
            bool StandaloneInspection = false,
            bool StaticAudit = false,
            FlowState Flow = null,
            bool AuditTargetFollows = false);
        private sealed class Env
        {
            /// <summary>
            /// Ordinal comparison keeps names case-sensitive, so `x` and `X` are separate bindings.
            /// </summary>
            private readonly Dictionary<string, AValue> _values = new Dictionary<string, AValue>(StringComparer.Ordinal);
            /// <summary>
            /// A missing name yields a fresh unknown value instead of null, so callers need no null
            /// checks; a miss does not add the name.
            /// </summary>
            public AValue Get(string name)
            {
                return _values.TryGetValue(name, out AValue value)
                    ? value
                    : AValue.UnknownValue();
            }
            public bool Contains(string name) => _values.ContainsKey(name);
            public IEnumerable<string> Names => _values.Keys;
            /// <summary>
            /// Set stores a deep clone, so later changes to the caller's value do not reach this
            /// binding. SetShared stores the same instance, so both holders see each other's
            /// mutations.
            /// </summary>
            public void Set(string name, AValue value) => _values[name] = value.Clone();
            public void SetShared(string name, AValue value) => _values[name] = value;
            /// <summary>
            /// Every value is deep-cloned, so the copy can be mutated without touching this
            /// environment.
            /// </summary>
            public Env Clone()
            {
                Env copy = new Env();
                foreach (KeyValuePair<string, AValue> entry in _values)
                    copy._values[entry.Key] = entry.Value.Clone();
                return copy;
            }
            /// <summary>
            /// Copies only the dictionary; both environments keep pointing at the same AValue
            /// instances.
            /// </summary>
            public Env CloneShared()
            {
                Env copy = new Env();
                foreach (KeyValuePair<string, AValue> entry in _values)
                    copy._values[entry.Key] = entry.Value;
                return copy;
            }
            /// <summary>
            /// Only the listed names are deep-cloned; all others remain shared with this
            /// environment.
            /// </summary>
            public Env CloneSelective(ISet<string> deepCloneNames)
            {
                Env copy = new Env();
                foreach (KeyValuePair<string, AValue> entry in _values)
                    copy._values[entry.Key] = deepCloneNames.Contains(entry.Key)
                        ? entry.Value.Clone()
                        : entry.Value;
                return copy;
            }
            /// <summary>
            /// Clearing first drops names that exist only here. The entries taken from other are
            /// shared, not cloned.
            /// </summary>
            public void CopyFrom(Env other)
            {
                _values.Clear();
                foreach (KeyValuePair<string, AValue> entry in other._values)
                    _values[entry.Key] = entry.Value;
            }
            /// <summary>
            /// Writes the join of two branch environments into this one, without clearing names
            /// that neither branch has. A name bound to the same instance in both branches keeps
            /// that instance, which preserves aliasing. Otherwise a new value unions whatever each
            /// branch holds; for example x = "a" in one branch and x = "b" in the other gives x
            /// with both strings. A name present in only one branch keeps that branch's content. A
            /// union that comes out empty becomes unknown.
            /// </summary>
            public void Merge(Env a, Env b)
            {
                foreach (string name in a._values.Keys.Concat(b._values.Keys).Distinct(StringComparer.Ordinal))
                {
                    bool hasA = a._values.TryGetValue(name, out AValue av);
                    bool hasB = b._values.TryGetValue(name, out AValue bv);
                    if (hasA && hasB && ReferenceEquals(av, bv))
                    {
                        _values[name] = av;
                        continue;
                    }
                    AValue merged = AValue.Empty();
                    if (hasA) merged.UnionWith(av);
                    if (hasB) merged.UnionWith(bv);
                    _values[name] = merged.IsEmpty ? AValue.UnknownValue() : merged;
                }
            }
        }
        private sealed partial class AValue
        {
            /// <summary>
            /// A bit set of scalar kinds; HasScalar and HasAnyScalar test its bits.
            /// </summary>
            public ScalarKind ScalarKinds { get; private set; }
            /// <summary>
            /// Lazy index of element signatures used by AppendArrayValue to skip duplicates; null
            /// means it must be rebuilt from Array.
            /// </summary>
            private HashSet<string> _arraySignatures;
            public bool HasScalar(ScalarKind kind) => (ScalarKinds & kind) != 0;
            public bool HasAnyScalar => ScalarKinds != 0;
            public List<AValue> Array { get; private set; }
            public Dictionary<string, AValue> Object { get; private set; }
            public ISet<string> StaticObjectKeys { get; private set; }
            public bool Unknown { get; private set; }
            public bool ExternalDataDependent { get; private set; }
            public bool MemoStable { get; private set; }
            /// <summary>
            /// An allocated but empty Array or Object still counts as empty here, while
            /// IsOnlyUnknown requires both containers to be null.
            /// </summary>
            public bool IsEmpty => Strings.Count == 0 && ScalarKinds == 0 && (Array == null || Array.Count == 0) && (Object == null || Object.Count == 0) && (StaticObjectKeys == null || StaticObjectKeys.Count == 0) && !Unknown;
            public bool IsOnlyUnknown => Unknown && Strings.Count == 0 && ScalarKinds == 0 && Array == null && Object == null && (StaticObjectKeys == null || StaticObjectKeys.Count == 0);
            public AValue MarkExternalDataDependent() { ExternalDataDependent = true; return this; }
            /// <summary>
            /// Can only set the flag, never clear it.
            /// </summary>
            public AValue WithExternalDataDependency(bool enabled) { if (enabled) ExternalDataDependent = true; return this; }
            /// <summary>
            /// Static keys come first, then Object keys not already yielded, so no key is produced
            /// twice.
            /// </summary>
            public IEnumerable<string> GetKnownObjectKeys()
            {
                if (StaticObjectKeys != null)
                    foreach (string key in StaticObjectKeys)
                        yield return key;
                if (Object != null)
                    foreach (string key in Object.Keys)
                        if (StaticObjectKeys == null || !StaticObjectKeys.Contains(key))
                            yield return key;
            }
            public bool HasKnownObjectKey(string key)
            {
                return (Object != null && Object.ContainsKey(key))
                    || (StaticObjectKeys != null && StaticObjectKeys.Contains(key));
            }
            /// <summary>
            /// Treats the array as a set of distinct element values. Every append clears MemoStable
            /// and merges in the external-data flag, even when the element is a duplicate and is
            /// dropped. Once 4096 elements exist, the array is marked unknown instead of growing. A
            /// new element is stored as a clone.
            /// </summary>
            public void AppendArrayValue(AValue value)
            {
                MemoStable = false;
                ExternalDataDependent |= value.ExternalDataDependent;
                if (Array == null) Array = new List<AValue>();
                if (Array.Count >= 4096) { Unknown = true; return; }
                string signature = value.Signature;
                EnsureArraySignatureIndex();
                if (!_arraySignatures.Add(signature))
                    return;
                Array.Add(value.Clone());
            }
            /// <summary>
            /// Rebuilds the index from the current elements when an earlier step has discarded it.
            /// </summary>
            private void EnsureArraySignatureIndex()
            {
                if (_arraySignatures != null)
                    return;
                HashSet<string> signatures = new HashSet<string>(StringComparer.Ordinal);
                if (Array != null)
                    foreach (AValue existing in Array)
                        signatures.Add(existing.Signature);
                _arraySignatures = signatures;
            }
            private void InvalidateArraySignatureIndex()
            {
                _arraySignatures = null;
            }
            /// <summary>
            /// Object properties take precedence over array indexes at each step. A missing key, an
            /// index that is non-numeric or out of range, or a scalar returns null. For example,
            /// the path ["a","0"] on {a:[x]} returns x. Stepping into an array drops the signature
            /// index and clears the element's MemoStable, because the caller may mutate the
            /// returned element and change its signature.
            /// </summary>
            public AValue GetNested(IReadOnlyList<string> path)
            {
                AValue cur = this;
                foreach (string p in path)
                {
                    if (cur.Object != null)
                    {
                        if (!cur.Object.TryGetValue(p, out AValue v))
                            return null;
                        cur = v;
                        continue;
                    }
                    if (cur.Array != null && int.TryParse(p, out int idx) && idx >= 0 && idx < cur.Array.Count)
                    {
                        cur.InvalidateArraySignatureIndex();
                        cur = cur.Array[idx];
                        cur.MemoStable = false;
                        continue;
                    }
                    return null;
                }
                return cur;
            }
            /// <summary>
            /// Intermediate numeric steps into an array pad it with unknown fillers up to 4096
            /// entries; an index past that marks the array unknown and abandons the write. A known
            /// scalar with no Object ignores the write. A missing intermediate key gets a new
            /// object, which inherits unknown and external-data flags from an unknown parent. For
            /// example, path ["k","3"] where k holds one element pads indexes 1 and 2 and stores a
            /// clone at 3.
            /// </summary>
            public void SetNested(IReadOnlyList<string> path, AValue value)
            {
                if (path.Count == 0) return;
                AValue cur = this;
                cur.MemoStable = false;
                for (int i = 0; i < path.Count - 1; i++)
                {
                    string p = path[i];
                    if (cur.Array != null && int.TryParse(p, out int idx) && idx >= 0)
                    {
                        cur.InvalidateArraySignatureIndex();
                        while (cur.Array.Count <= idx && cur.Array.Count < 4096) cur.Array.Add(cur.Unknown ? UnknownValue(cur.ExternalDataDependent) : UnknownValue());
                        if (idx >= cur.Array.Count) { cur.Unknown = true; return; }
                        cur = cur.Array[idx];
                        cur.MemoStable = false;
                        continue;
                    }
                    if (cur.Object == null) { if (cur.HasAnyScalar && !cur.Unknown) return; cur.Object = new Dictionary<string, AValue>(StringComparer.Ordinal); }
                    if (!cur.Object.TryGetValue(p, out AValue next))
                    {
                        next = cur.Unknown ? UnknownValue(cur.ExternalDataDependent) : new AValue();
                        next.Object = new Dictionary<string, AValue>(StringComparer.Ordinal);
                        cur.Object[p] = next;
                    }
                    cur = next;
                    cur.MemoStable = false;
                }
                string last = path[path.Count - 1];
                if (cur.Array != null && int.TryParse(last, out int lastIdx) && lastIdx >= 0)
                {
                    cur.InvalidateArraySignatureIndex();
                    while (cur.Array.Count <= lastIdx && cur.Array.Count < 4096) cur.Array.Add(cur.Unknown ? UnknownValue(cur.ExternalDataDependent) : UnknownValue());
                    if (lastIdx < cur.Array.Count) cur.Array[lastIdx] = value.Clone();
                    else cur.Unknown = true;
                    return;
                }
                if (cur.Object == null) { if (cur.HasAnyScalar && !cur.Unknown) return; cur.Object = new Dictionary<string, AValue>(StringComparer.Ordinal); }
                cur.Object[last] = value.Clone();
            }
            public bool IsDeepMemoStable(int depth = 0)
            {
                // Only known static package data may be reachable from a memo key. Unknown
                // values, Maps/arrays whose identity is a mutable heap address, and static map
                // values whose truth is conditional are rejected rather than speculatively keyed.
                if (!MemoStable || Unknown || depth > 16 || StaticObjectKeys != null) return false;
                // Past depth 16, or above the element and key caps, the value is refused, so large
                // or deep structures never key a memo.
                if (Array != null)
                {
                    if (Array.Count > 4096) return false;
                    foreach (AValue item in Array)
                        if (!item.IsDeepMemoStable(depth + 1)) return false;
                }
                if (Object != null)
                {
                    if (Object.Count > MaxKnownObjectKeys) return false;
                    foreach (AValue item in Object.Values)
                        if (!item.IsDeepMemoStable(depth + 1)) return false;
                }
                return true;
            }
            /// <summary>
            /// A stable container is identified by its object-identity hash with an "R" prefix, so
            /// equal contents in different instances get different keys. A stable scalar is
            /// identified by its kind bits and sorted strings, for example "S&lt;kind&gt;:a|b".
            /// Unstable values return null.
            /// </summary>
            public string TryGetMemoIdentity()
            {
                return IsDeepMemoStable()
                    ? ((Array != null || Object != null)
                        ? "R" + RuntimeHelpers.GetHashCode(this).ToString(CultureInfo.InvariantCulture)
                        : "S" + ((int)ScalarKinds).ToString(CultureInfo.InvariantCulture) + ":" + string.Join("|", Strings.OrderBy(x => x, StringComparer.Ordinal)))
                    : null;
            }
            public string RecursionSignature
            {
                get
                {
                    // Budget identity must NOT descend through arbitrarily-sized arrays/Maps.
                    // Keep only an O(1)-sized structural head here. The deep signature remains
                    // for value deduplication and behavior caching.
                    if (!Unknown && (Array != null || Object != null || StaticObjectKeys != null))
                        return "R:" + RuntimeHelpers.GetHashCode(this).ToString(CultureInfo.InvariantCulture);

                    // Known containers have already returned, so the container branches below only
                    // describe unknown values. For example, an unknown 20-element array gives
                    // "UA:20:" followed by shallow shapes of its first 8 elements.
                    string kind = Unknown ? "U" : "K";
                    if (Array != null)
                    {
                        IEnumerable<string> childSignatures = Array.Take(8).Select(x => x.ShallowShapeSignature());
                        return kind + "A:" + Array.Count.ToString(CultureInfo.InvariantCulture) + ":" + string.Join(",", childSignatures);
                    }
                    if (Object != null || StaticObjectKeys != null)
                    {
                        List<string> keys = GetKnownObjectKeys().OrderBy(x => x, StringComparer.Ordinal).Take(16).ToList();
                        // Counting at most 17 keys is enough to decide whether the ",..." marker
                        // is needed, without enumerating every key.
                        int keyCount = GetKnownObjectKeys().Take(17).Count();
                        IEnumerable<string> childSignatures = keys.Select(key =>
                            Object != null && Object.TryGetValue(key, out AValue v)
                                ? key + "=" + v.ShallowShapeSignature()
                                : key + "=#");
                        return kind + "O:" + string.Join(",", childSignatures) + (keyCount > 16 ? ",..." : string.Empty);
                    }
                    // A known value with no content signs as "", and an unknown one with no
                    // content signs as "?".
                    if (!HasAnyScalar && Strings.Count == 0)
                        return Unknown ? "?" : string.Empty;
                    return kind + "S" + ((int)ScalarKinds).ToString(CultureInfo.InvariantCulture) + ":" + string.Join("|", Strings.OrderBy(x => x, StringComparer.Ordinal).Take(8)) + (Strings.Count > 8 ? "|..." : string.Empty);
                }
            }
            /// <summary>
            /// Describes one level only: the array length capped at 32, the first 4 sorted keys, or
            /// the first 2 sorted strings, with "E" for an empty known value.
            /// </summary>
            private string ShallowShapeSignature()
            {
                string kind = Unknown ? "U" : "K";
                if (Array != null)
                    return kind + "A" + Math.Min(Array.Count, 32).ToString(CultureInfo.InvariantCulture);
                if (Object != null || StaticObjectKeys != null)
                {
                    IEnumerable<string> keys = GetKnownObjectKeys().OrderBy(x => x, StringComparer.Ordinal).Take(4);
                    return kind + "O" + string.Join(",", keys);
                }
                if (HasAnyScalar || Strings.Count > 0)
                    return kind + "S" + ((int)ScalarKinds).ToString(CultureInfo.InvariantCulture) + ":" + string.Join("|", Strings.OrderBy(x => x, StringComparer.Ordinal).Take(2));
                return Unknown ? "?" : "E";
            }
            /// <summary>
            /// The deep signature recurses into elements and properties. Unknown collapses to "?"
            /// whatever else is held. Static keys list names only, not values. Arrays, maps and
            /// strings are cut at their caps with a "..." marker, so values that agree up to the
            /// caps share a signature.
            /// </summary>
            public string Signature => Unknown
                ? "?"
                : Array != null
                    ? "[" + string.Join(",", Array.Take(LargePatchPayloadItemThreshold).Select(x => x.Signature)) + (Array.Count > LargePatchPayloadItemThreshold ? ",..." : string.Empty) + "]"
                    : StaticObjectKeys != null
                        ? "{keys:" + string.Join(",", GetKnownObjectKeys().OrderBy(x => x, StringComparer.Ordinal).Take(LargePatchMapThreshold)) + ((StaticObjectKeys.Count + (Object?.Keys.Count(k => !StaticObjectKeys.Contains(k)) ?? 0) > LargePatchMapThreshold) ? ",..." : string.Empty) + "}"
                    : Object != null
                        ? "{" + string.Join(",", Object.OrderBy(x => x.Key, StringComparer.Ordinal).Take(LargePatchMapThreshold).Select(x => x.Key + ":" + x.Value.Signature)) + (Object.Count > LargePatchMapThreshold ? ",..." : string.Empty) + "}"
                        : "S" + ((int)ScalarKinds).ToString(CultureInfo.InvariantCulture) + ":" + string.Join("|", Strings.OrderBy(x => x, StringComparer.Ordinal).Take(256)) + (Strings.Count > 256 ? "|..." : string.Empty);
            /// <summary>
            /// Empty and the scalar factories start memo-stable, while UnknownValue does not.
            /// FromBoolean stores "true" or "false" in Strings, so booleans are signed like other
            /// scalars but with different kind bits.
            /// </summary>
            public static AValue Empty() => new AValue { MemoStable = true };
            public static AValue UnknownValue(bool externalDataDependent = false) => new AValue { Unknown = true, ExternalDataDependent = externalDataDependent };
            public static AValue FromString(string s) => new AValue { ScalarKinds = ScalarKind.String, MemoStable = true, Strings = { s } };
            public static AValue FromNumber(string s) => new AValue { ScalarKinds = ScalarKind.Number, MemoStable = true, Strings = { s } };
            public static AValue FromBoolean(bool value) => new AValue { ScalarKinds = ScalarKind.Boolean, MemoStable = true, Strings = { value ? "true" : "false" } };
            public static AValue FromNull() => new AValue { ScalarKinds = ScalarKind.Null, MemoStable = true };
        }
    }
}
