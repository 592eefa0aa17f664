/*
 * Builds and combines abstract values for the analyzer. Each value can hold possible strings,
 * scalar kinds, array elements, an object map or a set of static object keys, plus flags for
 * unknown, external-data dependence and memo stability. The factory methods copy their inputs into
 * a fresh value and clone nested values, so later in-place unions leave the sources untouched.
 * UnionWith merges another value into this one, and Concat pairs two string sets. Every merge caps
 * its collections and, on reaching a cap, marks the value Unknown instead of growing further.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace D2RMMVanillaRefManager
{
    internal sealed partial class JsVanillaAnalyzer
    {
        private sealed partial class AValue
        {
            /// <summary>
            /// Possible string values, compared ordinally; UnionWith stops adding once 4096 are
            /// held.
            /// </summary>
            public HashSet<string> Strings { get; } = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Keeps only the first item of each distinct Signature, cloned, up to 4096 items. For
            /// example, items A, A2 and B, where A and A2 share a signature, yield a two-element
            /// array.
            /// </summary>
            public static AValue FromArray(List<AValue> items)
            {
                List<AValue> list = new List<AValue>();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (AValue item in items)
                {
                    if (list.Count >= 4096) break;
                    if (seen.Add(item.Signature)) list.Add(item.Clone());
                }
                // Unknown is set only when the input had more than 4096 items; duplicates removed
                // by signature do not set it. External dependence is checked over every input
                // item, including dropped ones.
                bool unknown = items.Count > 4096;
                return new AValue
                {
                    Array = list,
                    Unknown = unknown,
                    ExternalDataDependent = items.Any(x => x.ExternalDataDependent),
                    MemoStable = !unknown && list.All(x => x.MemoStable)
                };
            }
            /// <summary>
            /// Copies the first MaxKnownObjectKeys entries in enumeration order and drops the rest.
            /// </summary>
            public static AValue FromObject(Dictionary<string, AValue> values)
            {
                AValue v = new AValue { Object = new Dictionary<string, AValue>(StringComparer.Ordinal) };
                foreach (KeyValuePair<string, AValue> kv in values.Take(MaxKnownObjectKeys))
                {
                    v.Object[kv.Key] = kv.Value.Clone();
                }
                if (values.Count > MaxKnownObjectKeys)
                {
                    v.Unknown = true;
                }
                v.ExternalDataDependent = values.Values.Any(x => x.ExternalDataDependent);
                // An overflowing object is Unknown and so never memo stable, even when every kept
                // entry is.
                v.MemoStable = !v.Unknown && v.Object.Values.All(x => x.MemoStable);
                return v;
            }
            /// <summary>
            /// Skips null and empty keys. Meeting another key after the set is full stops the loop
            /// and marks the result Unknown.
            /// </summary>
            public static AValue FromObjectKeys(IEnumerable<string> keys, bool incomplete = false)
            {
                HashSet<string> values = new HashSet<string>(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    if (values.Count >= MaxKnownObjectKeys)
                    {
                        incomplete = true;
                        break;
                    }
                    if (!string.IsNullOrEmpty(key)) values.Add(key);
                }
                return new AValue { StaticObjectKeys = values, Unknown = incomplete };
            }
            public AValue Clone()
            {
                // StaticObjectKeys is shared by reference, not copied. UnionWith never mutates
                // that set; it only reassigns it.
                AValue result = new AValue { Unknown = Unknown, ScalarKinds = ScalarKinds, StaticObjectKeys = StaticObjectKeys, ExternalDataDependent = ExternalDataDependent, MemoStable = MemoStable };
                foreach (string value in Strings) result.Strings.Add(value);
                if (Array != null) result.Array = Array.Select(x => x.Clone()).ToList();
                if (Object != null)
                {
                    result.Object = new Dictionary<string, AValue>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, AValue> kv in Object) result.Object[kv.Key] = kv.Value.Clone();
                }
                return result;
            }
            /// <summary>
            /// Merges other into this value in place, field by field. MemoStable can only turn
            /// false, and Unknown and ExternalDataDependent can only turn true.
            /// </summary>
            public void UnionWith(AValue other)
            {
                foreach (string value in other.Strings)
                {
                    if (Strings.Count >= 4096)
                    {
                        Unknown = true;
                        break;
                    }
                    Strings.Add(value);
                }
                MemoStable = MemoStable && other.MemoStable;
                ScalarKinds |= other.ScalarKinds;
                Unknown |= other.Unknown;
                ExternalDataDependent |= other.ExternalDataDependent;
                if (other.Array != null)
                {
                    foreach (AValue item in other.Array)
                    {
                        // The 4096 cap is checked only once Array exists. Items past the cap are
                        // dropped and the value becomes Unknown.
                        if (Array != null && Array.Count >= 4096)
                        {
                            Unknown = true;
                            break;
                        }
                        AppendArrayValue(item);
                    }
                }
                if (other.StaticObjectKeys != null)
                {
                    if (StaticObjectKeys == null)
                    {
                        // Adopting the other set by reference is possible because sets are
                        // replaced, never changed, on a later merge.
                        StaticObjectKeys = other.StaticObjectKeys;
                    }
                    else if (!ReferenceEquals(StaticObjectKeys, other.StaticObjectKeys))
                    {
                        // A new set is built because the current one may be shared with clones or
                        // other values. Identical references are skipped, since their union
                        // changes nothing.
                        HashSet<string> merged = new HashSet<string>(StaticObjectKeys, StringComparer.Ordinal);
                        foreach (string key in other.StaticObjectKeys)
                        {
                            if (merged.Count >= MaxKnownObjectKeys)
                            {
                                Unknown = true;
                                break;
                            }
                            merged.Add(key);
                        }
                        StaticObjectKeys = merged;
                    }
                }
                if (other.Object != null)
                {
                    if (Object == null) Object = new Dictionary<string, AValue>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, AValue> kv in other.Object)
                    {
                        // Keys present on both sides merge recursively. New keys are cloned until
                        // MaxKnownObjectKeys is reached; then the value is marked Unknown and the
                        // remaining keys are ignored.
                        if (Object.TryGetValue(kv.Key, out AValue existing)) existing.UnionWith(kv.Value);
                        else if (Object.Count < MaxKnownObjectKeys) Object[kv.Key] = kv.Value.Clone();
                        else
                        {
                            Unknown = true;
                            break;
                        }
                    }
                }
            }
            /// <summary>
            /// Forms every left+right combination; for example, {"a","b"} with {"x"} gives
            /// {"ax","bx"}.
            /// </summary>
            public static AValue Concat(AValue a, AValue b)
            {
                AValue result = Empty();
                result.ScalarKinds = ScalarKind.String;
                result.MemoStable = a.MemoStable && b.MemoStable && !a.Unknown && !b.Unknown;
                result.ExternalDataDependent = a.ExternalDataDependent || b.ExternalDataDependent;
                int pairs = 0;
                foreach (string left in a.Strings)
                {
                    foreach (string right in b.Strings)
                    {
                        // More than 16384 pairs, or 2048 results, abandons the set. Only the
                        // external-data flag is passed to UnknownValue.
                        if (++pairs > 16384 || result.Strings.Count >= 2048)
                        {
                            return UnknownValue(result.ExternalDataDependent);
                        }
                        result.Strings.Add(left + right);
                    }
                }
                // No strings means at least one side had none, so the result's text is not known.
                if (result.Strings.Count == 0 || a.Unknown || b.Unknown) result.Unknown = true;
                return result;
            }
        }

        /// <summary>
        /// Flags, so one value can record several possible kinds, which UnionWith combines with a
        /// bitwise OR.
        /// </summary>
        [Flags]
        private enum ScalarKind
        {
            None = 0,
            String = 1,
            Number = 2,
            Boolean = 4,
            Null = 8
        }

        private enum TruthValue
        {
            /// <summary>
            /// Listed first, so default(TruthValue) is Unknown.
            /// </summary>
            Unknown,
            False,
            True
        }
    }
}
