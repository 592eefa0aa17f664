/*
 * Evaluates JavaScript call expressions, given as JSON-shaped Esprima AST nodes, into abstract
 * values that hold sets of candidate strings plus flags for "unknown" and "depends on external
 * data". EvaluateCall checks the callee's shape in a fixed order: D2RMM file API calls, the
 * String, Number and isFinite globals, inline function expressions, named runtime functions, and
 * then member calls such as JSON.*, Object.keys, Object.prototype.toString.call and array and
 * string methods. Each branch evaluates its arguments through Evaluate with the same env and ctx
 * and merges candidate results with UnionWith. When a branch cannot list its results, it falls
 * back to an unknown value. String replace and replaceAll are handed to EvaluateStringReplace, and
 * several loops cap their work, either by truncating input or by giving up with an unknown value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Globalization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Esprima;
using Esprima.Ast;

namespace D2RMMVanillaRefManager
{
        internal sealed partial class JsVanillaAnalyzer
        {
        private static readonly JsonSerializerOptions JsStringifyOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// The first branch whose callee shape matches wins. For example, a script function named
        /// String is handled by the String branch below and never reaches runtime function
        /// resolution.
        /// </summary>
        private AValue EvaluateCall(JsonElement call, Env env, ExecContext ctx)
        {
            // A call node without a callee yields an unknown value that is not marked as external.
            if (!TryGet(call, "callee", out var callee)) return AValue.UnknownValue(false);
            // Only method calls on an object named D2RMM enter this block. A method that is in
            // none of the API lists falls through to the generic branches below.
            if (TryGetMemberCall(callee, out var obj, out var method) && obj == "D2RMM")
            {
                if (ReadApis.Contains(method))
                {
                    // The file call is handled before any value is produced. Read methods other
                    // than readJson give an unknown value flagged as externally dependent (the
                    // true argument). readJson is evaluated separately by
                    // EvaluateExternalReadJson.
                    HandleD2RMMFileCall(call, method, env, ctx);
                    if (method != "readJson") return AValue.UnknownValue(true);
                    return EvaluateExternalReadJson(call, env, ctx);
                }
                else if (WriteApis.Contains(method)) { HandleD2RMMFileCall(call, method, env, ctx); return AValue.UnknownValue(false); }
                else if (method == "copyFile")
                {
                    // copyFile is handled for its effect only, and its return value is an unknown
                    // that is not flagged as external.
                    HandleCopyFile(call, env, ctx);
                    return AValue.UnknownValue(false);
                }
            }

            // String(x) with no arguments gives the empty string. Otherwise the first argument is
            // evaluated and converted with JS string rules, and extra arguments are never
            // evaluated.
            if (TypeOf(callee) == "Identifier" && TryString(callee, "name", out var functionName) && functionName == "String")
            {
                var args = GetArray(call, "arguments");
                if (args.Count == 0) return AValue.FromString(string.Empty);
                return ToJsStringValue(Evaluate(args[0], env, ctx));
            }

            // Number() with no arguments gives 0, kept as the string "0" because numbers are
            // stored as their text.
            if (TypeOf(callee) == "Identifier" && TryString(callee, "name", out functionName) && functionName == "Number")
            {
                var args = GetArray(call, "arguments");
                if (args.Count == 0) return AValue.FromNumber("0");
                return ToJsNumericValue(Evaluate(args[0], env, ctx));
            }

            // isFinite() with no arguments is false.
            if (TypeOf(callee) == "Identifier" && TryString(callee, "name", out functionName) && functionName == "isFinite")
            {
                var args = GetArray(call, "arguments");
                if (args.Count == 0) return AValue.FromBoolean(false);
                var value = Evaluate(args[0], env, ctx);
                // A value with no candidates cannot be decided. An unknown value that still has
                // candidates is decided from those candidates alone.
                if (value.Unknown && value.Strings.Count == 0)
                {
                    return AValue.UnknownValue(value.ExternalDataDependent);
                }

                // Three-way decision: every candidate finite gives true, every candidate
                // non-finite gives false, and a mix gives unknown. A candidate counts as finite
                // only if it parses as an invariant-culture double that is not NaN or infinite.
                // For example, {"1","abc"} gives unknown and {"2.5"} gives true.
                var sawFinite = false;
                var sawNonFinite = false;
                foreach (var item in value.Strings)
                {
                    if (double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                        && !double.IsNaN(number)
                        && !double.IsInfinity(number))
                    {
                        sawFinite = true;
                    }
                    else
                    {
                        sawNonFinite = true;
                    }
                }

                if (sawFinite && !sawNonFinite)
                {
                    return AValue.FromBoolean(true);
                }

                if (sawNonFinite && !sawFinite)
                {
                    return AValue.FromBoolean(false);
                }

                return AValue.UnknownValue(value.ExternalDataDependent);
            }

            // An immediately invoked function literal. Its arguments are evaluated eagerly, left
            // to right, before the body runs.
            if (TypeOf(callee) == "FunctionExpression" || TypeOf(callee) == "ArrowFunctionExpression")
            {
                var args = GetArray(call, "arguments").Select(argument => Evaluate(argument, env, ctx)).ToList();
                return ExecuteInlineFunction(callee, args, env, ctx, "<iife-expression>");
            }

            // One name may resolve to several function definitions. Each one runs with the same
            // evaluated arguments, and the results are unioned: definitions returning "a" and "b"
            // give {"a","b"}. ExecuteFunction receives only the StandaloneInspection and
            // StaticAudit settings, not ctx itself.
            if (TypeOf(callee) == "Identifier" && TryString(callee, "name", out functionName) && TryResolveRuntimeFunctions(functionName, out var functionInfos))
            {
                var argumentValues = GetArray(call, "arguments").Select(a => Evaluate(a, env, ctx)).ToList();
                var unionValue = AValue.Empty();
                foreach (var info in functionInfos)
                {
                    unionValue.UnionWith(ExecuteFunction(functionName, info, argumentValues, env, ctx.StandaloneInspection, ctx.StaticAudit));
                }

                // If no definition produced anything, the result is an unknown that is not flagged
                // as external.
                if (!unionValue.IsEmpty) return unionValue;
                return AValue.UnknownValue(false);
            }

            // Member calls whose property is an Identifier node come here. Other callee shapes
            // fall to the final unknown.
            if (TypeOf(callee) == "MemberExpression" && TryGet(callee, "object", out var memberObject) && TryGet(callee, "property", out var memberProperty) && TypeOf(memberProperty) == "Identifier" && TryString(memberProperty, "name", out var propertyName))
            {
                var args = GetArray(call, "arguments");

                if (TypeOf(memberObject) == "Identifier" && TryString(memberObject, "name", out var objectName) && objectName == "JSON")
                {
                    // Recognises the JSON.parse(JSON.stringify(x)) deep-copy idiom and returns a
                    // clone of x's abstract value instead of a round trip through text. With no
                    // stringify argument, control falls through and ends at the generic unknown.
                    if (propertyName == "parse" && args.Count > 0 &&
                        TypeOf(args[0]) == "CallExpression" &&
                        TryGet(args[0], "callee", out var stringifyCallee) &&
                        TypeOf(stringifyCallee) == "MemberExpression" &&
                        TryGet(stringifyCallee, "object", out var stringifyObject) &&
                        TryGet(stringifyCallee, "property", out var stringifyProperty) &&
                        TypeOf(stringifyObject) == "Identifier" && TryString(stringifyObject, "name", out var stringifyObjectName) && stringifyObjectName == "JSON" &&
                        TypeOf(stringifyProperty) == "Identifier" && TryString(stringifyProperty, "name", out var stringifyPropertyName) && stringifyPropertyName == "stringify")
                    {
                        var stringifyArgs = GetArray(args[0], "arguments");
                        if (stringifyArgs.Count > 0)
                        {
                            return Evaluate(stringifyArgs[0], env, ctx).Clone();
                        }
                    }

                    if (propertyName == "stringify" && args.Count > 0)
                    {
                        // JSON.stringify: each scalar kind present in the value adds its own
                        // textual forms. String candidates are quoted by the serializer, and at
                        // most 256 of them are used.
                        var stringValue = Evaluate(args[0], env, ctx);
                        var result = AValue.Empty().WithExternalDataDependency(stringValue.ExternalDataDependent);
                        if (stringValue.HasScalar(ScalarKind.String))
                        {
                            foreach (var item in stringValue.Strings.Take(256))
                            {
                                result.UnionWith(AValue.FromString(JsonSerializer.Serialize(item, JsStringifyOptions)));
                            }
                        }
                        // The same candidate set is scanned for numbers, so a value holding both
                        // kinds yields "\"5\"" and "5" for the candidate "5". NaN and ±Infinity
                        // become "null", so {"1.5","NaN"} gives {"1.5","null"}.
                        if (stringValue.HasScalar(ScalarKind.Number))
                        {
                            foreach (var item in stringValue.Strings.Take(256))
                            {
                                if (double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                                    || item == "NaN" || item == "Infinity" || item == "-Infinity")
                                {
                                    result.UnionWith(AValue.FromString(
                                        item == "NaN" || item == "Infinity" || item == "-Infinity"
                                            ? "null"
                                            : item));
                                }
                            }
                        }

                        // Booleans appear only if the literal strings true or false are among the
                        // candidates.
                        if (stringValue.HasScalar(ScalarKind.Boolean))
                        {
                            if (stringValue.Strings.Contains("true")) result.UnionWith(AValue.FromString("true"));
                            if (stringValue.Strings.Contains("false")) result.UnionWith(AValue.FromString("false"));
                        }

                        if (stringValue.HasScalar(ScalarKind.Null))
                        {
                            result.UnionWith(AValue.FromString("null"));
                        }

                        // Arrays and objects are not serialized. They become the marker string
                        // "#json:" followed by the value's Signature.
                        if (stringValue.Array != null || stringValue.Object != null || stringValue.StaticObjectKeys != null)
                        {
                            result.UnionWith(AValue.FromString("#json:" + stringValue.Signature));
                        }
                        // An unknown input keeps an unknown member in the result. If nothing was
                        // produced at all, the whole result is unknown.
                        if (stringValue.Unknown) result.UnionWith(AValue.UnknownValue(stringValue.ExternalDataDependent));
                        return result.IsEmpty ? AValue.UnknownValue(stringValue.ExternalDataDependent) : result;
                    }
                }

                // Object.keys returns an array of the known key strings, capped at _maxLoopItems.
                // When no keys are known, the unknown result carries no external flag, even if the
                // object had one.
                if (TypeOf(memberObject) == "Identifier" && TryString(memberObject, "name", out objectName) && objectName == "Object" && propertyName == "keys")
                {
                    if (args.Count == 0) return AValue.UnknownValue(false);
                    var objectValue = Evaluate(args[0], env, ctx);
                    var knownKeys = objectValue.GetKnownObjectKeys().Take(_maxLoopItems).ToList();
                    if (knownKeys.Count == 0) return AValue.UnknownValue(false);
                    return AValue.FromArray(knownKeys.Select(AValue.FromString).ToList()).WithExternalDataDependency(objectValue.ExternalDataDependent);
                }

                // Matches Object.prototype.toString.call(x) exactly by walking the nested member
                // nodes. Any other `.call` falls through to the generic member handling.
                if (propertyName == "call" && TryGet(memberObject, "object", out var memberTarget) && TypeOf(memberTarget) == "MemberExpression" &&
                    TryGet(memberObject, "property", out var memberPropertyExpr) && TypeOf(memberPropertyExpr) == "Identifier" && TryString(memberPropertyExpr, "name", out var memberPropertyName) && memberPropertyName == "toString" &&
                    TryGet(memberTarget, "object", out var objectExpr) && TryGet(memberTarget, "property", out var objectPropertyExpression) &&
                    TypeOf(objectExpr) == "Identifier" && TryString(objectExpr, "name", out var globalObjectName) && globalObjectName == "Object" &&
                    TypeOf(objectPropertyExpression) == "Identifier" && TryString(objectPropertyExpression, "name", out var objectPropertyName) && objectPropertyName == "prototype")
                {
                    if (args.Count == 0) return AValue.UnknownValue(false);
                    // A value that may be of several kinds yields several tags. For example, a
                    // value that may be an array or null gives {"[object Array]","[object Null]"}.
                    var target = Evaluate(args[0], env, ctx);
                    var result = AValue.Empty().WithExternalDataDependency(target.ExternalDataDependent);
                    if (target.Array != null) result.UnionWith(AValue.FromString("[object Array]"));
                    if (target.Object != null || target.StaticObjectKeys != null) result.UnionWith(AValue.FromString("[object Object]"));
                    if (target.HasScalar(ScalarKind.String)) result.UnionWith(AValue.FromString("[object String]"));
                    if (target.HasScalar(ScalarKind.Number)) result.UnionWith(AValue.FromString("[object Number]"));
                    if (target.HasScalar(ScalarKind.Boolean)) result.UnionWith(AValue.FromString("[object Boolean]"));
                    if (target.HasScalar(ScalarKind.Null)) result.UnionWith(AValue.FromString("[object Null]"));
                    if (target.Unknown) result.UnionWith(AValue.UnknownValue(target.ExternalDataDependent));
                    return result.IsEmpty ? AValue.UnknownValue(target.ExternalDataDependent) : result;
                }

                // From here on, the receiver is evaluated once and shared by the remaining
                // branches. Array branches come first, so `slice` on an array value never reaches
                // the string slice below.
                var targetValue = Evaluate(memberObject, env, ctx);

                // filter is approximated by returning a copy of the whole array. No element is
                // removed, and the callback runs only for its side effects, with the JS arguments
                // (item, index, array).
                if (propertyName == "filter" && targetValue.Array != null)
                {
                    if (args.Count > 0)
                    {
                        if (TypeOf(args[0]) == "ArrowFunctionExpression" || TypeOf(args[0]) == "FunctionExpression")
                        {
                            // Only execute the filter callback when it can
                            // influence the analysis.
                            var fn = args[0];
                            // Local and outer-mutated names are collected once and passed to every
                            // callback run, so they are not recomputed for each element.
                            var locals = CollectFunctionLocalNames(fn);
                            var outer = CollectOuterMutationNames(fn, locals);
                            if (InlineFunctionCanAffectAnalysis(fn, outer))
                            {
                                var index = 0;
                                foreach (var item in targetValue.Array.Take(_maxLoopItems))
                                {
                                    _ = ExecuteInlineFunction(
                                        fn,
                                        new List<AValue>
                                        {
                                            item,
                                            AValue.FromNumber(index.ToString(CultureInfo.InvariantCulture)),
                                            targetValue
                                        },
                                        env,
                                        ctx,
                                        "<filter>",
                                        locals,
                                        outer);
                                    index++;
                                    // Stops iterating as soon as the global analysis budget is
                                    // reported exceeded, leaving later elements unvisited.
                                    if (_budgetExceeded) break;
                                }
                            }
                        }
                    }

                    return targetValue.Clone();
                }

                // slice arguments are ignored. The result has the same elements as the receiver.
                if (targetValue.Array != null && propertyName == "slice")
                {
                    return targetValue.Clone();
                }

                // sort and reverse keep the same element set. Order is not modelled, so a copy is
                // enough.
                if (targetValue.Array != null && (propertyName == "sort" || propertyName == "reverse"))
                {
                    return targetValue.Clone();
                }

                // The separator is the first candidate of the argument. It is "," when the
                // argument is absent or has no candidates.
                if (targetValue.Array != null && propertyName == "join")
                {
                    var separator = args.Count > 0 ? Evaluate(args[0], env, ctx).Strings.FirstOrDefault() ?? "," : ",";
                    var itemSets = new List<List<string>>();
                    // At most 256 elements and 8 candidates per element are used. An element with
                    // no candidate strings makes the whole join unknown.
                    foreach (var item in targetValue.Array.Take(256))
                    {
                        if (item.Strings.Count == 0)
                        {
                            return AValue.UnknownValue(targetValue.ExternalDataDependent || item.ExternalDataDependent);
                        }

                        itemSets.Add(item.Strings.Take(8).ToList());
                    }

                    // Builds the cartesian product of element candidates, starting from {""}. For
                    // example, ["a", {"b","c"}] joined with "-" goes {""} → {"a"} → {"a-b","a-c"}.
                    var expanded = new HashSet<string>(StringComparer.Ordinal) { string.Empty };
                    foreach (var itemSet in itemSets)
                    {
                        var next = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var prefix in expanded)
                        {
                            foreach (var item in itemSet)
                            {
                                // Gives up with unknown once a step would hold 512 combined
                                // strings, because the product grows multiplicatively.
                                if (next.Count >= 512)
                                {
                                    return AValue.UnknownValue(targetValue.ExternalDataDependent);
                                }

                                next.Add(prefix.Length == 0 ? item : prefix + separator + item);
                            }
                        }

                        expanded = next;
                    }

                    var joined = AValue.Empty().WithExternalDataDependency(targetValue.ExternalDataDependent);
                    foreach (var item in expanded)
                    {
                        joined.UnionWith(AValue.FromString(item));
                    }
                    // The listed results are incomplete when the receiver is unknown, has more
                    // than 256 elements, or has an unknown element, so an unknown member is added
                    // alongside them.
                    if (targetValue.Unknown || targetValue.Array.Count > 256 || targetValue.Array.Any(x => x.Unknown)) joined.UnionWith(AValue.UnknownValue(targetValue.ExternalDataDependent));

                    // An empty array joins to the empty string, as [].join() does in JS.
                    return joined.IsEmpty ? AValue.FromString(string.Empty) : joined;
                }

                if (propertyName == "concat" && args.Count > 0)
                {
                    // Only the first argument is concatenated, and any further arguments are never
                    // evaluated.
                    return AValue.Concat(targetValue, Evaluate(args[0], env, ctx));
                }

                if (propertyName == "toString")
                {
                    return ToJsStringValue(targetValue);
                }

                // Each (text, needle) pair adds one index, compared ordinally, and -1 is kept when
                // the needle is absent. "abcb" with needle "b" gives 1 for indexOf and 3 for
                // lastIndexOf.
                if ((propertyName == "indexOf" || propertyName == "lastIndexOf") &&
                    args.Count > 0 && targetValue.Strings.Count > 0)
                {
                    var needles = Evaluate(args[0], env, ctx).Strings;
                    var result = AValue.Empty().WithExternalDataDependency(targetValue.ExternalDataDependent);
                    foreach (var text in targetValue.Strings)
                        foreach (var needle in needles)
                        {
                            var index = propertyName == "indexOf"
                                ? text.IndexOf(needle, StringComparison.Ordinal)
                                : text.LastIndexOf(needle, StringComparison.Ordinal);
                            result.UnionWith(AValue.FromNumber(index.ToString(CultureInfo.InvariantCulture)));
                        }
                    return result.IsEmpty
                        ? AValue.UnknownValue(targetValue.ExternalDataDependent)
                        : result;
                }

                // split: with no argument, each text becomes a one-element array. An empty
                // separator splits per UTF-16 char. Each (text, separator) pair adds a separate
                // array candidate, so "a,b".split(",") gives ["a","b"]. A limit argument is
                // ignored.
                if (propertyName == "split" && targetValue.Strings.Count > 0)
                {
                    var separators = args.Count > 0
                        ? Evaluate(args[0], env, ctx).Strings
                        : new HashSet<string>(new[] { string.Empty }, StringComparer.Ordinal);
                    var result = AValue.Empty().WithExternalDataDependency(targetValue.ExternalDataDependent);
                    foreach (var text in targetValue.Strings)
                        foreach (var separator in separators)
                        {
                            var parts = args.Count == 0
                                ? new[] { text }
                                : string.IsNullOrEmpty(separator)
                                ? text.Select(ch => ch.ToString()).ToArray()
                                : text.Split(new[] { separator }, StringSplitOptions.None);
                            var value = AValue.FromArray(parts
                                .Select(AValue.FromString)
                                .ToList()).WithExternalDataDependency(targetValue.ExternalDataDependent);
                            result.UnionWith(value);
                        }
                    return result.IsEmpty
                        ? AValue.UnknownValue(targetValue.ExternalDataDependent)
                        : result;
                }

                if ((propertyName == "substring" || propertyName == "slice") &&
                    args.Count > 0 && targetValue.Strings.Count > 0)
                {
                    // Bounds must parse as int, so candidates such as "1.5" are skipped. With no
                    // end argument, each start takes the rest of the text.
                    var starts = Evaluate(args[0], env, ctx).Strings;
                    var ends = args.Count > 1
                        ? Evaluate(args[1], env, ctx).Strings
                        : new HashSet<string>(StringComparer.Ordinal);
                    var result = AValue.Empty().WithExternalDataDependency(targetValue.ExternalDataDependent);
                    foreach (var text in targetValue.Strings)
                        foreach (var raw in starts)
                            if (int.TryParse(raw, out var start))
                            {
                                // slice counts negative indexes from the end: "hello".slice(-3)
                                // gives start 2, then "llo". substring has no such rule, so its
                                // negative indexes reach the clamp and become 0.
                                if (propertyName == "slice" && start < 0)
                                    start = Math.Max(0, text.Length + start);
                                start = FrameworkCompat.Clamp(start, 0, text.Length);
                                if (ends.Count == 0)
                                    result.UnionWith(AValue.FromString(text.Substring(start)));
                                else foreach (var rawEnd in ends)
                                    if (int.TryParse(rawEnd, out var end))
                                    {
                                        var begin = start;
                                        if (propertyName == "slice" && end < 0)
                                            end = Math.Max(0, text.Length + end);
                                        end = FrameworkCompat.Clamp(end, 0, text.Length);
                                        // substring swaps reversed bounds, so
                                        // "hello".substring(4,1) yields "ell". slice instead
                                        // returns the empty string when end <= begin.
                                        if (propertyName == "substring" && end < begin)
                                        {
                                            var tmp = end; end = begin; begin = tmp;
                                        }
                                        result.UnionWith(AValue.FromString(
                                            end <= begin ? string.Empty : text.Substring(begin, end - begin)));
                                    }
                            }
                    return result.IsEmpty
                        ? AValue.UnknownValue(targetValue.ExternalDataDependent)
                        : result;
                }

                // Both pattern and replacement must be present and the receiver must have string
                // candidates. Otherwise the call falls through to the generic unknown.
                if ((propertyName == "replace" || propertyName == "replaceAll") &&
                    args.Count >= 2 && targetValue.Strings.Count > 0)
                {
                    return EvaluateStringReplace(
                        targetValue, args[0], args[1], env, ctx, propertyName == "replaceAll");
                }

                if (propertyName == "push")
                {
                    // push changes the stored value in place, so later reads of the same variable
                    // see the appended items. The call returns the new array length, as JS does.
                    if (TryGetMutableValue(memberObject, env, ctx, out var target))
                    {
                        foreach (var argument in args)
                        {
                            target.AppendArrayValue(Evaluate(argument, env, ctx));
                        }
                        return target.Array != null
                            ? AValue.FromNumber(target.Array.Count.ToString(CultureInfo.InvariantCulture))
                            : AValue.UnknownValue(false);
                    }
                    // When no mutable storage can be resolved for the receiver, nothing is
                    // appended and the result is unknown.
                    return AValue.UnknownValue(targetValue.ExternalDataDependent);
                }

                // Any other method gives an unknown carrying the receiver's external flag.
                return AValue.UnknownValue(targetValue.ExternalDataDependent);
            }

            // Callees that are neither identifiers, member expressions nor function literals are
            // treated as unknown.
            return AValue.UnknownValue(false);
        }

        /// <summary>
        /// Produces one candidate for each (text, replacement) pair. The pattern must be a string
        /// literal or a regex literal node. replaceAllLiteral affects only string patterns, and for
        /// regexes the g flag alone decides whether every match is replaced.
        /// </summary>
        private AValue EvaluateStringReplace(
            AValue target,
            JsonElement patternExpr,
            JsonElement replacementExpr,
            Env env,
            ExecContext ctx,
            bool replaceAllLiteral = false)
        {
            var replacementValue = Evaluate(replacementExpr, env, ctx);
            var replacements = replacementValue.Strings;
            var dependency = target.ExternalDataDependent || replacementValue.ExternalDataDependent;
            // Without concrete replacement strings, no candidate can be built.
            if (replacements.Count == 0)
            {
                return AValue.UnknownValue(dependency);
            }

            string? literalPattern = null;
            string? regexPattern = null;
            var flags = string.Empty;
            // For a regex literal, Esprima stores the pattern and flags under a "regex" object, so
            // value is not a string and only regexPattern is set.
            if (TypeOf(patternExpr) == "Literal")
            {
                if (TryGet(patternExpr, "value", out var value) && value.ValueKind == JsonValueKind.String)
                {
                    literalPattern = value.GetString() ?? string.Empty;
                }

                if (TryGet(patternExpr, "regex", out var regex) && regex.ValueKind == JsonValueKind.Object)
                {
                    if (TryString(regex, "pattern", out var pattern)) regexPattern = pattern;
                    if (TryString(regex, "flags", out var regexFlags)) flags = regexFlags;
                }
            }

            // Patterns given as variables or other expressions are not evaluated, and an empty
            // regex pattern is also refused.
            if (literalPattern == null && string.IsNullOrEmpty(regexPattern))
            {
                return AValue.UnknownValue(dependency);
            }

            var result = AValue.Empty().WithExternalDataDependency(dependency);
            var combinations = 0;
            foreach (var text in target.Strings)
            {
                foreach (var replacement in replacements)
                {
                    // More than 4096 text×replacement pairs abandon the whole evaluation rather
                    // than returning a partial set.
                    if (++combinations > 4096)
                    {
                        return AValue.UnknownValue(dependency);
                    }

                    try
                    {
                        string replaced;
                        if (literalPattern != null)
                        {
                            if (replaceAllLiteral)
                            {
                                // replaceAll with an empty string pattern makes the whole call
                                // unknown, not just this pair.
                                if (literalPattern.Length == 0) return AValue.UnknownValue(dependency);
                                replaced = text.Replace(literalPattern, replacement);
                            }
                            else
                            {
                                // A string pattern replaces only the first ordinal occurrence, and
                                // the replacement is inserted verbatim. "a-b-c".replace("-","+")
                                // gives "a+b-c".
                                var index = text.IndexOf(literalPattern, StringComparison.Ordinal);
                                replaced = index < 0
                                    ? text
                                    : text.Substring(0, index) + replacement + text.Substring(index + literalPattern.Length);
                            }
                        }
                        else
                        {
                            // Of the JS flags, i maps to IgnoreCase and g to replacing every
                            // match, and other flags are ignored. The pattern and replacement are
                            // interpreted by .NET Regex, including its $ substitution syntax.
                            var options = RegexOptions.CultureInvariant;
                            if (flags.IndexOf('i') >= 0) options |= RegexOptions.IgnoreCase;
                            var regex = new Regex(regexPattern!, options);
                            replaced = flags.IndexOf('g') >= 0
                                ? regex.Replace(text, replacement)
                                : regex.Replace(text, replacement, 1);
                        }
                        result.UnionWith(AValue.FromString(replaced));
                    }
                    catch
                    {
                        // Any exception, such as a pattern .NET Regex cannot parse, turns the
                        // whole result unknown.
                        return AValue.UnknownValue(dependency);
                    }
                }
            }

            // An empty result can only occur when the target had no strings, and it is reported as
            // unknown.
            return result.IsEmpty ? AValue.UnknownValue(dependency) : result;
        }
    }
}
