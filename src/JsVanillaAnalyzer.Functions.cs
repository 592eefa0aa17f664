/*
 * Abstractly interprets JavaScript syntax trees held as JSON elements, in the ESTree shape that
 * Esprima produces. Member assignments and reads are turned into sets of key paths under a root
 * variable, and function calls run their bodies in cloned environments. A call returns the union
 * of the values its return statements produced, or an unknown value if there were none.
 * ExecuteFunction and ExecuteInlineFunction share the operation budget, call depth, current scope
 * name and runtime function-scope stack, and restore each of them in their finally blocks. Pure
 * scalar results are memoized by a key built from argument and outer-variable identities, and call
 * and function nodes can carry numeric ids stamped by AnnotateAstNodeIds.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Esprima;

namespace D2RMMVanillaRefManager
{
    internal sealed partial class JsVanillaAnalyzer
    {
        /// <summary>
        /// Writes the value into the root variable's container at every path the member expression
        /// can denote. For example, `a[k].x = v` with k possibly "p" or "q" writes both a.p.x and
        /// a.q.x. It returns false when no path could be resolved or none was written.
        /// </summary>
        private bool TryAssignMember(JsonElement member, AValue value, Env env, ExecContext ctx)
        {
            if (!TryResolveMemberPath(member, env, ctx, out var rootName, out var paths) || paths.Count == 0) return false;
            var container = env.Get(rootName);
            bool assigned = false;
            foreach (var path in paths.Take(256))
            {
                // A non-member expression resolves to a single empty path; writing there would
                // replace nothing meaningful, so it is skipped.
                if (path.Count == 0) continue;
                container.SetNested(path, value);
                assigned = true;
            }
            return assigned;
        }

        /// <summary>
        /// Yields the value a mutation should act on: an identifier's binding, or the value at a
        /// member path. The call fails unless that path is unambiguous, so a mutation is never
        /// applied to a guessed target.
        /// </summary>
        private bool TryGetMutableValue(JsonElement expr, Env env, ExecContext ctx, out AValue value)
        {
            value = AValue.UnknownValue(false);
            if (TypeOf(expr) == "Identifier" && TryString(expr, "name", out var ident))
            {
                value = env.Get(ident);
                return true;
            }
            if (TypeOf(expr) != "MemberExpression") return false;
            // Computed keys with several possible values give several paths; those are refused
            // here.
            if (!TryResolveMemberPath(expr, env, ctx, out var rootName, out var paths) || paths.Count != 1) return false;
            var current = env.Get(rootName).GetNested(paths[0]);
            // Null means nothing is stored at that path yet.
            if (current == null) return false;
            value = current;
            return true;
        }

        /// <summary>
        /// Walks the `object` chain from the outermost MemberExpression down to the root
        /// identifier, then reverses it so segments run root-to-leaf. Each segment contributes a
        /// set of candidate keys, and paths become the cross product, capped at 256. Roots that are
        /// not identifiers, such as `this.x` or `f().x`, fail, as does any segment yielding no key.
        /// </summary>
        private bool TryResolveMemberPath(JsonElement member, Env env, ExecContext ctx,
            out string rootName, out List<List<string>> paths)
        {
            rootName = string.Empty;
            paths = new List<List<string>>();
            var segments = new List<JsonElement>();
            var cur = member;
            while (TypeOf(cur) == "MemberExpression")
            {
                segments.Add(cur);
                // A MemberExpression without an `object` cannot be followed to a root.
                if (!TryGet(cur, "object", out cur)) return false;
            }
            if (TypeOf(cur) != "Identifier" || !TryString(cur, "name", out rootName)) return false;
            segments.Reverse();
            paths.Add(new List<string>());
            foreach (var seg in segments)
            {
                if (!TryGet(seg, "property", out var prop)) return false;
                // `a.b` names the key b, but `a[b]` uses the variable b, so only non-computed
                // identifiers are taken literally.
                bool computed = TryGet(seg, "computed", out var computedElem) && computedElem.ValueKind == JsonValueKind.True;
                var keys = new HashSet<string>(StringComparer.Ordinal);
                if (!computed && TypeOf(prop) == "Identifier" && TryString(prop, "name", out var id))
                {
                    keys.Add(id);
                }
                else if (TypeOf(prop) == "Literal" && TryGet(prop, "value", out var lit))
                {
                    // Numeric literals keep their source text, so `a[0]` gives key "0" and
                    // `a[1.0]` gives "1.0".
                    if (lit.ValueKind == JsonValueKind.String) keys.Add(lit.GetString() ?? string.Empty);
                    else if (lit.ValueKind == JsonValueKind.Number) keys.Add(lit.GetRawText());
                }
                else
                {
                    // Any other key expression is evaluated and each string it may hold becomes a
                    // candidate, up to 256.
                    foreach (var key in Evaluate(prop, env, ctx).Strings.Take(256)) keys.Add(key);
                }
                if (keys.Count == 0) return false;
                var next = new List<List<string>>();
                foreach (var path in paths)
                {
                    foreach (var key in keys)
                    {
                        // Caps the product: two segments with 20 candidates each would give 400
                        // paths, but only the first 256 are kept.
                        if (next.Count >= 256) break;
                        var extended = new List<string>(path) { key };
                        next.Add(extended);
                    }
                }
                paths = next;
                if (paths.Count == 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs a function expression or arrow function found inline, binding parameters by
        /// position into a clone of the caller's environment. An arrow with an expression body
        /// counts that expression as its only return. Afterwards, outer variables it may have
        /// changed are copied back into the caller environment.
        /// </summary>
        private AValue ExecuteInlineFunction(JsonElement functionNode, List<AValue> args, Env callerEnv,
            ExecContext parentCtx, string scopeName, HashSet<string> localNames = null,
            HashSet<string> outerMutationNames = null)
        {
            if (!TakeBudget(scopeName)) return AValue.UnknownValue(false);
            // Calls nested 24 deep stop here and yield an unknown value instead of recursing
            // further.
            if (_callDepth >= 24) return AValue.UnknownValue(false);
            // The previous scope name is restored in finally so progress and timing stay
            // attributed to the right function.
            var previousScope = _currentScope;
            var startedAt = _operations;
            var stopwatch = Stopwatch.StartNew();
            _currentScope = scopeName;
            ReportProgress();
            _callDepth++;
            // Bindings declared directly inside this function are pushed so calls from its body
            // can find them. The matching pop is in finally.
            var functionBindings = CollectImmediateFunctionBindings(functionNode);
            _runtimeFunctionScopes.Push(functionBindings);
            try
            {
                var env = callerEnv.CloneShared();
                var parameters = GetArray(functionNode, "params");
                for (int i = 0; i < parameters.Count; i++)
                    BindPattern(parameters[i], i < args.Count ? args[i] : AValue.UnknownValue(false), env, parentCtx, true);
                var returns = new List<AValue>();
                if (TryGet(functionNode, "body", out var body))
                {
                    // A fresh FlowState and its own returns list keep this body's control flow and
                    // return values separate from the caller's.
                    var ctx = new ExecContext(scopeName, parentCtx.OptionalDepth, returns,
                        parentCtx.StandaloneInspection, parentCtx.StaticAudit, new FlowState());
                    if (TypeOf(body) == "BlockStatement") ExecuteNode(body, env, ctx);
                    else returns.Add(Evaluate(body, env, ctx));
                }
                // Write-back is skipped for standalone inspection and static audit runs, so those
                // runs leave the caller environment unchanged.
                if (!parentCtx.StandaloneInspection && !parentCtx.StaticAudit)
                {
                    localNames = localNames ?? CollectFunctionLocalNames(functionNode);
                    outerMutationNames = outerMutationNames ?? CollectOuterMutationNames(functionNode, localNames);
                    // A function that calls a state-relevant helper might change any caller
                    // variable, so every caller name is a candidate. Otherwise only the names
                    // found as outer mutations are.
                    IEnumerable<string> mutationCandidates = InlineFunctionCallsStateRelevantHelper(functionNode)
                        ? callerEnv.Names.ToList() : (IEnumerable<string>)outerMutationNames;
                    foreach (var name in mutationCandidates)
                    {
                        // Names declared inside the function shadow the outer ones, and names the
                        // caller does not hold are not created.
                        if (localNames.Contains(name) || !callerEnv.Contains(name)) continue;
                        callerEnv.SetShared(name, env.Get(name));
                    }
                }
                var union = AValue.Empty();
                foreach (var value in returns) union.UnionWith(value);
                // A body with no return, or only empty returns, yields an unknown value.
                return union.IsEmpty ? AValue.UnknownValue(false) : union;
            }
            finally
            {
                // Pops the scope pushed above even when the body threw, so the stack stays
                // balanced.
                if (_runtimeFunctionScopes.Count > 0) _runtimeFunctionScopes.Pop();
                _callDepth--;
                stopwatch.Stop();
                AddScopeTiming(scopeName, stopwatch.ElapsedMilliseconds, _operations - startedAt);
                _currentScope = previousScope;
                ReportProgress();
            }
        }

        /// <summary>
        /// Builds a memo key for a function treated as pure, or returns false. Functions marked
        /// file- or state-relevant, or that mutate parameters or outer names, are refused outright.
        /// Whether the call structure allows memoizing is computed once and stored on the
        /// FunctionInfo. The key joins the function name and identity, each argument's memo
        /// identity, and each outer read's identity, e.g.
        /// "f#&lt;id&gt;;a=&lt;arg&gt;;o:limit=&lt;val&gt;".
        /// </summary>
        private bool TryBuildPureScalarMemoKey(string name, FunctionInfo function, List<AValue> args,
            Env callerEnv, out string key)
        {
            key = string.Empty;
            if (_fileRelevantFunctions.Contains(name) || _stateRelevantFunctions.Contains(name)
                || function.MutatesParameters || function.OuterMutationNames.Count > 0) return false;
            if (!function.PureMemoStructureEligible.HasValue)
            {
                var callees = new HashSet<string>(StringComparer.Ordinal);
                bool computed = false;
                // Collects called names and flags whether any call target is computed.
                ScanFunctionCalls(function.Node, callees, ref computed);
                // A computed call target is unknown, so it makes the function ineligible.
                bool eligible = !computed;
                if (eligible)
                {
                    foreach (var callee in callees)
                    {
                        // Self-recursion does not change eligibility by itself.
                        if (string.Equals(callee, name, StringComparison.Ordinal)) continue;
                        // Callees not in the function table are not held against eligibility.
                        if (!_functions.TryGetValue(callee, out var candidates)) continue;
                        // One mutating definition under a callee's name is enough to disqualify
                        // the caller.
                        if (candidates.Any(candidate => candidate.MutatesParameters || candidate.OuterMutationNames.Count > 0))
                        {
                            eligible = false;
                            break;
                        }
                    }
                }
                function.PureMemoStructureEligible = eligible;
            }
            if (!function.PureMemoStructureEligible.GetValueOrDefault()) return false;
            // The reference-based hash separates different FunctionInfo objects that share a name.
            var functionId = RuntimeHelpers.GetHashCode(function).ToString(CultureInfo.InvariantCulture);
            var parts = new List<string>(args.Count + function.OuterReadNames.Count + 1) { name + "#" + functionId };
            foreach (var arg in args)
            {
                var identity = arg.TryGetMemoIdentity();
                // An argument without a stable identity cannot be keyed, so the call is not
                // memoized.
                if (identity == null) return false;
                parts.Add("a=" + identity);
            }
            // Outer reads are sorted ordinally so the same state always produces the same key
            // string.
            foreach (var outerName in function.OuterReadNames.OrderBy(x => x, StringComparer.Ordinal))
            {
                var identity = callerEnv.Get(outerName).TryGetMemoIdentity();
                if (identity == null) return false;
                parts.Add("o:" + outerName + "=" + identity);
            }
            key = string.Join(";", parts);
            return true;
        }

        /// <summary>
        /// Only known, deeply stable values holding scalars and no arrays, objects or static object
        /// keys are cached.
        /// </summary>
        private static bool CanCachePureScalarResult(AValue value)
            => !value.Unknown && value.IsDeepMemoStable() && value.Array == null
                && value.Object == null && value.StaticObjectKeys == null && value.HasAnyScalar;

        /// <summary>
        /// Runs a named function with the given arguments and returns the union of its return
        /// values. Arguments are recorded for file-relevant functions before the budget check, so
        /// they are recorded even once the budget is spent. Unknown results carry the external-data
        /// flag of the arguments.
        /// </summary>
        private AValue ExecuteFunction(string name, FunctionInfo function, List<AValue> args, Env callerEnv,
            bool standaloneInspection = false, bool staticAudit = false)
        {
            var dependent = args.Any(x => x.ExternalDataDependent);
            if (!standaloneInspection && !staticAudit && _fileRelevantFunctions.Contains(name))
                RecordObservedFunctionArguments(function, args, callerEnv);
            if (!TakeBudget(name)) return AValue.UnknownValue(dependent);
            if (_callDepth >= 24) return AValue.UnknownValue(dependent);

            var hasMemoKey = TryBuildPureScalarMemoKey(name, function, args, callerEnv, out var memoKey);
            // A hit returns a clone, so callers cannot alter the cached value.
            if (hasMemoKey && _pureScalarMemo.TryGetValue(memoKey, out var memoized))
                return memoized.Clone();

            // Re-entering the same function with arguments of the same recursion signature returns
            // unknown instead of looping. The signature is removed in finally.
            var signature = name + "|" + string.Join(";", args.Select(x => x.RecursionSignature));
            if (!_activeFunctionInvocations.Add(signature)) return AValue.UnknownValue(dependent);
            var previousScope = _currentScope;
            var startedAt = _operations;
            var stopwatch = Stopwatch.StartNew();
            _currentScope = name;
            ReportProgress();
            _callDepth++;
            var functionScopes = GetRuntimeFunctionScope(name, function);
            _runtimeFunctionScopes.Push(functionScopes);
            try
            {
                var fn = function.Node;
                // Standalone inspection works on a plain Clone; other runs use CloneShared.
                var env = standaloneInspection ? callerEnv.Clone() : callerEnv.CloneShared();
                var parameters = GetArray(fn, "params");
                var localNames = function.LocalNames;
                for (int i = 0; i < parameters.Count; i++)
                    BindPattern(parameters[i], i < args.Count ? args[i] : AValue.UnknownValue(false), env,
                        new ExecContext(name, 0, null, standaloneInspection, staticAudit), true);
                var returns = new List<AValue>();
                if (TryGet(fn, "body", out var body))
                    ExecuteNode(body, env, new ExecContext(name, 0, returns, standaloneInspection, staticAudit, new FlowState()));
                if (!standaloneInspection && !staticAudit)
                {
                    // Only global bindings not shadowed by a local are copied back to the caller.
                    foreach (var global in _globalBindings)
                    {
                        if (localNames.Contains(global) || !callerEnv.Contains(global)) continue;
                        callerEnv.SetShared(global, env.Get(global));
                    }
                }
                var union = AValue.Empty();
                foreach (var value in returns) union.UnionWith(value);
                var result = union.IsEmpty ? AValue.UnknownValue(false) : union;
                // A clone is stored so later changes to the returned value do not reach the cache.
                if (hasMemoKey && CanCachePureScalarResult(result)) _pureScalarMemo[memoKey] = result.Clone();
                return result;
            }
            finally
            {
                if (_runtimeFunctionScopes.Count > 0) _runtimeFunctionScopes.Pop();
                _activeFunctionInvocations.Remove(signature);
                _callDepth--;
                stopwatch.Stop();
                AddScopeTiming(name, stopwatch.ElapsedMilliseconds, _operations - startedAt);
                _currentScope = previousScope;
                ReportProgress();
            }
        }

        /// <summary>
        /// Collects the names a function declares itself: parameters, variable declarators and
        /// catch parameters. Nested functions are not entered, but the name of a nested function
        /// declaration is recorded.
        /// </summary>
        private static HashSet<string> CollectFunctionLocalNames(JsonElement fn)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var param in GetArray(fn, "params"))
                foreach (var name in CollectPatternNames(param)) names.Add(name);
            if (TryGet(fn, "body", out var body)) CollectFunctionLocalNamesCore(body, names, true);
            return names;
        }

        private static void CollectFunctionLocalNamesCore(JsonElement node, HashSet<string> names, bool isRootBody)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                var type = TypeOf(node);
                // isRootBody stops the function's own body from being mistaken for a nested
                // function and skipped.
                if (!isRootBody && (type == "FunctionDeclaration" || type == "FunctionExpression" || type == "ArrowFunctionExpression"))
                {
                    if (type == "FunctionDeclaration" && TryGet(node, "id", out var id)
                        && TypeOf(id) == "Identifier" && TryString(id, "name", out var fnName))
                        names.Add(fnName);
                    return;
                }
                if (type == "VariableDeclarator" && TryGet(node, "id", out var declId))
                    foreach (var name in CollectPatternNames(declId)) names.Add(name);
                else if (type == "CatchClause" && TryGet(node, "param", out var catchParam))
                    foreach (var name in CollectPatternNames(catchParam)) names.Add(name);
                // Recurses into every property value, since declarations can sit in any child
                // node.
                foreach (var property in node.EnumerateObject())
                    CollectFunctionLocalNamesCore(property.Value, names, false);
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in node.EnumerateArray()) CollectFunctionLocalNamesCore(child, names, false);
            }
        }

        /// <summary>
        /// Counts one operation against the budget. Once the count passes _maxOperations, the
        /// sticky flag makes this and every later call return false without counting. For example,
        /// with a limit of 1000 the 1001st call fails and records its scope as where the budget ran
        /// out.
        /// </summary>
        private bool TakeBudget(string scope)
        {
            if (_budgetExceeded) return false;
            _operations++;
            if (!string.IsNullOrWhiteSpace(scope)) _currentScope = scope;
            ReportProgress();
            if (_operations <= _maxOperations) return true;
            _budgetExceeded = true;
            _budgetScope = string.IsNullOrWhiteSpace(scope) ? "<global>" : scope;
            ReportProgress(true);
            return false;
        }

        /// <summary>
        /// Splits `obj.m` or `obj["m"]` into owner "obj" and member "m". Any other key, or a
        /// non-identifier owner, returns false.
        /// </summary>
        private static bool TryGetMemberCall(JsonElement callee, out string owner, out string member)
        {
            owner = member = string.Empty;
            if (TypeOf(callee) != "MemberExpression") return false;
            if (!TryGet(callee, "object", out var obj) || TypeOf(obj) != "Identifier" || !TryString(obj, "name", out owner)) return false;
            if (!TryGet(callee, "property", out var prop)) return false;
            bool computed = TryGet(callee, "computed", out var computedElem) && computedElem.ValueKind == JsonValueKind.True;
            if (!computed && TypeOf(prop) == "Identifier" && TryString(prop, "name", out member)) return true;
            if (TypeOf(prop) == "Literal" && TryGet(prop, "value", out var value) && value.ValueKind == JsonValueKind.String)
            {
                member = value.GetString() ?? string.Empty;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds an id for a call from its stamped node number, e.g. "readJson:N7". Without one,
        /// it uses a SHA-1 prefix of the node's JSON text, so two textually identical calls share
        /// an id.
        /// </summary>
        private static string CallId(JsonElement call, string api)
        {
            if (TryGet(call, "__vmgrCallNodeId", out var idElement)
                && idElement.ValueKind == JsonValueKind.Number && idElement.TryGetInt32(out int callId))
                return api + ":N" + callId.ToString(CultureInfo.InvariantCulture);
            return api + ":H" + FrameworkCompat.ComputeSha1PrefixHex(call.GetRawText(), 8);
        }

        private static readonly HashSet<string> ReadApis = new HashSet<string>(StringComparer.Ordinal)
        { "readJson", "readTxt", "readTsv" };
        private static readonly HashSet<string> WriteApis = new HashSet<string>(StringComparer.Ordinal)
        { "writeJson", "writeTxt", "writeTsv" };
        /// <summary>
        /// Global names treated as pure built-ins.
        /// </summary>
        private static readonly HashSet<string> PureBuiltinIdentifiers = new HashSet<string>(StringComparer.Ordinal)
        { "Object", "Array", "JSON", "String", "Number", "Boolean", "Math", "RegExp",
          "parseInt", "parseFloat", "isFinite", "isNaN", "undefined", "NaN", "Infinity", "console" };

        /// <summary>
        /// Stamps call and function nodes with increasing ids in pre-order, so an outer call is
        /// numbered before calls inside its arguments. For example, `f(g())` starting from 0 gives
        /// f 0 and g 1. The counters are passed by reference so numbering continues across the
        /// whole tree.
        /// </summary>
        private static void AnnotateAstNodeIds(JsonNode node, ref int nextCallId, ref int nextFunctionId)
        {
            if (node is JsonObject obj)
            {
                if (obj["type"] is JsonValue typeValue && typeValue.TryGetValue<string>(out var type))
                {
                    if (string.Equals(type, "CallExpression", StringComparison.Ordinal))
                        obj["__vmgrCallNodeId"] = nextCallId++;
                    if (type == "FunctionDeclaration" || type == "FunctionExpression" || type == "ArrowFunctionExpression")
                        obj["__vmgrFunctionNodeId"] = nextFunctionId++;
                }
                foreach (var property in obj.ToList())
                    AnnotateAstNodeIds(property.Value, ref nextCallId, ref nextFunctionId);
                return;
            }
            if (node is JsonArray array)
                foreach (var child in array) AnnotateAstNodeIds(child, ref nextCallId, ref nextFunctionId);
        }

        private static bool TryGetFunctionNodeId(JsonElement node, out int id)
        {
            id = 0;
            return TryGet(node, "__vmgrFunctionNodeId", out var element)
                && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out id);
        }

        private static bool IsFunctionNodeType(string type)
            => type == "FunctionDeclaration" || type == "FunctionExpression" || type == "ArrowFunctionExpression";

        /// <summary>
        /// Holds only for function nodes that carry an id and whose id is in the reachable set.
        /// </summary>
        private bool IsStaticallyReachableFunctionNode(JsonElement node)
            => TryGetFunctionNodeId(node, out var id) && _staticallyReachableFunctionNodeIds.Contains(id);

        /// <summary>
        /// Yields an empty string for non-objects or nodes without a string `type`.
        /// </summary>
        private static string TypeOf(JsonElement node) => TryString(node, "type", out var value) ? value : string.Empty;
        private static bool TryGet(JsonElement obj, string name, out JsonElement value)
        {
            if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out value)) return true;
            value = default;
            return false;
        }
        private static bool TryString(JsonElement obj, string name, out string value)
        {
            value = string.Empty;
            if (!TryGet(obj, name, out var item) || item.ValueKind != JsonValueKind.String) return false;
            value = item.GetString() ?? string.Empty;
            return true;
        }
        /// <summary>
        /// Yields an empty list when the property is missing or not an array, so callers can loop
        /// without checks.
        /// </summary>
        private static List<JsonElement> GetArray(JsonElement obj, string name)
            => TryGet(obj, name, out var item) && item.ValueKind == JsonValueKind.Array ? item.EnumerateArray().ToList() : new List<JsonElement>();
    }
}
