/*
 * Evaluates ESTree-shaped JavaScript expression nodes, read as JsonElement trees, into AValue sets
 * of possible values without running the script. Evaluate dispatches on the node type and
 * recurses. Object literals, template strings and member access go to their own helpers, and
 * assignments, updates, calls and numeric arithmetic go to methods in other parts of the class.
 * When a condition's truth is undecided, both branches are evaluated and their results are
 * unioned. Anything the code does not model becomes an unknown value. Every call draws on a
 * per-scope budget held in ExecContext, so deep or repetitive expressions degrade to unknown
 * instead of recursing without bound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace D2RMMVanillaRefManager {
    internal sealed partial class JsVanillaAnalyzer {
        private AValue Evaluate(JsonElement expr, Env env, ExecContext ctx) {
            // Each evaluation consumes budget for the current scope, including nested ones. Once
            // TakeBudget refuses, this and every further sub-evaluation in that scope yields
            // unknown.
            if (!TakeBudget(ctx.ScopeName)) return AValue.UnknownValue();
            // Missing children, JSON nulls such as array holes, and non-object elements all
            // evaluate to unknown rather than throwing.
            if (expr.ValueKind == JsonValueKind.Null || expr.ValueKind == JsonValueKind.Undefined) return AValue.UnknownValue();
            if (expr.ValueKind != JsonValueKind.Object) return AValue.UnknownValue();

            var type = TypeOf(expr);
            switch (type) {
                case "Literal":
                    if (TryGet(expr, "value", out var val)) {
                        if (val.ValueKind == JsonValueKind.String) return AValue.FromString(val.GetString() ?? string.Empty);
                        // Numbers keep their raw JSON spelling as text, so no numeric
                        // normalization happens at this point.
                        if (val.ValueKind == JsonValueKind.Number) return AValue.FromNumber(val.GetRawText());
                        if (val.ValueKind == JsonValueKind.True) return AValue.FromBoolean(true);
                        if (val.ValueKind == JsonValueKind.False) return AValue.FromBoolean(false);
                        if (val.ValueKind == JsonValueKind.Null) return AValue.FromNull();
                    }
                    return AValue.UnknownValue();
                case "Identifier":
                    if (!TryString(expr, "name", out var name)) return AValue.UnknownValue();
                    return env.Get(name);
                case "ArrayExpression":
                    // Only the first _maxLoopItems elements are evaluated. The rest are dropped,
                    // so a later `.length` reports the capped count.
                    return AValue.FromArray(GetArray(expr, "elements").Take(_maxLoopItems).Select(x => Evaluate(x, env, ctx)).ToList());
                case "ObjectExpression":
                    return EvaluateObject(expr, env, ctx);
                case "AssignmentExpression":
                    return EvaluateAssignmentExpression(expr, env, ctx);
                case "UpdateExpression":
                    return EvaluateUpdateExpression(expr, env, ctx);
                case "BinaryExpression": {
                    if (TryString(expr, "operator", out var op) && TryGet(expr, "left", out var left) && TryGet(expr, "right", out var right)) {
                        // Numeric `+`/`-` is delegated only when both operands are provably
                        // numeric. Otherwise `+` follows JS addition, which may concatenate
                        // strings.
                        if ((op == "+" || op == "-") &&
                            IsDefinitelyNumericExpression(left) &&
                            IsDefinitelyNumericExpression(right)) {
                            return EvaluateNumericBinary(left, right, op, env, ctx);
                        }

                        if (op == "+")
                            return ApplyJsAddition(Evaluate(left, env, ctx), Evaluate(right, env, ctx));

                        // Equality operators reuse the three-valued condition logic on the whole
                        // binary node. Any operator not handled above, such as `*` or `<`, falls
                        // through to unknown.
                        if (op == "===" || op == "==" || op == "!==" || op == "!=") {
                            var tv = EvaluateCondition(expr, env, ctx);
                            if (tv == TruthValue.True) return AValue.FromBoolean(true);
                            if (tv == TruthValue.False) return AValue.FromBoolean(false);
                            return AValue.UnknownValue();
                        }
                    }
                    return AValue.UnknownValue();
                }
                case "LogicalExpression": {
                    if (!TryString(expr, "operator", out var op) ||
                        !TryGet(expr, "left", out var left) ||
                        !TryGet(expr, "right", out var right)) {
                        return AValue.UnknownValue();
                    }

                    // Short-circuit rules follow JS, which returns an operand rather than a
                    // boolean. For example, `a && b` with a falsy `a` yields `a`'s own value.
                    var leftTruth = EvaluateCondition(left, env, ctx);
                    if (op == "&&") {
                        if (leftTruth == TruthValue.True) return Evaluate(right, env, ctx);
                        if (leftTruth == TruthValue.False) return Evaluate(left, env, ctx);
                    } else if (op == "||") {
                        if (leftTruth == TruthValue.True) return Evaluate(left, env, ctx);
                        if (leftTruth == TruthValue.False) return Evaluate(right, env, ctx);
                    }

                    // Reached when the left truth is undecided, or for any operator other than
                    // `&&`/`||` (for example `??`). The result is the union of both operand
                    // values.
                    var logUnion = AValue.Empty();
                    logUnion.UnionWith(Evaluate(left, env, ctx));
                    logUnion.UnionWith(Evaluate(right, env, ctx));
                    if (!logUnion.IsEmpty) return logUnion;
                    return AValue.UnknownValue();
                }
                case "ConditionalExpression": {
                    if (!TryGet(expr, "test", out var test) ||
                        !TryGet(expr, "consequent", out var cons) ||
                        !TryGet(expr, "alternate", out var alt)) {
                        return AValue.UnknownValue();
                    }

                    // A decided test picks exactly one branch. An undecided test yields the union
                    // of the consequent and the alternate.
                    var cond = EvaluateCondition(test, env, ctx);
                    if (cond == TruthValue.True) return Evaluate(cons, env, ctx);
                    if (cond == TruthValue.False) return Evaluate(alt, env, ctx);

                    var conditionalUnion = AValue.Empty();
                    conditionalUnion.UnionWith(Evaluate(cons, env, ctx));
                    conditionalUnion.UnionWith(Evaluate(alt, env, ctx));
                    if (!conditionalUnion.IsEmpty) return conditionalUnion;
                    return AValue.UnknownValue();
                }
                case "UnaryExpression": {
                    if (TryString(expr, "operator", out var op) && TryGet(expr, "argument", out var arg)) {
                        if (op == "typeof") {
                            AValue argValue = Evaluate(arg, env, ctx);
                            // Each possible kind contributes its JS typeof string, and the
                            // external-data flag is carried through. Arrays, objects, key-only
                            // objects and null all give "object". For example, a value that may be
                            // "a" or 3 yields {"string","number"}.
                            AValue typeofUnion = AValue.Empty().WithExternalDataDependency(argValue.ExternalDataDependent);
                            if (argValue.Array != null || argValue.Object != null || argValue.StaticObjectKeys != null || argValue.HasScalar(ScalarKind.Null)) typeofUnion.UnionWith(AValue.FromString("object"));
                            if (argValue.HasScalar(ScalarKind.String)) typeofUnion.UnionWith(AValue.FromString("string"));
                            if (argValue.HasScalar(ScalarKind.Number)) typeofUnion.UnionWith(AValue.FromString("number"));
                            if (argValue.HasScalar(ScalarKind.Boolean)) typeofUnion.UnionWith(AValue.FromString("boolean"));
                            // If the argument may also be something unmodelled, the result keeps
                            // an unknown member beside the known type names.
                            if (argValue.Unknown) typeofUnion.UnionWith(AValue.UnknownValue(argValue.ExternalDataDependent));
                            if (!typeofUnion.IsEmpty) return typeofUnion;
                            return AValue.UnknownValue(argValue.ExternalDataDependent);
                        }
                        // Only `!` and `typeof` are handled. `!` inverts the three-valued truth,
                        // and other unary operators such as `-` yield unknown.
                        if (op == "!") {
                            var tv = EvaluateCondition(arg, env, ctx);
                            if (tv == TruthValue.True) return AValue.FromBoolean(false);
                            if (tv == TruthValue.False) return AValue.FromBoolean(true);
                            return AValue.UnknownValue();
                        }
                    }
                    return AValue.UnknownValue();
                }
                case "TemplateLiteral":
                    return EvaluateTemplate(expr, env, ctx);
                case "MemberExpression":
                    return EvaluateMember(expr, env, ctx);
                case "SequenceExpression": {
                    var exprs = GetArray(expr, "expressions");
                    // A comma expression's value is its last operand, so only that operand is
                    // evaluated here.
                    if (exprs.Count > 0) return Evaluate(exprs.Last(), env, ctx);
                    return AValue.UnknownValue();
                }
                case "CallExpression":
                    return EvaluateCall(expr, env, ctx);
                default:
                    return AValue.UnknownValue();
            }
        }

        /// <summary>
        /// Builds the string value by interleaving parts: quasi 0, expression 0, quasi 1, and so
        /// on. Quasis always outnumber expressions by one in ESTree, so the `i &lt;
        /// expressions.Count` guard skips the trailing slot.
        /// </summary>
        private AValue EvaluateTemplate(JsonElement expr, Env env, ExecContext ctx) {
            var quasis = GetArray(expr, "quasis");
            var expressions = GetArray(expr, "expressions");
            AValue result = AValue.FromString(string.Empty);

            for (int i = 0; i < quasis.Count; i++) {
                var q = quasis[i];
                string text = string.Empty;
                if (TryGet(q, "value", out var value)) {
                    // Prefers the escape-processed "cooked" text and falls back to "raw". If
                    // neither is present, the text stays empty.
                    if (!TryString(value, "cooked", out text)) {
                        TryString(value, "raw", out text);
                    }
                }
                result = AValue.Concat(result, AValue.FromString(text ?? string.Empty));
                if (i < expressions.Count) {
                    result = AValue.Concat(result, Evaluate(expressions[i], env, ctx));
                }
            }

            return result;
        }

        /// <summary>
        /// Large object literals that look like a map from data-file names to nested payloads are
        /// summarised as a key list only, so their values are never evaluated. All other objects
        /// are evaluated property by property into a dictionary.
        /// </summary>
        private AValue EvaluateObject(JsonElement expr, Env env, ExecContext ctx) {
            var props = GetArray(expr, "properties");
            if (props.Count >= CompactFilePatchMapThreshold) {
                var staticKeys = new List<string>(Math.Min(props.Count, MaxKnownObjectKeys));
                int jsonLikeKeyCount = 0;
                int dataFileKeyCount = 0;
                int obviousNestedDataCount = 0;
                int largeEntityPayloadCount = 0;
                bool sawPotentialNestedGameDataPath = false;
                // Only the first MaxKnownObjectKeys properties are inspected for the summary.
                // Spreads, non-Property nodes and unreadable keys are skipped and not counted.
                foreach (var prop in props.Take(MaxKnownObjectKeys)) {
                    if (TypeOf(prop) != "Property") continue;
                    if (!TryGet(prop, "key", out var keyNode) || !TryGet(prop, "value", out var valueNode)) continue;
                    if (!TryGetStaticObjectPropertyKey(keyNode, out var key)) continue;

                    jsonLikeKeyCount++;
                    staticKeys.Add(key);
                    if (key.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                        key.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) {
                        dataFileKeyCount++;
                    }

                    var valueType = TypeOf(valueNode);
                    if (valueType == "ObjectExpression") {
                        obviousNestedDataCount++;
                        // Each nested value adds its item count, capped at
                        // LargePatchPayloadItemThreshold, so one huge payload cannot dominate the
                        // total alone.
                        largeEntityPayloadCount += Math.Min(LargePatchPayloadItemThreshold, GetArray(valueNode, "properties").Count);
                    } else if (valueType == "ArrayExpression") {
                        obviousNestedDataCount++;
                        largeEntityPayloadCount += Math.Min(LargePatchPayloadItemThreshold, GetArray(valueNode, "elements").Count);
                    }

                    // The scan stops after the first hit. One nested game-data path literal is
                    // enough to rule out the compact form, because those values must be evaluated.
                    if (!sawPotentialNestedGameDataPath &&
                        ContainsPotentialGameDataPathLiteral(valueNode, maxNodes: 192)) {
                        sawPotentialNestedGameDataPath = true;
                    }
                }

                // At least three quarters of the readable keys must end in .json/.txt, and three
                // quarters must have object or array values. With 8 keys, for instance, both
                // counts must reach 6, since 6*4 >= 8*3.
                bool strongJsonLikeObject =
                    jsonLikeKeyCount >= CompactFilePatchMapThreshold &&
                    dataFileKeyCount * 4 >= jsonLikeKeyCount * 3 &&
                    obviousNestedDataCount * 4 >= jsonLikeKeyCount * 3;
                // The map counts as large either by its number of keys or by its summed, capped
                // payload size.
                bool effectiveLargePatchMap =
                    jsonLikeKeyCount >= LargePatchMapThreshold ||
                    largeEntityPayloadCount >= LargePatchPayloadItemThreshold;

                if (strongJsonLikeObject && effectiveLargePatchMap && !sawPotentialNestedGameDataPath) {
                    // The flag records that the object had more properties than the keys kept,
                    // because of truncation or skipped entries.
                    return AValue.FromObjectKeys(staticKeys, props.Count > staticKeys.Count);
                }
            }

            // The full path stops after 512 properties. Later duplicate keys overwrite earlier
            // ones, as in JS, and empty keys are not stored.
            var obj = new Dictionary<string, AValue>(StringComparer.Ordinal);
            int count = 0;
            foreach (var prop in props) {
                if (++count > 512) break;
                if (TypeOf(prop) != "Property") continue;
                if (!TryGet(prop, "key", out var keyNode) || !TryGet(prop, "value", out var val)) continue;
                if (!TryGetStaticObjectPropertyKey(keyNode, out var key)) continue;
                if (!string.IsNullOrEmpty(key)) {
                    obj[key] = Evaluate(val, env, ctx);
                }
            }
            return AValue.FromObject(obj);
        }

        /// <summary>
        /// Bounded depth-first search over raw AST JSON for a string Literal that looks like a game
        /// data file path. Forward slashes are normalised first, so "global/excel/x.txt" matches as
        /// "global\excel\x.txt". At most maxNodes nodes are popped, and each object or array pushes
        /// at most 32 children. A deeply nested or late literal can therefore be missed, giving
        /// false.
        /// </summary>
        private static bool ContainsPotentialGameDataPathLiteral(JsonElement node, int maxNodes) {
            var stack = new Stack<JsonElement>();
            stack.Push(node);
            int visited = 0;

            while (stack.Count > 0 && visited++ < maxNodes) {
                var current = stack.Pop();
                if (current.ValueKind == JsonValueKind.Object) {
                    if (TypeOf(current) == "Literal" &&
                        TryGet(current, "value", out var value) &&
                        value.ValueKind == JsonValueKind.String) {
                        var path = (value.GetString() ?? string.Empty).Replace('/', '\\');
                        bool isKnownGameRoot = path.StartsWith("global\\", StringComparison.OrdinalIgnoreCase) ||
                                               path.StartsWith("hd\\", StringComparison.OrdinalIgnoreCase) ||
                                               path.StartsWith("local\\", StringComparison.OrdinalIgnoreCase);
                        bool isKnownGameFile = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                                               path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
                        if (isKnownGameRoot && isKnownGameFile) {
                            return true;
                        }
                    }

                    int propCount = 0;
                    foreach (var prop in current.EnumerateObject()) {
                        stack.Push(prop.Value);
                        if (++propCount >= 32) break;
                    }
                } else if (current.ValueKind == JsonValueKind.Array) {
                    int itemCount = 0;
                    foreach (var item in current.EnumerateArray()) {
                        stack.Push(item);
                        if (++itemCount >= 32) break;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts an identifier name, a string literal, or a number literal as its raw JSON text.
        /// Any other key node returns false, and callers skip it.
        /// </summary>
        private static bool TryGetStaticObjectPropertyKey(JsonElement keyNode, out string key) {
            key = string.Empty;
            if (TypeOf(keyNode) == "Identifier" && TryString(keyNode, "name", out var identifierName)) {
                key = identifierName;
                return true;
            }
            if (TypeOf(keyNode) == "Literal" && TryGet(keyNode, "value", out var literalValue)) {
                if (literalValue.ValueKind == JsonValueKind.String) {
                    key = literalValue.GetString() ?? string.Empty;
                    return true;
                }
                if (literalValue.ValueKind == JsonValueKind.Number) {
                    key = literalValue.GetRawText();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves `obj.prop` and `obj[expr]`. The candidate keys are the identifier name
        /// (non-computed), the literal's text, or else every string the evaluated property
        /// expression may be.
        /// </summary>
        private AValue EvaluateMember(JsonElement expr, Env env, ExecContext ctx) {
            if (!TryGet(expr, "object", out var obj) || !TryGet(expr, "property", out var prop)) {
                return AValue.UnknownValue();
            }

            var baseVal = Evaluate(obj, env, ctx);
            bool computed = TryGet(expr, "computed", out var cmp) && cmp.ValueKind == JsonValueKind.True;
            // Cached via `??=` so the property expression is evaluated at most once, even when the
            // object and array branches both need it, and does not use budget twice.
            AValue propertyValue = null;

            if (baseVal.Object != null) {
                var keys = new HashSet<string>(StringComparer.Ordinal);
                if (!computed && TypeOf(prop) == "Identifier" && TryString(prop, "name", out var idName)) {
                    keys.Add(idName);
                } else {
                    if (TypeOf(prop) == "Literal" && TryGet(prop, "value", out var lit)) {
                        if (lit.ValueKind == JsonValueKind.String) keys.Add(lit.GetString() ?? string.Empty);
                        else if (lit.ValueKind == JsonValueKind.Number) keys.Add(lit.GetRawText());
                    } else {
                        foreach (var idx in (propertyValue ??= Evaluate(prop, env, ctx)).Strings) keys.Add(idx);
                    }
                }

                // A single key that is present returns the stored value unchanged, without
                // building a union.
                if (keys.Count == 1) {
                    var key = keys.First();
                    if (baseVal.Object.TryGetValue(key, out var res)) return res;
                }

                // Several candidate keys yield the union of the values that exist. Absent keys
                // contribute nothing.
                var union = AValue.Empty();
                foreach (var key in keys) {
                    if (baseVal.Object.TryGetValue(key, out var res)) union.UnionWith(res);
                }
                if (!union.IsEmpty) return union;

                // When no value resolved but a candidate key is among the known keys, the result
                // is unknown and carries the external-data flag. It does not fall through to array
                // or string handling.
                if (keys.Any(baseVal.HasKnownObjectKey)) return AValue.UnknownValue(baseVal.ExternalDataDependent);
            } else {
                // Without a value dictionary, the same candidate keys are only checked against
                // HasKnownObjectKey, which can yield unknown but never a concrete value.
                var keys = new HashSet<string>(StringComparer.Ordinal);
                if (!computed && TypeOf(prop) == "Identifier" && TryString(prop, "name", out var idName)) {
                    keys.Add(idName);
                } else {
                    if (TypeOf(prop) == "Literal" && TryGet(prop, "value", out var lit)) {
                        if (lit.ValueKind == JsonValueKind.String) keys.Add(lit.GetString() ?? string.Empty);
                        else if (lit.ValueKind == JsonValueKind.Number) keys.Add(lit.GetRawText());
                    } else {
                        foreach (var idx in (propertyValue ??= Evaluate(prop, env, ctx)).Strings) keys.Add(idx);
                    }
                }

                if (keys.Any(baseVal.HasKnownObjectKey)) return AValue.UnknownValue(baseVal.ExternalDataDependent);
            }

            if (baseVal.Array != null) {
                if (!computed && TypeOf(prop) == "Identifier" && TryString(prop, "name", out var arrayPropertyName) && arrayPropertyName == "length") {
                    // An exact length is returned only when the value is purely an array. If it
                    // may also be unknown, the length may differ.
                    if (baseVal.Unknown) return AValue.UnknownValue(baseVal.ExternalDataDependent);
                    return AValue.FromNumber(baseVal.Array.Count.ToString(CultureInfo.InvariantCulture)).WithExternalDataDependency(baseVal.ExternalDataDependent);
                }

                var indices = new List<int>();
                // An integer literal index is used directly. Otherwise each possible property
                // string that parses as an int becomes a candidate index.
                if (TypeOf(prop) == "Literal" && TryGet(prop, "value", out var lit) && lit.ValueKind == JsonValueKind.Number && lit.TryGetInt32(out int n)) {
                    indices.Add(n);
                } else {
                    foreach (var p in (propertyValue ??= Evaluate(prop, env, ctx)).Strings) {
                        if (int.TryParse(p, out int idx)) indices.Add(idx);
                    }
                }

                // Out-of-range indices are ignored. For example, `arr[i]` with i in {"0","5"} on a
                // 3-element array yields only `arr[0]`.
                if (indices.Count == 1 && indices[0] >= 0 && indices[0] < baseVal.Array.Count) {
                    return baseVal.Array[indices[0]];
                }

                var union = AValue.Empty();
                foreach (var idx in indices) {
                    if (idx >= 0 && idx < baseVal.Array.Count) union.UnionWith(baseVal.Array[idx]);
                }
                if (!union.IsEmpty) return union;
            }

            // String `.length` counts UTF-16 code units, as JS does. A base of {"ab","xyz"} yields
            // the numbers {2,3}, plus unknown if the base may be something else.
            if (baseVal.Strings.Count > 0 && !computed && TypeOf(prop) == "Identifier" && TryString(prop, "name", out var stringPropertyName) && stringPropertyName == "length") {
                var union = AValue.Empty();
                foreach (var s in baseVal.Strings) {
                    union.UnionWith(AValue.FromNumber(s.Length.ToString(CultureInfo.InvariantCulture)));
                }
                if (!union.IsEmpty) {
                    if (baseVal.Unknown) union.UnionWith(AValue.UnknownValue(baseVal.ExternalDataDependent));
                    return union.WithExternalDataDependency(baseVal.ExternalDataDependent);
                }
            }

            // Any access not resolved above becomes unknown, keeping whether the base depended on
            // external data.
            return AValue.UnknownValue(baseVal.ExternalDataDependent);
        }
    }
}
