/*
 * Walks a JSON form of a mod script's syntax tree to find which vanilla JSON and TXT game data
 * files the script's D2RMM file API calls and copyFile calls touch. HandleExpression and
 * HandleCall route each node to the matching handler, and each handler evaluates path arguments to
 * sets of candidate strings. The shared collections `_references`, `_resolvedCallIds` and
 * `_unresolvedCalls` record the results. An id added to `_resolvedCallIds` blocks any later
 * unresolved entry for the same call. Reads of external vanilla JSON are turned into abstract
 * values, cached per path, so that paths built from that data can still be followed.
 */
using Esprima;
using Esprima.Ast;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace D2RMMVanillaRefManager
{
    internal sealed partial class JsVanillaAnalyzer
    {
        /// <summary>
        /// Applies a numeric operator to every pairing of the two operands' candidate strings and
        /// unions the formatted results. For example, left {"1","2"} with right {"10"} under
        /// addition gives {"11","12"}. The method fails if either side is unknown or has no
        /// candidates.
        /// </summary>
        private static bool TryApplyNumericBinary(AValue left, AValue right, Func<double, double, double> op, out AValue result)
        {
            result = AValue.Empty();
            if (left.Unknown || right.Unknown || left.Strings.Count == 0 || right.Strings.Count == 0)
                return false;
            foreach (string ls in left.Strings)
            {
                foreach (string rs in right.Strings)
                {
                    double l, r;
                    if (!double.TryParse(ls, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out l) ||
                        !double.TryParse(rs, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r))
                    {
                        // One unparseable candidate discards the whole partial union, so the
                        // caller never receives a half-built result.
                        result = AValue.Empty();
                        return false;
                    }
                    // Each numeric result is stored as JavaScript-style number text, not as a
                    // double.
                    result.UnionWith(AValue.FromNumber(FormatJsNumber(op(l, r))));
                }
            }
            // Returns false only when no pairing produced a value.
            return !result.IsEmpty;
        }

        /// <summary>
        /// Handles NaN and the infinities by name, because the "R" format would not print the words
        /// JavaScript uses. Other values use invariant round-trip text, so 3 / 2 becomes "1.5".
        /// </summary>
        private static string FormatJsNumber(double value)
        {
            if (double.IsNaN(value)) return "NaN";
            if (double.IsPositiveInfinity(value)) return "Infinity";
            if (double.IsNegativeInfinity(value)) return "-Infinity";
            // Negative zero compares equal to 0, so it also prints as "0", as String(-0) does in
            // JavaScript.
            if (value == 0) return "0";
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks an expression for its side effects rather than its value. Each visit takes one
        /// unit of the scope's budget, and nothing happens once the budget is refused.
        /// </summary>
        private void HandleExpression(JsonElement expr, Env env, ExecContext ctx)
        {
            if (!TakeBudget(ctx.ScopeName)) return;
            if (expr.ValueKind != JsonValueKind.Object) return;
            string type = TypeOf(expr);
            if (type == "CallExpression")
            {
                // The call itself is handled before its arguments, so that calls nested in
                // arguments, such as f(g()), are visited afterwards.
                HandleCall(expr, env, ctx);
                foreach (JsonElement arg in GetArray(expr, "arguments"))
                {
                    string argType = TypeOf(arg);
                    // Inline function arguments are not walked here. Their bodies run only when
                    // HandleCall executes them, for example as a forEach callback.
                    if (argType == "FunctionExpression" || argType == "ArrowFunctionExpression") continue;
                    HandleExpression(arg, env, ctx);
                }
                return;
            }
            if (type == "AssignmentExpression")
            {
                // A right-hand side that is a call, an assignment or an update is not walked
                // again. Any other kind is walked, so calls nested inside a binary or conditional
                // right side are still visited.
                EvaluateAssignmentExpression(expr, env, ctx);
                JsonElement right;
                if (TryGet(expr, "right", out right) && TypeOf(right) != "CallExpression" && TypeOf(right) != "AssignmentExpression" && TypeOf(right) != "UpdateExpression")
                    HandleExpression(right, env, ctx);
                return;
            }
            if (type == "ConditionalExpression")
            {
                JsonElement child;
                // Each branch is walked in an environment obtained from CloneForControlFlow rather
                // than in env itself.
                if (TryGet(expr, "consequent", out child)) HandleExpression(child, CloneForControlFlow(env, child), ctx);
                if (TryGet(expr, "alternate", out child)) HandleExpression(child, CloneForControlFlow(env, child), ctx);
                return;
            }
            if (type == "LogicalExpression" || type == "BinaryExpression")
            {
                JsonElement child;
                // Both operands are always walked in the same environment, whatever JavaScript
                // short-circuiting would do at runtime.
                if (TryGet(expr, "left", out child)) HandleExpression(child, env, ctx);
                if (TryGet(expr, "right", out child)) HandleExpression(child, env, ctx);
                return;
            }
            if (type == "SequenceExpression")
            {
                foreach (JsonElement child in GetArray(expr, "expressions")) HandleExpression(child, env, ctx);
                return;
            }
            if (type == "UpdateExpression")
            {
                EvaluateUpdateExpression(expr, env, ctx);
                return;
            }
            // Identifiers, literals, member accesses and any other node types fall through without
            // effect.
            if (type == "UnaryExpression" || type == "AwaitExpression")
            {
                JsonElement arg;
                if (TryGet(expr, "argument", out arg)) HandleExpression(arg, env, ctx);
            }
        }

        /// <summary>
        /// Dispatches on the callee's shape: D2RMM file APIs, immediately invoked functions, named
        /// functions, and the push and forEach member calls. Every other call is ignored.
        /// </summary>
        private void HandleCall(JsonElement call, Env env, ExecContext ctx)
        {
            JsonElement callee;
            if (!TryGet(call, "callee", out callee)) return;
            string calleeObject;
            string calleeMethod;
            if (TryGetMemberCall(callee, out calleeObject, out calleeMethod))
            {
                // Other methods on the D2RMM object fall through to the checks below. There only
                // push or forEach would match.
                if (calleeObject == "D2RMM")
                {
                    if (ReadApis.Contains(calleeMethod) || WriteApis.Contains(calleeMethod))
                    {
                        HandleD2RMMFileCall(call, calleeMethod, env, ctx);
                        return;
                    }
                    if (calleeMethod == "copyFile")
                    {
                        HandleCopyFile(call, env, ctx);
                        return;
                    }
                }
            }
            string type = TypeOf(callee);
            if (type == "FunctionExpression" || type == "ArrowFunctionExpression")
            {
                // Arguments are evaluated in the caller's environment before the inline body runs
                // under the scope name "<iife>".
                List<AValue> arguments = GetArray(call, "arguments").Select(argument => Evaluate(argument, env, ctx)).ToList();
                ExecuteInlineFunction(callee, arguments, env, ctx, "<iife>", null, null);
                return;
            }
            if (type == "Identifier")
            {
                string name;
                if (TryString(callee, "name", out name) && TryResolveRuntimeFunctions(name, out List<FunctionInfo> functions))
                {
                    // Functions not marked as relevant to files or to state return at once,
                    // without evaluating their arguments.
                    if (!_fileRelevantFunctions.Contains(name) && !_stateRelevantFunctions.Contains(name)) return;
                    List<AValue> arguments = GetArray(call, "arguments").Select(a => Evaluate(a, env, ctx)).ToList();
                    foreach (FunctionInfo fn in functions)
                        ExecuteFunction(name, fn, arguments, env, ctx.StandaloneInspection, ctx.StaticAudit);
                }
                return;
            }
            if (type == "MemberExpression")
            {
                JsonElement property;
                string propertyName;
                // For push, each evaluated argument is appended to the target value in place. If
                // the target cannot be resolved to mutable storage, the values are dropped.
                if (TryGet(callee, "property", out property) && TypeOf(property) == "Identifier" && TryString(property, "name", out propertyName) && propertyName == "push")
                {
                    JsonElement objectExpr;
                    if (TryGet(callee, "object", out objectExpr))
                    {
                        List<AValue> values = GetArray(call, "arguments").Select(a => Evaluate(a, env, ctx)).ToList();
                        AValue target;
                        if (TryGetMutableValue(objectExpr, env, ctx, out target))
                            foreach (AValue value in values) target.AppendArrayValue(value);
                    }
                    return;
                }
                if (TryGet(callee, "property", out property) && TypeOf(property) == "Identifier" && TryString(property, "name", out propertyName) && propertyName == "forEach")
                {
                    JsonElement objectExpr;
                    if (TryGet(callee, "object", out objectExpr))
                    {
                        AValue array = Evaluate(objectExpr, env, ctx);
                        List<JsonElement> args = GetArray(call, "arguments");
                        // Mirrors JavaScript forEach. The callback receives the item, the index as
                        // numeric text and the whole array, for at most `_maxLoopItems` items. The
                        // loop stops once the budget is exceeded.
                        if (array.Array != null && args.Count > 0 &&
                            (TypeOf(args[0]) == "ArrowFunctionExpression" || TypeOf(args[0]) == "FunctionExpression"))
                        {
                            JsonElement fn = args[0];
                            // The callback's local names and the outer names it mutates are
                            // computed once and shared by every iteration.
                            HashSet<string> localNames = CollectFunctionLocalNames(fn);
                            HashSet<string> outerMutations = CollectOuterMutationNames(fn, localNames);
                            int index = 0;
                            foreach (AValue item in array.Array.Take(_maxLoopItems))
                            {
                                ExecuteInlineFunction(fn, new List<AValue> { item, AValue.FromNumber(index.ToString(System.Globalization.CultureInfo.InvariantCulture)), array }, env, ctx, "<forEach>", localNames, outerMutations);
                                index++;
                            if (_budgetExceeded) break;
                            }
                        }
                        else
                        {
                            string fnName;
                            List<FunctionInfo> functions;
                            // A named callback runs for every resolved definition of that name on
                            // each item. Unlike the direct call path above, this path applies no
                            // relevance filter.
                            if (array.Array != null && args.Count > 0 && TypeOf(args[0]) == "Identifier" && TryString(args[0], "name", out fnName) && TryResolveRuntimeFunctions(fnName, out functions))
                            {
                                int index = 0;
                                foreach (AValue item in array.Array.Take(_maxLoopItems))
                                {
                                    List<AValue> callArgs = new List<AValue> { item, AValue.FromNumber(index.ToString(System.Globalization.CultureInfo.InvariantCulture)), array };
                                    foreach (FunctionInfo fn in functions)
                                        ExecuteFunction(fnName, fn, callArgs, env, ctx.StandaloneInspection, ctx.StaticAudit);
                                    index++;
                                    if (_budgetExceeded) break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the first argument of a D2RMM read or write call into vanilla references.
        /// Otherwise it marks the call resolved without a reference, or registers it as unresolved
        /// with a detail message.
        /// </summary>
        private void HandleD2RMMFileCall(JsonElement call, string api, Env env, ExecContext ctx)
        {
            List<JsonElement> args = GetArray(call, "arguments");
            string id = CallId(call, api);
            // During a static audit aimed at one call id, every other call is skipped.
            if (ctx.StaticAudit && _staticAuditTargetCallId != null && !string.Equals(id, _staticAuditTargetCallId, StringComparison.Ordinal))
                return;
            if (args.Count == 0)
            {
                RegisterUnresolved(id, api, ctx, "경로 인수가 없습니다.");
                return;
            }
            AValue pathValue = Evaluate(args[0], env, ctx);
            // Candidates are normalized, unsafe paths are dropped, and duplicates that differ only
            // in letter case are merged.
            List<string> normalized = pathValue.Strings.Select(PathResolver.NormalizeGamePath).Where(PathResolver.IsSafeRelativeGamePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> vanilla = normalized.Where(PathResolver.IsVanillaGameDataPath).Where(PathResolver.IsJsonOrTxt).ToList();
            if (vanilla.Count == 0)
            {
                // A fully known value whose every candidate is a non-JSON, non-TXT file resolves
                // the call without adding any reference.
                if (!pathValue.Unknown && normalized.Count > 0 && normalized.All(path => !PathResolver.IsJsonOrTxt(path)))
                {
                    _resolvedCallIds.Add(id);
                    return;
                }
                // Reached when a JSON or TXT candidate exists but none lies in vanilla data. The
                // call counts as resolved because it targets non-vanilla data.
                if (normalized.Any(PathResolver.IsJsonOrTxt))
                {
                    _resolvedCallIds.Add(id);
                    return;
                }
                // Standalone inspection outside a static audit leaves undetermined paths
                // unrecorded.
                if (ctx.StandaloneInspection && !ctx.StaticAudit)
                    return;
                if (pathValue.ExternalDataDependent)
                {
                    // A path derived from external vanilla JSON values is always recorded as
                    // optional, because OptionalDepth is raised to at least 1.
                    ExecContext dependent = ctx with { OptionalDepth = Math.Max(1, ctx.OptionalDepth) };
                    RegisterUnresolved(id, api, dependent, "경로가 다른 바닐라 JSON 내부 값에서 파생됩니다. CascView data에 원본이 있으면 그 값을 이용해 자동 확정하며, 원본이 아직 추출되지 않았거나 값 전파가 불완전하면 확인 필요로 남깁니다.");
                    return;
                }
                // Writes, calls in optional contexts and static audits are recorded as optional
                // uncertainty. A read in a required context keeps its depth, so it stays a
                // required unresolved call.
                ExecContext uncertain = WriteApis.Contains(api) || ctx.OptionalDepth > 0 || ctx.StaticAudit ? ctx with { OptionalDepth = Math.Max(1, ctx.OptionalDepth) } : ctx;
                RegisterUnresolved(id, api, uncertain, "경로 표현식을 정적으로 확정하지 못했습니다 (" + TypeOf(args[0]) + ").");
                return;
            }
            _resolvedCallIds.Add(id);
            // Only a read outside any optional context is Required. For example, readJson at depth
            // 0 is Required, while the same read at depth 1, or any write, is Optional.
            ReferenceStrength strength = ReadApis.Contains(api) && ctx.OptionalDepth == 0 ? ReferenceStrength.Required : ReferenceStrength.Optional;
            foreach (string path in vanilla)
                AddReference(path, strength, api, "mod.js / " + ctx.ScopeName);
        }

        /// <summary>
        /// Records the vanilla JSON and TXT files that copyFile may place, using the destination
        /// alone or destination plus source files found on disk under the mod root.
        /// </summary>
        private void HandleCopyFile(JsonElement call, Env env, ExecContext ctx)
        {
            List<JsonElement> args = GetArray(call, "arguments");
            string id = CallId(call, "copyFile");
            if (ctx.StaticAudit && _staticAuditTargetCallId != null && !string.Equals(id, _staticAuditTargetCallId, StringComparison.Ordinal))
                return;
            if (args.Count < 2)
            {
                // A call with too few arguments is registered as optional unresolved, unless this
                // is standalone inspection.
                if (!ctx.StandaloneInspection) RegisterUnresolved(id, "copyFile", ctx with { OptionalDepth = Math.Max(1, ctx.OptionalDepth) }, "source/destination 인수가 부족합니다.");
                return;
            }
            AValue sourceValue = Evaluate(args[0], env, ctx);
            AValue destValue = Evaluate(args[1], env, ctx);
            List<string> sources = sourceValue.Strings.Select(PathResolver.NormalizeGamePath).Where(PathResolver.IsSafeRelativeGamePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> destinations = destValue.Strings.Select(PathResolver.NormalizeGamePath).Where(PathResolver.IsSafeRelativeGamePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            bool emittedDirectory = false;
            bool emittedVanilla = false;
            bool sawNonJsonFile = false;
            foreach (string dest in destinations)
            {
                // A destination without an extension is treated as a folder whose final contents
                // cannot be listed here.
                if (string.IsNullOrEmpty(Path.GetExtension(dest)))
                {
                    // A source directory or file can populate this folder at
                    // runtime; without a runtime workspace we cannot list its
                    // final filenames statically.
                    sawNonJsonFile = true;
                    continue;
                }
                // A destination that is itself a vanilla data file is recorded whatever the source
                // is.
                if (PathResolver.IsJsonOrTxt(dest) && PathResolver.IsVanillaGameDataPath(dest))
                {
                    AddReference(dest, ReferenceStrength.Optional, "copyFile", "mod.js / " + ctx.ScopeName);
                    emittedVanilla = true;
                }
            }
            foreach (string source in sources)
            {
                foreach (string destination in destinations)
                {
                    // Every source and destination pair sets this flag, even when the pair is
                    // skipped below. Setting it is enough to resolve the call at the end.
                    emittedDirectory = true;
                    // Sources inside ignored work directories contribute nothing.
                    if (PathResolver.ContainsIgnoredWorkDirectory(source, false)) continue;
                    // File destinations were already recorded in the first loop. Adding them again
                    // is harmless, because AddReference only replaces an entry with a stronger
                    // one.
                    if (PathResolver.IsJsonOrTxt(destination))
                    {
                        if (PathResolver.IsVanillaGameDataPath(destination))
                        {
                            AddReference(destination, ReferenceStrength.Optional, "copyFile", "mod.js / " + ctx.ScopeName);
                            emittedVanilla = true;
                        }
                        continue;
                    }
                    // Sources with a non-data extension, such as images, are skipped.
                    if (!string.IsNullOrEmpty(Path.GetExtension(source)) && !PathResolver.IsJsonOrTxt(source))
                    {
                        continue;
                    }
                    // Sources are looked up on disk relative to the mod root.
                    string absoluteSource = Path.Combine(_modRoot, source.Replace('\\', Path.DirectorySeparatorChar));
                    if (Directory.Exists(absoluteSource))
                    {
                        // The second check uses true as its flag, unlike the earlier check with
                        // false, and it applies only once the source is a directory.
                        if (PathResolver.ContainsIgnoredWorkDirectory(source, true)) continue;
                        foreach (string file in EnumerateRelevantFiles(absoluteSource))
                        {
                            // Each enumerated file costs one budget unit. A refused unit ends the
                            // listing for this pair.
                            if (!TakeBudget(ctx.ScopeName)) break;
                            string relativeFile = FrameworkCompat.GetRelativePath(absoluteSource, file);
                            // The file's path relative to the source folder is appended under the
                            // destination. A file at global/excel/x.txt inside the source
                            // therefore lands at destination/global/excel/x.txt, normalized.
                            string final = PathResolver.NormalizeGamePath(Path.Combine(destination, relativeFile));
                            if (PathResolver.IsSafeRelativeGamePath(final) && PathResolver.IsVanillaGameDataPath(final) && PathResolver.IsJsonOrTxt(final))
                            {
                                AddReference(final, ReferenceStrength.Optional, "copyFile", "mod.js / " + ctx.ScopeName);
                                emittedVanilla = true;
                            }
                        }
                    }
                    else if (File.Exists(absoluteSource) && PathResolver.IsJsonOrTxt(absoluteSource))
                    {
                        // A single source file copied into a folder keeps its own file name.
                        string final = PathResolver.NormalizeGamePath(Path.Combine(destination, Path.GetFileName(absoluteSource)));
                        if (PathResolver.IsSafeRelativeGamePath(final) && PathResolver.IsVanillaGameDataPath(final) && PathResolver.IsJsonOrTxt(final))
                        {
                            AddReference(final, ReferenceStrength.Optional, "copyFile", "mod.js / " + ctx.ScopeName);
                            emittedVanilla = true;
                        }
                    }
                }
            }
            // The call is resolved when any pair existed, or when the destinations are known and
            // non-empty with none of them extension-less.
            if (emittedDirectory || (destinations.Count > 0 && !destValue.Unknown && !sawNonJsonFile))
            {
                _resolvedCallIds.Add(id);
                return;
            }
            if (ctx.StandaloneInspection && !ctx.StaticAudit)
            {
                return;
            }
            // When nothing vanilla was found, the call is registered as unresolved. Such a call is
            // always optional.
            if (!emittedVanilla)
                RegisterUnresolved(id, "copyFile", ctx with { OptionalDepth = Math.Max(1, ctx.OptionalDepth) }, "복사 경로를 정적으로 확정하지 못했습니다. JSON/TXT 대상 여부를 확인할 수 없습니다.");
        }

        /// <summary>
        /// Lazily yields JSON and TXT files under root, depth first using an explicit stack. Each
        /// folder's files are yielded before its subfolders are queued. Subfolders with ignored
        /// names are pruned.
        /// </summary>
        private IEnumerable<string> EnumerateRelevantFiles(string root)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                IEnumerable<string> dataFiles;
                // Listing inside try and materializing with ToList keeps errors here, because C#
                // does not allow yield return inside a try that has a catch. If the listing fails,
                // that folder's subfolders are skipped too.
                try { dataFiles = Directory.EnumerateFiles(current, "*", SearchOption.TopDirectoryOnly).Where(PathResolver.IsJsonOrTxt).ToList(); }
                catch { continue; }
                foreach (string file in dataFiles) yield return file;
                IEnumerable<string> directories;
                try { directories = Directory.EnumerateDirectories(current).ToList(); }
                catch { continue; }
                foreach (string dir in directories)
                    if (!PathResolver.IsIgnoredWorkDirectoryName(Path.GetFileName(dir)))
                        pending.Push(dir);
            }
        }

        /// <summary>
        /// Keeps one entry per normalized path and re-checks the path before storing it. An
        /// existing entry is replaced only by a strictly greater ReferenceStrength. At equal
        /// strength, the first api and origin stay.
        /// </summary>
        private void AddReference(string path, ReferenceStrength strength, string api, string origin)
        {
            path = PathResolver.NormalizeGamePath(path);
            if (!PathResolver.IsSafeRelativeGamePath(path) || !PathResolver.IsVanillaGameDataPath(path) || !PathResolver.IsJsonOrTxt(path))
                return;
            VanillaReference previous;
            if (_references.TryGetValue(path, out previous))
            {
                if (strength > previous.Strength)
                    _references[path] = new VanillaReference(path, strength, api, origin);
            }
            else
            {
                _references[path] = new VanillaReference(path, strength, api, origin);
            }
        }

        /// <summary>
        /// Skips ids that are already resolved. A later registration for the same id overwrites the
        /// earlier one, and the optional flag follows OptionalDepth.
        /// </summary>
        private void RegisterUnresolved(string id, string api, ExecContext ctx, string detail)
        {
            if (_resolvedCallIds.Contains(id)) return;
            _unresolvedCalls[id] = new UnresolvedReference(api, "mod.js / " + ctx.ScopeName, ctx.OptionalDepth > 0, detail);
        }

        /// <summary>
        /// Evaluates a JSON read to an abstract value. It keeps at most 32 safe vanilla .json
        /// candidates and unions one value for each.
        /// </summary>
        private AValue EvaluateExternalReadJson(JsonElement call, Env env, ExecContext ctx)
        {
            List<JsonElement> args = GetArray(call, "arguments");
            if (args.Count == 0) return AValue.UnknownValue(false);
            AValue path = Evaluate(args[0], env, ctx);
            List<string> normalized = path.Strings
                .Select(PathResolver.NormalizeGamePath)
                .Where(PathResolver.IsSafeRelativeGamePath)
                .Where(PathResolver.IsVanillaGameDataPath)
                .Where(x => Path.GetExtension(x).Equals(".json", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(32)
                .ToList();
            // With no usable candidate, the result is unknown. It carries the path's own
            // external-data flag.
            if (normalized.Count == 0) return AValue.UnknownValue(path.ExternalDataDependent);
            AValue result = AValue.Empty();
            foreach (string relative in normalized)
            {
                if (ShouldMaterializeExternalJson(relative)) result.UnionWith(LoadExternalJsonValue(relative));
                else result.UnionWith(AValue.UnknownValue(true));
            }
            return result.IsEmpty ? AValue.UnknownValue(true) : result;
        }

        /// <summary>
        /// Only this one exact normalized path is ever loaded from disk. Every other vanilla JSON
        /// read stays unknown.
        /// </summary>
        private static bool ShouldMaterializeExternalJson(string relativePath)
        {
            return PathResolver.NormalizeGamePath(relativePath)
                .Equals("hd\\items\\items.json", StringComparison.OrdinalIgnoreCase);
        }

        private AValue LoadExternalJsonValue(string relativePath)
        {
            relativePath = PathResolver.NormalizeGamePath(relativePath);
            AValue cached;
            // The cache holds the result of Clone(), and every hit returns another Clone() of that
            // entry.
            if (_externalJsonCache.TryGetValue(relativePath, out cached)) return cached.Clone();
            // Without a data root, the result is unknown, and nothing is cached.
            if (string.IsNullOrEmpty(_dataRoot)) return AValue.UnknownValue(true);
            string full;
            try
            {
                full = Path.GetFullPath(Path.Combine(_dataRoot, relativePath.Replace('\\', Path.DirectorySeparatorChar)));
                // The resolved path must start with the data root plus a separator. A path
                // escaping through "..", or a missing file, yields unknown.
                string root = Path.GetFullPath(_dataRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return AValue.UnknownValue(true);
            }
            catch { return AValue.UnknownValue(true); }
            try
            {
                // Parsing tolerates trailing commas and comments. A failed read or parse returns
                // unknown without caching, so the next call tries again.
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(full), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                {
                    // The converted tree is marked as external data, so paths built from it are
                    // handled as external-data-dependent.
                    AValue value = ConvertExternalJsonValue(document.RootElement, 0).MarkExternalDataDependent();
                    _externalJsonCache[relativePath] = value.Clone();
                    return value;
                }
            }
            catch { return AValue.UnknownValue(true); }
        }

        /// <summary>
        /// Converts parsed JSON into an abstract value. Nesting deeper than 10 levels becomes
        /// unknown. Objects are cut at MaxKnownObjectKeys keys and arrays at `_maxLoopItems` items.
        /// </summary>
        private AValue ConvertExternalJsonValue(JsonElement element, int depth)
        {
            if (depth > 10)
                return AValue.UnknownValue(true);
            switch (element.ValueKind)
            {
                // A null string becomes an empty string.
                case JsonValueKind.String: return AValue.FromString(element.GetString() ?? string.Empty).MarkExternalDataDependent();
                // Keep the exact lexical form; converting to double would
                // lose precision on long numeric identifiers.
                case JsonValueKind.Number: return AValue.FromNumber(element.GetRawText()).MarkExternalDataDependent();
                case JsonValueKind.True: return AValue.FromBoolean(true).MarkExternalDataDependent();
                case JsonValueKind.False: return AValue.FromBoolean(false).MarkExternalDataDependent();
                case JsonValueKind.Object:
                    // Keys compare ordinally. A repeated key keeps its last value.
                    Dictionary<string, AValue> obj = new Dictionary<string, AValue>(StringComparer.Ordinal);
                    foreach (JsonProperty property in element.EnumerateObject().Take(MaxKnownObjectKeys))
                        obj[property.Name] = ConvertExternalJsonValue(property.Value, depth + 1);
                    return AValue.FromObject(obj).MarkExternalDataDependent();
                case JsonValueKind.Array:
                    AValue flattened;
                    // Arrays shaped like dictionaries are flattened before the ordinary array
                    // conversion is tried.
                    if (TryFlattenExternalDictionaryArray(element, depth, out flattened))
                        return flattened.MarkExternalDataDependent();
                    List<AValue> arr = new List<AValue>();
                    foreach (JsonElement child in element.EnumerateArray().Take(_maxLoopItems))
                        arr.Add(ConvertExternalJsonValue(child, depth + 1));
                    return AValue.FromArray(arr).MarkExternalDataDependent();
                case JsonValueKind.Null: return AValue.FromNull().MarkExternalDataDependent();
                default: return AValue.UnknownValue(true);
            }
        }

        // Flattens arrays of single-key objects into one object so that a
        // static audit can check key membership.
        private bool TryFlattenExternalDictionaryArray(JsonElement array, int depth, out AValue value)
        {
            // Succeeds only for arrays of 16 to MaxKnownObjectKeys elements where each element is
            // an object with exactly one key.
            value = AValue.Empty();
            int length = array.GetArrayLength();
            // Require substantial dictionaries; tiny arrays can plausibly be
            // multiple lookup pairs and should preserve their ordered shape.
            if (length < 16 || length > MaxKnownObjectKeys)
            {
                return false;
            }

            Dictionary<string, AValue> obj = new Dictionary<string, AValue>(StringComparer.Ordinal);
            foreach (JsonElement item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                JsonElement.ObjectEnumerator properties = item.EnumerateObject();
                JsonProperty property;
                // An empty object rejects the flattening.
                if (!properties.MoveNext())
                {
                    return false;
                }

                property = properties.Current;
                // A second key in one element rejects the flattening.
                if (properties.MoveNext())
                {
                    return false;
                }

                obj[property.Name] = ConvertExternalJsonValue(property.Value, depth + 1);
            }
            // Duplicate keys collapse in the dictionary, so 20 elements with 19 distinct keys fail
            // here, and the array keeps its shape.
            if (obj.Count != length)
            {
                return false;
            }
            // The flattened object is not marked here; the caller marks it as external data.
            value = AValue.FromObject(obj);
            return true;
        }
    }
}
