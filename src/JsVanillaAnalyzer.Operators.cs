/*
 * Models how JavaScript conditions, coercions and `+`/`-` arithmetic behave, working over
 * ESTree-shaped JSON nodes and the analyzer's AValue sets of possible values. EvaluateCondition
 * reduces an expression to a three-valued TruthValue. It handles literals, `!`, short-circuit
 * `&&`/`||`, numeric relations, equality operators, `Array.isArray` and
 * `Object.prototype.hasOwnProperty.call` directly. Anything else goes to Evaluate, and
 * TruthFromValue reduces the result. ToJsStringValue and ToJsNumericValue mirror string and number
 * coercion for each scalar kind, and ApplyJsAddition combines them to model `+`. Whenever the
 * possible values cannot be pinned to one answer, the result is Unknown, and the
 * ExternalDataDependent flag is carried from the operands into every produced value.
 */
using Esprima;
using Esprima.Ast;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Location = Esprima.Location;
using JsonException = System.Text.Json.JsonException;
using JsonNodeOptions = System.Text.Json.Nodes.JsonNodeOptions;

namespace D2RMMVanillaRefManager
{
    internal sealed partial class JsVanillaAnalyzer
    {
        /// <summary>
        /// Returns True only when every value the expression can take is truthy, False only when
        /// every one is falsy, and Unknown otherwise. The special shapes are tried in order, and
        /// any case that does not decide falls through to the generic TruthFromValue(Evaluate(...))
        /// at the end.
        /// </summary>
        private TruthValue EvaluateCondition(JsonElement expr, Env env, ExecContext ctx)
        {
            // Missing or non-object nodes cannot be inspected, so nothing is claimed about them.
            if (expr.ValueKind != JsonValueKind.Object)
            {
                return TruthValue.Unknown;
            }

            string type = TypeOf(expr);
            // Literal truthiness follows JavaScript: false, null, the empty string and the number
            // 0 are falsy. A literal value of any other kind falls through to the generic path.
            if (type == "Literal" && TryGet(expr, "value", out JsonElement litValue))
            {
                if (litValue.ValueKind == JsonValueKind.True)
                {
                    return TruthValue.True;
                }

                if (litValue.ValueKind == JsonValueKind.False || litValue.ValueKind == JsonValueKind.Null)
                {
                    return TruthValue.False;
                }

                if (litValue.ValueKind == JsonValueKind.String)
                {
                    return string.IsNullOrEmpty(litValue.GetString()) ? TruthValue.False : TruthValue.True;
                }

                if (litValue.ValueKind == JsonValueKind.Number && litValue.TryGetDouble(out double nv))
                {
                    return nv == 0d ? TruthValue.False : TruthValue.True;
                }
            }

            // Negation swaps True and False, and Unknown stays Unknown.
            if (type == "UnaryExpression" && TryString(expr, "operator", out string unaryOp) && unaryOp == "!" && TryGet(expr, "argument", out JsonElement argument))
            {
                TruthValue t = EvaluateCondition(argument, env, ctx);
                return t == TruthValue.True ? TruthValue.False : t == TruthValue.False ? TruthValue.True : TruthValue.Unknown;
            }

            // Short-circuit rules as in JavaScript; any other logical operator, such as `??`,
            // falls through to the generic path at the end.
            if (type == "LogicalExpression")
            {
                if (TryString(expr, "operator", out string logOp)
                    && TryGet(expr, "left", out JsonElement left)
                    && TryGet(expr, "right", out JsonElement right))
                {
                    // The left side is decided first, so a decisive left skips evaluating the
                    // right for `&&` False and `||` True.
                    TruthValue leftTruth = EvaluateCondition(left, env, ctx);
                    if (logOp == "&&")
                    {
                        if (leftTruth == TruthValue.False)
                        {
                            return TruthValue.False;
                        }

                        if (leftTruth == TruthValue.True)
                        {
                            return EvaluateCondition(right, env, ctx);
                        }

                        // With an unknown left, `a && b` is still False when b is always falsy: a
                        // falsy a is returned as is, and a truthy a yields b, which is falsy
                        // either way.
                        TruthValue rightTruthUnknown = EvaluateCondition(right, env, ctx);
                        return rightTruthUnknown == TruthValue.False ? TruthValue.False : TruthValue.Unknown;
                    }

                    if (logOp == "||")
                    {
                        if (leftTruth == TruthValue.True)
                        {
                            return TruthValue.True;
                        }

                        if (leftTruth == TruthValue.False)
                        {
                            return EvaluateCondition(right, env, ctx);
                        }

                        // Mirror case: with an unknown left, `a || b` is True when b is always
                        // truthy, since either a is truthy or b is returned.
                        TruthValue rightTruthUnknown = EvaluateCondition(right, env, ctx);
                        return rightTruthUnknown == TruthValue.True ? TruthValue.True : TruthValue.Unknown;
                    }
                }
            }

            // Relational operators compare every possible left string with every possible right
            // string as invariant-culture doubles. Example: left {"1","2"} > right {"0"} gives
            // outcomes {true}, so the result is True. Left {"1","3"} > right {"2"} gives false and
            // then true, which makes it Unknown.
            if (type == "BinaryExpression" && TryString(expr, "operator", out string cmpOp) && (cmpOp == ">" || cmpOp == ">=" || cmpOp == "<" || cmpOp == "<=")
                && TryGet(expr, "left", out JsonElement cmpLeft) && TryGet(expr, "right", out JsonElement cmpRight))
            {
                AValue lv = Evaluate(cmpLeft, env, ctx);
                AValue rv = Evaluate(cmpRight, env, ctx);
                // An unknown side or an empty string set leaves nothing to enumerate.
                if (lv.Unknown || rv.Unknown || lv.Strings.Count == 0 || rv.Strings.Count == 0)
                {
                    return TruthValue.Unknown;
                }

                HashSet<bool> outcomes = new HashSet<bool>();
                foreach (string ls in lv.Strings)
                {
                    foreach (string rs in rv.Strings)
                    {
                        // Any text that is not a number makes the whole comparison Unknown,
                        // because string ordering is not modelled here.
                        if (!double.TryParse(ls, NumberStyles.Float, CultureInfo.InvariantCulture, out double ld) ||
                            !double.TryParse(rs, NumberStyles.Float, CultureInfo.InvariantCulture, out double rd))
                        {
                            return TruthValue.Unknown;
                        }

                        bool cmp = cmpOp == ">" ? ld > rd :
                            cmpOp == ">=" ? ld >= rd :
                            cmpOp == "<" ? ld < rd :
                            ld <= rd;
                        outcomes.Add(cmp);
                        // Once both true and false have been seen, the answer cannot become
                        // definite, so the loops stop early.
                        if (outcomes.Count > 1)
                        {
                            return TruthValue.Unknown;
                        }
                    }
                }

                if (outcomes.Count == 1)
                {
                    return outcomes.First() ? TruthValue.True : TruthValue.False;
                }

                return TruthValue.Unknown;
            }

            // Equality operators, decided in stages: a literal null on one side, strict
            // comparisons between object-like and scalar values or between disjoint scalar kinds,
            // comparison of the possible strings, and finally null on both sides. Anything left
            // over is Unknown.
            if (type == "BinaryExpression" && TryString(expr, "operator", out string op) && (op == "===" || op == "==" || op == "!==" || op == "!=")
                && TryGet(expr, "left", out JsonElement l) && TryGet(expr, "right", out JsonElement r))
            {
                // The XOR picks out exactly one side being a literal null; `null === null` and
                // non-literal cases go on to the later stages.
                bool leftNull = TypeOf(l) == "Literal" && TryGet(l, "value", out JsonElement leftLit) && leftLit.ValueKind == JsonValueKind.Null;
                bool rightNull = TypeOf(r) == "Literal" && TryGet(r, "value", out JsonElement rightLit) && rightLit.ValueKind == JsonValueKind.Null;
                if (leftNull ^ rightNull)
                {
                    JsonElement nonNullSide = leftNull ? r : l;
                    AValue nonNullValue = Evaluate(nonNullSide, env, ctx);
                    if (!nonNullValue.Unknown)
                    {
                        // This flag is true when the other side can hold an array, an object,
                        // static object keys or any non-null scalar. Example: a value that can
                        // only be the number "3" compared `=== null` gives False, and `!== null`
                        // gives True.
                        bool nonNullHasCollection = nonNullValue.Array != null
                            || nonNullValue.Object != null
                            || nonNullValue.StaticObjectKeys != null
                            || (nonNullValue.ScalarKinds & ~ScalarKind.Null) != 0;
                        bool nonNullHasNullScalar = nonNullValue.HasScalar(ScalarKind.Null);
                        if (nonNullHasCollection && !nonNullHasNullScalar)
                        {
                            bool equal = op == "===" || op == "==";
                            return equal ? TruthValue.False : TruthValue.True;
                        }

                        // A side that can only be null is equal to the null literal. A side that
                        // can be null or something else falls through.
                        if (nonNullHasNullScalar && !nonNullHasCollection)
                        {
                            bool equal = op == "===" || op == "==";
                            return equal ? TruthValue.True : TruthValue.False;
                        }
                    }
                }

                AValue lv = Evaluate(l, env, ctx);
                AValue rv = Evaluate(r, env, ctx);
                bool isEquality = op == "===" || op == "==";
                bool strict = op == "===" || op == "!==";

                // Strict equality where exactly one side can be object-like, and the two sides
                // cannot both be scalars, is decided as not equal. Example: left can only be an
                // array, right can only be a number, so `===` gives False.
                if (!lv.Unknown && !rv.Unknown && strict
                    && (lv.Array != null || lv.Object != null || lv.StaticObjectKeys != null) != (rv.Array != null || rv.Object != null || rv.StaticObjectKeys != null)
                    && (lv.Array != null || lv.Object != null || lv.StaticObjectKeys != null || rv.Array != null || rv.Object != null || rv.StaticObjectKeys != null)
                    && !(lv.HasAnyScalar && rv.HasAnyScalar))
                {
                    return isEquality ? TruthValue.False : TruthValue.True;
                }

                // Two purely scalar sides with no scalar kind in common can never be strictly
                // equal. Example: Number {"1"} === String {"1"} gives False, even though the texts
                // match.
                if (!lv.Unknown && !rv.Unknown && strict
                    && lv.Array == null && lv.Object == null && lv.StaticObjectKeys == null
                    && rv.Array == null && rv.Object == null && rv.StaticObjectKeys == null
                    && lv.ScalarKinds != 0 && rv.ScalarKinds != 0
                    && (lv.ScalarKinds & rv.ScalarKinds) == 0)
                {
                    return isEquality ? TruthValue.False : TruthValue.True;
                }

                // Loose operators only compare texts when both sides have exactly the same scalar
                // kinds, since loose equality coerces across kinds, so `"1" == 1` is true in
                // JavaScript.
                bool scalarComparable = strict || lv.ScalarKinds == rv.ScalarKinds;
                if (!lv.Unknown && !rv.Unknown && scalarComparable && lv.Strings.Count > 0 && rv.Strings.Count > 0)
                {
                    // allEqual needs both sides free of object-like values and every pair of
                    // strings identical, which in practice means one identical string on each
                    // side. Example: {"a"} === {"a"} gives True.
                    bool allEqual = lv.Array == null && lv.Object == null && lv.StaticObjectKeys == null && rv.Array == null && rv.Object == null && rv.StaticObjectKeys == null
                        && lv.Strings.All(x => rv.Strings.All(y => string.Equals(x, y, StringComparison.Ordinal)));
                    // allNotEqual holds when no pair of strings matches. Example: {"a","b"} ===
                    // {"c"} gives False, and `!==` gives True.
                    bool allNotEqual = lv.Strings.All(x => rv.Strings.All(y => !string.Equals(x, y, StringComparison.Ordinal)));
                    if (allEqual)
                    {
                        return isEquality ? TruthValue.True : TruthValue.False;
                    }

                    if (allNotEqual)
                    {
                        return isEquality ? TruthValue.False : TruthValue.True;
                    }
                }

                // Two sides that can only be null compare equal under both loose and strict
                // operators.
                if (!lv.Unknown && !rv.Unknown
                    && lv.HasScalar(ScalarKind.Null) && rv.HasScalar(ScalarKind.Null)
                    && lv.ScalarKinds == ScalarKind.Null && rv.ScalarKinds == ScalarKind.Null)
                {
                    return isEquality ? TruthValue.True : TruthValue.False;
                }

                return TruthValue.Unknown;
            }

            // `Array.isArray(x)` is matched by the exact callee names `Array` and `isArray`. The
            // result is True when x can only be an array, False when x can be something but never
            // an array, and Unknown when the two mix.
            if (type == "CallExpression" && TryGet(expr, "callee", out JsonElement arrayCallee) && TypeOf(arrayCallee) == "MemberExpression"
                && TryGet(arrayCallee, "object", out JsonElement arrayObj) && TryGet(arrayCallee, "property", out JsonElement arrayProp)
                && TypeOf(arrayObj) == "Identifier" && TypeOf(arrayProp) == "Identifier"
                && TryString(arrayObj, "name", out string arrayObjName) && TryString(arrayProp, "name", out string arrayPropName)
                && arrayObjName == "Array" && arrayPropName == "isArray")
            {
                var args = GetArray(expr, "arguments");
                // With no argument, or an argument that has no known parts, no decision is made
                // here and the call goes to generic evaluation.
                if (args.Count > 0)
                {
                    AValue arg = Evaluate(args[0], env, ctx);
                    if (arg.Unknown)
                    {
                        return TruthValue.Unknown;
                    }

                    if (arg.Array != null)
                    {
                        return arg.Object != null || arg.HasAnyScalar || arg.StaticObjectKeys != null ? TruthValue.Unknown : TruthValue.True;
                    }

                    if (arg.Object != null || arg.HasAnyScalar || arg.StaticObjectKeys != null)
                    {
                        return TruthValue.False;
                    }
                }
            }

            // A matched `Object.prototype.hasOwnProperty.call(...)` always returns from here, even
            // when its truth is Unknown.
            if (type == "CallExpression" && TryEvaluateHasOwnPropertyCall(expr, env, ctx, out TruthValue hasOwnTruth))
            {
                return hasOwnTruth;
            }

            return TruthFromValue(Evaluate(expr, env, ctx));
        }
        /// <summary>
        /// Recognises only the exact form `Object.prototype.hasOwnProperty.call(target, key)`,
        /// walking the callee from the outside in: `.call`, then `.hasOwnProperty`, then
        /// `Object.prototype`. It returns false for any other shape, so the caller can try other
        /// cases. Once the shape matches it returns true, and truth is left Unknown unless a
        /// decision can be made.
        /// </summary>
        private bool TryEvaluateHasOwnPropertyCall(JsonElement call, Env env, ExecContext ctx, out TruthValue truth)
        {
            truth = TruthValue.Unknown;
            if (!TryGet(call, "callee", out JsonElement callee) || TypeOf(callee) != "MemberExpression")
            {
                return false;
            }

            if (!TryGet(callee, "property", out JsonElement callProp) || TypeOf(callProp) != "Identifier"
                || !TryString(callProp, "name", out string callPropName) || callPropName != "call")
            {
                return false;
            }

            if (!TryGet(callee, "object", out JsonElement hasOwnObj) || TypeOf(hasOwnObj) != "MemberExpression")
            {
                return false;
            }

            if (!TryGet(hasOwnObj, "property", out JsonElement hasOwnProp) || TypeOf(hasOwnProp) != "Identifier"
                || !TryString(hasOwnProp, "name", out string hasOwnPropName) || hasOwnPropName != "hasOwnProperty")
            {
                return false;
            }

            if (!TryGet(hasOwnObj, "object", out JsonElement prototypeObj) || TypeOf(prototypeObj) != "MemberExpression")
            {
                return false;
            }

            if (!TryGet(prototypeObj, "object", out JsonElement objectId) || TypeOf(objectId) != "Identifier"
                || !TryString(objectId, "name", out string objectName) || objectName != "Object")
            {
                return false;
            }

            if (!TryGet(prototypeObj, "property", out JsonElement prototypeProp) || TypeOf(prototypeProp) != "Identifier"
                || !TryString(prototypeProp, "name", out string prototypeName) || prototypeName != "prototype")
            {
                return false;
            }

            // A recognised call with fewer than two arguments keeps the Unknown answer.
            var args = GetArray(call, "arguments");
            if (args.Count < 2)
            {
                return true;
            }

            AValue target = Evaluate(args[0], env, ctx);
            AValue keyValue = Evaluate(args[1], env, ctx);
            // Every possible key string is tested; with no known key strings the answer stays
            // Unknown.
            List<string> keys = keyValue.Strings.ToList();
            if (keys.Count == 0)
            {
                return true;
            }

            // Each key is checked through target.HasKnownObjectKey. Example: keys {"a","b"} where
            // the target is known to have both keys gives True.
            bool allKnown = keys.All(target.HasKnownObjectKey);
            bool allMissing = keys.All(key => !target.HasKnownObjectKey(key));
            if (allKnown)
            {
                truth = TruthValue.True;
                return true;
            }

            // A definite False also needs the target to be known and object-like; a missing key on
            // an unknown or scalar target decides nothing.
            if (allMissing && !target.Unknown && (target.Object != null || target.StaticObjectKeys != null))
            {
                truth = TruthValue.False;
            }

            return true;
        }
        /// <summary>
        /// Mirrors JavaScript string conversion over the set of possible values by adding what each
        /// scalar kind contributes. Strings are shared across kinds, so each kind filters them: the
        /// String kind copies every string, the Number kind keeps only numeric text, and the
        /// Boolean kind keeps only "true" and "false".
        /// </summary>
        private static AValue ToJsStringValue(AValue value)
        {
            AValue result = AValue.Empty().WithExternalDataDependency(value.ExternalDataDependent);

            if (value.HasScalar(ScalarKind.String))
            {
                foreach (string s in value.Strings)
                {
                    result.UnionWith(AValue.FromString(s));
                }
            }

            if (value.HasScalar(ScalarKind.Number))
            {
                foreach (string s in value.Strings)
                {
                    // Example: Number {"3"} contributes "3"; the special texts NaN and ±Infinity
                    // are kept as they are, and other unparsable texts are dropped.
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                        || s == "NaN" || s == "Infinity" || s == "-Infinity")
                    {
                        result.UnionWith(AValue.FromString(s));
                    }
                }
            }

            if (value.HasScalar(ScalarKind.Boolean))
            {
                if (value.Strings.Contains("true"))
                {
                    result.UnionWith(AValue.FromString("true"));
                }

                if (value.Strings.Contains("false"))
                {
                    result.UnionWith(AValue.FromString("false"));
                }
            }

            // Null converts to the text "null", regardless of the string set.
            if (value.HasScalar(ScalarKind.Null))
            {
                result.UnionWith(AValue.FromString("null"));
            }

            // The string form of arrays, objects and unknown values is not modelled, so Unknown is
            // mixed into the result.
            if (value.Array != null || value.Object != null || value.StaticObjectKeys != null || value.Unknown)
            {
                result.UnionWith(AValue.UnknownValue(value.ExternalDataDependent));
            }

            // If no kind contributed anything, the result is Unknown rather than an empty set.
            return result.IsEmpty ? AValue.UnknownValue(value.ExternalDataDependent) : result;
        }
        /// <summary>
        /// Models JavaScript `+`. When both sides are purely numeric, the numeric sum is returned
        /// directly. Otherwise the result is the union of every branch that could apply: string
        /// concatenation, numeric addition after coercion, and Unknown for objects or unknown
        /// values.
        /// </summary>
        private static AValue ApplyJsAddition(AValue left, AValue right)
        {
            bool anyExt = left.ExternalDataDependent || right.ExternalDataDependent;
            AValue result = AValue.Empty().WithExternalDataDependency(anyExt);

            // "Pure number" means known, with Number as the only scalar kind and no object-like
            // part.
            bool leftPureNumber = !left.Unknown && left.ScalarKinds == ScalarKind.Number && left.Array == null && left.Object == null && left.StaticObjectKeys == null;
            bool rightPureNumber = !right.Unknown && right.ScalarKinds == ScalarKind.Number && right.Array == null && right.Object == null && right.StaticObjectKeys == null;

            if (leftPureNumber && rightPureNumber)
            {
                // If TryApplyNumericBinary fails, the general branches below still run.
                if (TryApplyNumericBinary(left, right, (a, b) => a + b, out AValue numeric))
                {
                    return numeric.WithExternalDataDependency(anyExt);
                }
            }

            // A possible string on either side means concatenation can happen. Example: Number
            // {"1"} + String {"2"} joins "1" and "2" through AValue.Concat. The numeric branch
            // below is skipped, because the right side has no Number, Boolean or Null kind.
            if (left.HasScalar(ScalarKind.String) || right.HasScalar(ScalarKind.String))
            {
                AValue lStr = ToJsStringValue(left);
                AValue rStr = ToJsStringValue(right);
                // If either converted side is unknown or has no texts, concatenation cannot be
                // enumerated, so Unknown is added.
                if (!lStr.Unknown && !rStr.Unknown && lStr.Strings.Count > 0 && rStr.Strings.Count > 0)
                {
                    result.UnionWith(AValue.Concat(lStr, rStr));
                }
                else
                {
                    result.UnionWith(AValue.UnknownValue(anyExt));
                }
            }

            // When both sides can coerce to numbers, their sum is added. Example: true + null
            // becomes 1 + 0 via ToJsNumericValue.
            bool leftNumericCoerces = left.HasScalar(ScalarKind.Number | ScalarKind.Boolean | ScalarKind.Null);
            bool rightNumericCoerces = right.HasScalar(ScalarKind.Number | ScalarKind.Boolean | ScalarKind.Null);
            if (leftNumericCoerces && rightNumericCoerces)
            {
                AValue l = ToJsNumericValue(left);
                AValue r = ToJsNumericValue(right);
                if (TryApplyNumericBinary(l, r, (a, b) => a + b, out AValue coerced))
                {
                    result.UnionWith(coerced);
                }
            }

            // Arrays and objects take part in addition through primitive conversion, which is not
            // modelled, so Unknown is added.
            if (left.Unknown || right.Unknown || left.Array != null || right.Array != null
                || left.Object != null || right.Object != null || left.StaticObjectKeys != null || right.StaticObjectKeys != null)
            {
                result.UnionWith(AValue.UnknownValue(anyExt));
            }

            return result.IsEmpty ? AValue.UnknownValue(anyExt) : result;
        }
        /// <summary>
        /// Mirrors JavaScript number conversion. Numeric texts are reformatted by FormatJsNumber,
        /// true becomes 1, false and null become 0, and strings are trimmed and parsed. A string
        /// that does not parse adds no value.
        /// </summary>
        private static AValue ToJsNumericValue(AValue value)
        {
            AValue result = AValue.Empty().WithExternalDataDependency(value.ExternalDataDependent);

            if (value.HasScalar(ScalarKind.Number))
            {
                foreach (string s in value.Strings)
                {
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    {
                        result.UnionWith(AValue.FromNumber(FormatJsNumber(d)));
                    }
                }
            }

            if (value.HasScalar(ScalarKind.Boolean))
            {
                if (value.Strings.Contains("true"))
                {
                    result.UnionWith(AValue.FromNumber("1"));
                }

                if (value.Strings.Contains("false"))
                {
                    result.UnionWith(AValue.FromNumber("0"));
                }
            }

            if (value.HasScalar(ScalarKind.Null))
            {
                result.UnionWith(AValue.FromNumber("0"));
            }

            if (value.HasScalar(ScalarKind.String))
            {
                foreach (string s in value.Strings)
                {
                    // Whitespace is trimmed first, so " 42 " gives 42, and a blank string gives 0
                    // as in JavaScript.
                    string trimmed = s.Trim();
                    if (trimmed.Length == 0)
                    {
                        result.UnionWith(AValue.FromNumber("0"));
                        continue;
                    }

                    if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    {
                        result.UnionWith(AValue.FromNumber(FormatJsNumber(d)));
                    }
                }
            }

            // The numeric form of object-like or unknown values is not modelled, so Unknown is
            // mixed in.
            if (value.Unknown || value.Array != null || value.Object != null || value.StaticObjectKeys != null)
            {
                result.UnionWith(AValue.UnknownValue(value.ExternalDataDependent));
            }

            return result.IsEmpty ? AValue.UnknownValue(value.ExternalDataDependent) : result;
        }
        /// <summary>
        /// Collects whether any possible value is truthy and whether any is falsy, then answers
        /// True or False only when just one of the two was seen. Object-like parts count as truthy.
        /// Example: Number {"0","5"} sees both, so it is Unknown, while String {"x"} is True.
        /// </summary>
        private static TruthValue TruthFromValue(AValue value)
        {
            if (value.Unknown)
            {
                return TruthValue.Unknown;
            }

            bool hasTrue = value.Array != null || value.Object != null || value.StaticObjectKeys != null;
            bool hasFalse = false;

            if (value.HasScalar(ScalarKind.Null))
            {
                hasFalse = true;
            }

            if (value.HasScalar(ScalarKind.String))
            {
                // A String kind with no concrete texts cannot be judged.
                if (value.Strings.Count == 0)
                {
                    return TruthValue.Unknown;
                }

                // Each string is judged by emptiness regardless of which kind produced it.
                // Example: kinds String|Number with {"0"} mark truthy here and falsy in the number
                // branch, which gives Unknown.
                foreach (string s in value.Strings)
                {
                    if (s.Length == 0)
                    {
                        hasFalse = true;
                    }
                    else
                    {
                        hasTrue = true;
                    }
                }
            }

            if (value.HasScalar(ScalarKind.Number))
            {
                bool sawNumberString = false;
                foreach (string s in value.Strings)
                {
                    // "NaN" is checked by its text and counts as falsy, like 0.
                    if (s == "NaN")
                    {
                        sawNumberString = true;
                        hasFalse = true;
                        continue;
                    }

                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    {
                        sawNumberString = true;
                        if (d == 0d || double.IsNaN(d))
                        {
                            hasFalse = true;
                        }
                        else
                        {
                            hasTrue = true;
                        }
                    }
                }

                // A Number kind with no parsable text cannot be judged.
                if (!sawNumberString)
                {
                    return TruthValue.Unknown;
                }
            }

            if (value.HasScalar(ScalarKind.Boolean))
            {
                bool sawBooleanString = false;
                if (value.Strings.Contains("true"))
                {
                    sawBooleanString = true;
                    hasTrue = true;
                }

                if (value.Strings.Contains("false"))
                {
                    sawBooleanString = true;
                    hasFalse = true;
                }

                // A Boolean kind counts only the literal texts "true" and "false"; with neither
                // present the value cannot be judged.
                if (!sawBooleanString)
                {
                    return TruthValue.Unknown;
                }
            }

            if (hasTrue && !hasFalse)
            {
                return TruthValue.True;
            }

            if (hasFalse && !hasTrue)
            {
                return TruthValue.False;
            }

            return TruthValue.Unknown;
        }
        /// <summary>
        /// Purely syntactic check that never evaluates anything. It accepts numeric literals, any
        /// `.length` access, and calls of any method named indexOf or lastIndexOf, judging by the
        /// name alone whatever the receiver is. `+` and `-` qualify only when both operands do.
        /// Example: `a.length - 1` is accepted, but `a.length + "x"` is not.
        /// </summary>
        private static bool IsDefinitelyNumericExpression(JsonElement expr)
        {
            if (expr.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (TypeOf(expr) == "Literal" && TryGet(expr, "value", out JsonElement lit) && lit.ValueKind == JsonValueKind.Number)
            {
                return true;
            }

            if (TypeOf(expr) == "MemberExpression" && TryGet(expr, "property", out JsonElement prop) && TypeOf(prop) == "Identifier"
                && TryString(prop, "name", out string pn) && pn == "length")
            {
                return true;
            }

            if (TypeOf(expr) == "CallExpression" && TryGet(expr, "callee", out JsonElement callee) && TypeOf(callee) == "MemberExpression"
                && TryGet(callee, "property", out JsonElement calleeProp) && TypeOf(calleeProp) == "Identifier"
                && TryString(calleeProp, "name", out string cn) && (cn == "indexOf" || cn == "lastIndexOf"))
            {
                return true;
            }

            if (TypeOf(expr) == "BinaryExpression" && TryString(expr, "operator", out string op) && (op == "+" || op == "-")
                && TryGet(expr, "left", out JsonElement l) && TryGet(expr, "right", out JsonElement r))
            {
                return IsDefinitelyNumericExpression(l) && IsDefinitelyNumericExpression(r);
            }

            return false;
        }
        /// <summary>
        /// Computes `+` when op is "+" and subtraction for any other op, over the cross product of
        /// possible operand strings. Each result is formatted with FormatJsNumber. Example: left
        /// {"1","2"} - right {"10"} gives {-9, -8}. Pairs where either text does not parse are
        /// skipped.
        /// </summary>
        private AValue EvaluateNumericBinary(JsonElement leftExpr, JsonElement rightExpr, string op, Env env, ExecContext ctx)
        {
            AValue left = Evaluate(leftExpr, env, ctx);
            AValue right = Evaluate(rightExpr, env, ctx);
            AValue result = AValue.Empty();

            foreach (string ls in left.Strings)
            {
                foreach (string rs in right.Strings)
                {
                    if (double.TryParse(ls, NumberStyles.Float, CultureInfo.InvariantCulture, out double lv) && double.TryParse(rs, NumberStyles.Float, CultureInfo.InvariantCulture, out double rv))
                    {
                        result.UnionWith(AValue.FromNumber(FormatJsNumber(op == "+" ? lv + rv : lv - rv)));
                    }
                }
            }

            // The dependency on external data carries over to the result.
            if (left.ExternalDataDependent || right.ExternalDataDependent)
            {
                result.MarkExternalDataDependent();
            }

            // When no pair parsed, the result is Unknown, still carrying the external-data flag.
            return result.IsEmpty ? AValue.UnknownValue(left.ExternalDataDependent || right.ExternalDataDependent) : result;
        }

    }
}
