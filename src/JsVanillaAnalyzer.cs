/*
 * Finds the game data files a mod script reads from the unmodified data, and the calls it could
 * not resolve, by evaluating the script's syntax tree rather than running it. The script is parsed
 * with Esprima, serialized to JSON, stamped with node ids and reloaded as a read-only
 * JsonDocument. Function tables, file relevance and static reachability are built first, because
 * standalone inspection only runs functions that are both relevant and reachable. The global
 * program then runs against a shared environment, followed by standalone and audit passes. Every
 * phase adds to one operation counter, one budget flag, one set of timing tables and one progress
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Esprima;
using Esprima.Ast;
using Esprima.Utils;

namespace D2RMMVanillaRefManager
{
    /// <summary>
    /// Esprima JavaScript AST를 평가하여 mod.js가 원본에서 읽는 데이터 참조를 찾는다.
    /// 각 분석에는 운영 예산을 두어 무한 재귀나 악성 입력이 GUI 전체를 붙잡지 않도록 한다.
    /// </summary>
    internal sealed partial class JsVanillaAnalyzer
    {
        private readonly string _modRoot;
        private readonly string _dataRoot;
        /// <summary>
        /// Operation budget: 250,000 in quick mode and 2,000,000 in deep mode, set by the
        /// constructor; the limit is printed in the analyzer entry added when it is exceeded.
        /// </summary>
        private readonly long _maxOperations;
        private readonly int _maxLoopItems;
        private const int LargePatchMapThreshold = 64;
        private const int CompactFilePatchMapThreshold = 4;
        private const int LargePatchPayloadItemThreshold = 128;
        private const int MaxKnownObjectKeys = 8192;
        private int _callDepth;
        private long _operations;
        /// <summary>
        /// Copied into the result; when true, Analyze appends one extra unresolved entry that names
        /// _budgetScope.
        /// </summary>
        private bool _budgetExceeded;
        private readonly bool _deepMode;
        private readonly Action<AnalyzerProgressSnapshot> _progress;
        /// <summary>
        /// Keys ignore case, so paths that differ only in letter case share one cached value.
        /// </summary>
        private readonly Dictionary<string, AValue> _externalJsonCache = new Dictionary<string, AValue>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every named function anywhere in the tree, at any nesting depth. A name maps to a list
        /// because the same name may be declared more than once.
        /// </summary>
        private readonly Dictionary<string, List<FunctionInfo>> _functions = new Dictionary<string, List<FunctionInfo>>(StringComparer.Ordinal);
        /// <summary>
        /// Only functions declared directly in the Program body; the runtime resolver falls back to
        /// this table after all pushed scopes.
        /// </summary>
        private readonly Dictionary<string, List<FunctionInfo>> _globalFunctions = new Dictionary<string, List<FunctionInfo>>(StringComparer.Ordinal);
        /// <summary>
        /// Enumerated top-first, so the most recently pushed function scope shadows outer ones.
        /// </summary>
        private readonly Stack<Dictionary<string, List<FunctionInfo>>> _runtimeFunctionScopes = new Stack<Dictionary<string, List<FunctionInfo>>>();
        /// <summary>
        /// Keys ignore case; the values are sorted by RelativePath when the result is built.
        /// </summary>
        private readonly Dictionary<string, VanillaReference> _references = new Dictionary<string, VanillaReference>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by call id. Entries whose id later appears in _resolvedCallIds are left out of the
        /// result, so a call unresolved on one path but resolved on another is not reported.
        /// </summary>
        private readonly Dictionary<string, UnresolvedReference> _unresolvedCalls = new Dictionary<string, UnresolvedReference>(StringComparer.Ordinal);
        private readonly HashSet<string> _resolvedCallIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _activeFunctionInvocations = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, AValue> _pureScalarMemo = new Dictionary<string, AValue>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by object identity, so two FunctionInfo objects for different nodes never merge
        /// even if they compare equal.
        /// </summary>
        private readonly Dictionary<FunctionInfo, List<ObservedFunctionInvocation>> _observedFunctionArguments = new Dictionary<FunctionInfo, List<ObservedFunctionInvocation>>(ReferenceEqualityComparer<FunctionInfo>.Instance);
        /// <summary>
        /// Lets CreateFunctionInfo return the same FunctionInfo when one node is registered under
        /// several names or tables.
        /// </summary>
        private readonly Dictionary<int, FunctionInfo> _functionInfosByNodeId = new Dictionary<int, FunctionInfo>();
        /// <summary>
        /// Filled by BuildStaticReachability; the function set filters standalone inspection and
        /// the node-id set also covers anonymous inline functions.
        /// </summary>
        private readonly HashSet<FunctionInfo> _staticallyReachableFunctions = new HashSet<FunctionInfo>(ReferenceEqualityComparer<FunctionInfo>.Instance);
        private readonly HashSet<int> _staticallyReachableFunctionNodeIds = new HashSet<int>();
        private readonly HashSet<string> _fileRelevantFunctions = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _stateRelevantFunctions = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _globalBindings = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Appended to the budget-exceeded message so the user sees where the limit was hit.
        /// </summary>
        private string _budgetScope = "<global>";
        private readonly Stopwatch _analysisStopwatch = new Stopwatch();
        private readonly List<AnalyzerPhaseTiming> _phaseTimings = new List<AnalyzerPhaseTiming>();
        private readonly Dictionary<string, MutableScopeTiming> _scopeTimings = new Dictionary<string, MutableScopeTiming>(StringComparer.Ordinal);
        private string _currentPhase = "init";
        private string _currentScope = "<global>";
        /// <summary>
        /// Starting 1000 ms in the past makes even a non-forced first report pass the 500 ms check.
        /// </summary>
        private long _lastProgressElapsedMs = -1000;
        private long _nextProgressOperation = 2048;

        /// <summary>
        /// A blank dataRoot stays empty; any other value is made absolute. deepMode selects both
        /// the operation budget and the loop item limit.
        /// </summary>
        public JsVanillaAnalyzer(string modRoot, string dataRoot = "", bool deepMode = false, Action<AnalyzerProgressSnapshot> progress = null)
        {
            _modRoot = modRoot;
            _dataRoot = string.IsNullOrWhiteSpace(dataRoot) ? string.Empty : Path.GetFullPath(dataRoot);
            _deepMode = deepMode;
            _progress = progress;
            _maxOperations = deepMode ? 2000000L : 250000L;
            _maxLoopItems = deepMode ? 4096 : 1024;
        }

        /// <summary>
        /// Returns everything collected before the budget ran out, and adds an analyzer entry if it
        /// did run out. Each phase records its own elapsed time and operation delta.
        /// </summary>
        public ModAnalysisResult Analyze(string source)
        {
            _analysisStopwatch.Restart();
            ReportProgress(force: true);
            long stageStart = _operations;
            Stopwatch stageWatch = Stopwatch.StartNew();
            SetPhase("parse");
            // Top-level return statements are allowed so scripts that return early outside a
            // function still parse.
            var parser = new JavaScriptParser(new ParserOptions { AllowReturnOutsideFunction = true });
            // The tree goes through a mutable JsonNode because node ids must be written into it
            // before it is reloaded read-only.
            string ast = AstToJson.ToJsonString(parser.ParseScript(source));
            var astNode = JsonNode.Parse(ast);
            if (astNode == null)
                throw new InvalidOperationException("Esprima returned an empty AST.");
            // Both counters start at 1, so an id of 0 means no id was assigned; CreateFunctionInfo
            // relies on this when it checks nodeId > 0.
            int nextCallId = 1;
            int nextFunctionId = 1;
            AnnotateAstNodeIds(astNode, ref nextCallId, ref nextFunctionId);
            // Every JsonElement used by later phases belongs to this document, so all analysis
            // must finish inside this using block.
            using (JsonDocument doc = JsonDocument.Parse(astNode.ToJsonString()))
            {
                JsonElement root = doc.RootElement;
                FinishPhase("parse", stageWatch, stageStart);
                stageStart = _operations;
                stageWatch.Restart();
                SetPhase("collect-functions");
                CollectFunctions(root);
                CollectGlobalFunctions(root);
                FinishPhase("collect-functions", stageWatch, stageStart);
                stageStart = _operations;
                stageWatch.Restart();
                SetPhase("build-relevance");
                // Runs after both collection passes because reachability starts from
                // _globalFunctions and resolves names through the collected bindings.
                BuildFileRelevantFunctionSet();
                BuildStaticReachability(root);
                FinishPhase("build-relevance", stageWatch, stageStart);
                Env global = new Env();
                stageStart = _operations;
                stageWatch.Restart();
                SetPhase("global-execution");
                // The global program runs once against one shared Env, which standalone inspection
                // and the audit reuse afterwards.
                ExecuteNode(root, global,
                    new ExecContext("<global>", 0, null, false, false, new FlowState(), false));
                FinishPhase("global-execution", stageWatch, stageStart);
                stageStart = _operations;
                stageWatch.Restart();
                SetPhase("standalone-inspection");
                // Runs each function that is file-relevant, statically reachable and able to reach
                // a file call not yet resolved, with one unknown value per declared parameter. For
                // example, function f(a, b) runs with two UnknownValue arguments.
                foreach (KeyValuePair<string, List<FunctionInfo>> pair in _functions)
                {
                    if (!_fileRelevantFunctions.Contains(pair.Key))
                        continue;
                    foreach (FunctionInfo f in pair.Value)
                    {
                        if (!_staticallyReachableFunctions.Contains(f))
                            continue;
                        // A fresh visited set per function keeps one function's traversal from
                        // hiding nodes from the next.
                        if (!MayReachNotResolvedFileCall(f.Node, new HashSet<string>(StringComparer.Ordinal)))
                            continue;
                        var args = new List<AValue>(GetArray(f.Node, "params")
                            .Select(_ => AValue.UnknownValue()));
                        // Runs against the global environment so values bound by the global
                        // execution remain visible.
                        ExecuteFunction(pair.Key, f, args, global, true, false);
                    }
                }
                FinishPhase("standalone-inspection", stageWatch, stageStart);
                stageStart = _operations;
                stageWatch.Restart();
                SetPhase("static-audit");
                ReplayObservedFunctionArgumentsForStaticAudit(root, global);
                AuditUnseenFileCalls(root, global);
                FinishPhase("static-audit", stageWatch, stageStart);
                _analysisStopwatch.Stop();
                SetPhase("finalize");
                ReportProgress(force: true);
                var result = new ModAnalysisResult
                {
                    BudgetExceeded = _budgetExceeded,
                    Operations = _operations,
                    Performance = BuildPerformanceDiagnostics()
                };
                // Sorted by path, ignoring case, so output order does not depend on discovery
                // order.
                result.References.AddRange(_references.Values.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase));
                foreach (var call in _unresolvedCalls)
                    if (!_resolvedCallIds.Contains(call.Key))
                        result.Unresolved.Add(call.Value);
                // Added last, after the real unresolved calls.
                if (_budgetExceeded)
                    result.Unresolved.Add(new UnresolvedReference("analyzer", "mod.js / " + _budgetScope, false, $"정적 분석 복잡도 한도({_maxOperations:N0} operations)에 도달했습니다. 이미 확인된 참조는 보존했으며 나머지는 안전하게 미해석으로 판정했습니다."));
                return result;
            }
        }
        /// <summary>
        /// Every phase change is reported immediately. Entering global execution resets the scope
        /// label, while other phases keep the last scope label.
        /// </summary>
        private void SetPhase(string phase)
        {
            _currentPhase = phase;
            _currentScope = phase == "global-execution" ? "<global>" : _currentScope;
            ReportProgress(force: true);
        }
        /// <summary>
        /// The operation delta is clamped at zero so a phase can never show a negative count.
        /// </summary>
        private void FinishPhase(string phase, Stopwatch stopwatch, long startOperations)
        {
            stopwatch.Stop();
            _phaseTimings.Add(new AnalyzerPhaseTiming
            {
                Phase = phase,
                DurationMs = stopwatch.ElapsedMilliseconds,
                Operations = Math.Max(0, _operations - startOperations)
            });
            ReportProgress(force: true);
        }
        /// <summary>
        /// Keeps only the 12 scopes with the longest total duration, using operation count as a
        /// tie-breaker. GuardedScopes is always empty here.
        /// </summary>
        private AnalyzerPerformanceDiagnostics BuildPerformanceDiagnostics()
        {
            return new AnalyzerPerformanceDiagnostics
            {
                Mode = _deepMode ? "deep" : "quick",
                Operations = _operations,
                Phases = _phaseTimings.ToList(),
                HotScopes = _scopeTimings.Select(pair => new AnalyzerScopeTiming
                {
                    Scope = pair.Key,
                    DurationMs = pair.Value.DurationMs,
                    Operations = pair.Value.Operations,
                    Calls = pair.Value.Calls
                })
                .OrderByDescending(x => x.DurationMs)
                .ThenByDescending(x => x.Operations)
                .Take(12)
                .ToList(),
                GuardedScopes = new List<AnalyzerGuardedScope>(),
                LastPhase = _currentPhase,
                LastScope = _currentScope,
                LastElapsedMs = _analysisStopwatch.ElapsedMilliseconds,
                LastOperations = _operations
            };
        }
        /// <summary>
        /// A non-forced call reports only after 500 ms since the last report or once operations
        /// reach the next 2048 mark. Example: last report at 1000 ms with 5000 ops sets the mark to
        /// 7048; a call at 1300 ms with 6000 ops is skipped, and one with 7100 ops reports.
        /// </summary>
        private void ReportProgress(bool force = false)
        {
            if (_progress == null)
                return;
            long elapsedMs = _analysisStopwatch.ElapsedMilliseconds;
            if (!force && elapsedMs - _lastProgressElapsedMs < 500 && _operations < _nextProgressOperation)
                return;
            _lastProgressElapsedMs = elapsedMs;
            _nextProgressOperation = _operations + 2048;
            try
            {
                _progress(new AnalyzerProgressSnapshot(elapsedMs, _operations, _currentPhase, _currentScope));
            }
            catch
            {
                // Progress UI failure must not affect static analysis.
            }
        }
        /// <summary>
        /// Totals accumulate across repeated visits to the same scope, and negative inputs are
        /// clamped to zero.
        /// </summary>
        private void AddScopeTiming(string scope, long elapsedMs, long operations)
        {
            MutableScopeTiming timing;
            if (!_scopeTimings.TryGetValue(scope, out timing))
                _scopeTimings[scope] = timing = new MutableScopeTiming();
            timing.DurationMs += Math.Max(0, elapsedMs);
            timing.Operations += Math.Max(0, operations);
            timing.Calls++;
        }

        /// <summary>
        /// Walks the whole tree and registers two forms only: function declarations with an
        /// identifier name, and variable declarators whose initializer is a function or arrow
        /// expression. Assigned functions and object methods are not registered. It keeps
        /// descending after a match, so nested functions are found too.
        /// </summary>
        private void CollectFunctions(JsonElement node)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                string type = TypeOf(node);
                if (type == "FunctionDeclaration" && TryGet(node, "id", out JsonElement id) && TypeOf(id) == "Identifier" && TryString(id, "name", out string fnName))
                    AddFunction(fnName, node);
                else if (type == "VariableDeclarator" && TryGet(node, "id", out JsonElement did) && TypeOf(did) == "Identifier" && TryString(did, "name", out string vName) && TryGet(node, "init", out JsonElement init) && (TypeOf(init) == "FunctionExpression" || TypeOf(init) == "ArrowFunctionExpression"))
                    AddFunction(vName, init);

                foreach (JsonProperty p in node.EnumerateObject())
                    CollectFunctions(p.Value);
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                    CollectFunctions(item);
            }
        }

        private void AddFunction(string name, JsonElement node)
        {
            AddFunctionTo(_functions, name, CreateFunctionInfo(node, name));
        }

        /// <summary>
        /// Precomputes per-function facts once: local names, costly control flow, parameter
        /// mutation, and outer names written or read.
        /// </summary>
        private FunctionInfo CreateFunctionInfo(JsonElement node, string name)
        {
            // The same function node may be registered under several names; reuse one
            // metadata object per node so its traversal is done only once.
            if (TryGetFunctionNodeId(node, out int nodeId) && _functionInfosByNodeId.TryGetValue(nodeId, out FunctionInfo existingInfo))
                return existingInfo;

            HashSet<string> locals = CollectFunctionLocalNames(node);
            bool hasCostlyControlFlow = ContainsCostlyControlFlow(node, name);
            bool mutatesParameterValue = MutatesParameterValue(node);
            HashSet<string> outerMutationNames = CollectOuterMutationNames(node, locals);
            HashSet<string> outerReadNames = CollectOuterReadNames(node, locals, name);
            var info = new FunctionInfo(node, locals, hasCostlyControlFlow, mutatesParameterValue,
                outerMutationNames, outerReadNames);
            // Nodes without an assigned id are not cached, so each call for such a node builds a
            // new FunctionInfo.
            if (nodeId > 0)
                _functionInfosByNodeId[nodeId] = info;
            return info;
        }

        /// <summary>
        /// Appends rather than replaces, so duplicate names keep every declaration in source order.
        /// </summary>
        private static void AddFunctionTo(Dictionary<string, List<FunctionInfo>> table, string name, FunctionInfo info)
        {
            if (!table.TryGetValue(name, out List<FunctionInfo> list))
                table[name] = list = new List<FunctionInfo>();
            list.Add(info);
        }

        /// <summary>
        /// Scans only the direct statements of the Program body, so functions nested in blocks or
        /// other functions never enter the global table.
        /// </summary>
        private void CollectGlobalFunctions(JsonElement root)
        {
            if (TypeOf(root) != "Program")
                return;
            foreach (JsonElement statement in GetArray(root, "body"))
            {
                if (TypeOf(statement) == "FunctionDeclaration" &&
                    TryGet(statement, "id", out JsonElement id) &&
                    TypeOf(id) == "Identifier" &&
                    TryString(id, "name", out string name))
                {
                    AddFunctionTo(_globalFunctions, name, CreateFunctionInfo(statement, name));
                    continue;
                }
                if (TypeOf(statement) != "VariableDeclaration")
                    continue;
                foreach (JsonElement declarator in GetArray(statement, "declarations"))
                {
                    if (!TryGet(declarator, "id", out JsonElement did) ||
                        TypeOf(did) != "Identifier" ||
                        !TryString(did, "name", out string declName) ||
                        !TryGet(declarator, "init", out JsonElement init) ||
                        (TypeOf(init) != "FunctionExpression" && TypeOf(init) != "ArrowFunctionExpression"))
                        continue;
                    AddFunctionTo(_globalFunctions, declName, CreateFunctionInfo(init, declName));
                }
            }
        }

        /// <summary>
        /// Returns the functions bound inside one function's own body, not those of functions
        /// nested deeper; a function without a body gives an empty table.
        /// </summary>
        private Dictionary<string, List<FunctionInfo>> CollectImmediateFunctionBindings(JsonElement functionNode)
        {
            var result = new Dictionary<string, List<FunctionInfo>>(StringComparer.Ordinal);
            if (!TryGet(functionNode, "body", out JsonElement body))
                return result;
            CollectImmediateFunctionBindingsCore(body, result, isRootBody: true);
            return result;
        }

        /// <summary>
        /// isRootBody is true only for the body node itself. A nested function declaration is
        /// registered and not entered, a declarator with a function initializer is registered and
        /// not entered, and any other function expression is skipped, so inner bindings never leak
        /// into this scope.
        /// </summary>
        private void CollectImmediateFunctionBindingsCore(JsonElement node, Dictionary<string, List<FunctionInfo>> result, bool isRootBody)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                string type = TypeOf(node);
                if (!isRootBody && type == "FunctionDeclaration")
                {
                    if (TryGet(node, "id", out JsonElement declId) &&
                        TypeOf(declId) == "Identifier" &&
                        TryString(declId, "name", out string declName))
                        AddFunctionTo(result, declName, CreateFunctionInfo(node, declName));
                    return;
                }
                if (type == "VariableDeclarator" &&
                    TryGet(node, "id", out JsonElement did) &&
                    TypeOf(did) == "Identifier" &&
                    TryString(did, "name", out string vName) &&
                    TryGet(node, "init", out JsonElement init) &&
                    (TypeOf(init) == "FunctionExpression" || TypeOf(init) == "ArrowFunctionExpression"))
                {
                    AddFunctionTo(result, vName, CreateFunctionInfo(init, vName));
                    return;
                }
                if (!isRootBody && (type == "FunctionExpression" || type == "ArrowFunctionExpression"))
                    return;
                foreach (JsonProperty property in node.EnumerateObject())
                    CollectImmediateFunctionBindingsCore(property.Value, result, isRootBody: false);
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                    CollectImmediateFunctionBindingsCore(item, result, isRootBody: false);
            }
        }

        /// <summary>
        /// On failure, functions is null because TryGetValue sets its out value to default.
        /// </summary>
        private bool TryResolveRuntimeFunctions(string name, out List<FunctionInfo> functions)
        {
            foreach (Dictionary<string, List<FunctionInfo>> scope in _runtimeFunctionScopes)
                if (scope.TryGetValue(name, out functions))
                    return true;
            return _globalFunctions.TryGetValue(name, out functions);
        }

        /// <summary>
        /// The binding table is computed once and cached on the FunctionInfo. It is then copied, so
        /// adding the function's own name for recursive calls does not change the cached table.
        /// </summary>
        private Dictionary<string, List<FunctionInfo>> GetRuntimeFunctionScope(string name, FunctionInfo function)
        {
            function.RuntimeBindings = function.RuntimeBindings ?? CollectImmediateFunctionBindings(function.Node);
            var scope = new Dictionary<string, List<FunctionInfo>>(function.RuntimeBindings, StringComparer.Ordinal);
            if (!scope.ContainsKey(name))
                AddFunctionTo(scope, name, function);
            return scope;
        }

        /// <summary>
        /// Starts from the top-level program with only global functions in scope; functions count
        /// as reachable only when scanned code leads to them.
        /// </summary>
        private void BuildStaticReachability(JsonElement root)
        {
            _staticallyReachableFunctions.Clear();
            _staticallyReachableFunctionNodeIds.Clear();
            var scopes = new Stack<Dictionary<string, List<FunctionInfo>>>();
            scopes.Push(_globalFunctions);
            var scanning = new HashSet<FunctionInfo>(ReferenceEqualityComparer<FunctionInfo>.Instance);
            ScanStaticallyReachableCode(root, scopes, scanning, allowFunctionBody: false);
        }

        private static bool TryResolveStaticFunctions(Stack<Dictionary<string, List<FunctionInfo>>> scopes, string name, out List<FunctionInfo> functions)
        {
            foreach (Dictionary<string, List<FunctionInfo>> scope in scopes)
                if (scope.TryGetValue(name, out functions))
                    return true;
            functions = null;
            return false;
        }

        /// <summary>
        /// A function is marked reachable on every visit. The scanning set holds only the current
        /// path and is emptied in finally, which stops recursive cycles but lets the same function
        /// be scanned again along another path.
        /// </summary>
        private void MarkAndScanStaticallyReachableFunction(string name, FunctionInfo function, Stack<Dictionary<string, List<FunctionInfo>>> scopes, HashSet<FunctionInfo> scanning)
        {
            _staticallyReachableFunctions.Add(function);
            if (TryGetFunctionNodeId(function.Node, out int id))
                _staticallyReachableFunctionNodeIds.Add(id);
            if (!scanning.Add(function))
                return;

            // The function's own bindings are pushed while its body is scanned, so calls inside it
            // resolve to local functions before outer ones.
            Dictionary<string, List<FunctionInfo>> scope = GetRuntimeFunctionScope(name, function);
            scopes.Push(scope);
            try
            {
                if (TryGet(function.Node, "body", out JsonElement body))
                    ScanStaticallyReachableCode(body, scopes, scanning, allowFunctionBody: false);
            }
            finally
            {
                scopes.Pop();
                scanning.Remove(function);
            }
        }

        /// <summary>
        /// Handles a function expression met inline. Only a named expression gets a FunctionInfo,
        /// and its name is bound only inside its own scope. An anonymous one is recorded by node id
        /// alone. The scanning set is not consulted here.
        /// </summary>
        private void ScanInlineReachableFunction(JsonElement functionNode, Stack<Dictionary<string, List<FunctionInfo>>> scopes, HashSet<FunctionInfo> scanning)
        {
            if (TryGetFunctionNodeId(functionNode, out int nodeId))
                _staticallyReachableFunctionNodeIds.Add(nodeId);
            Dictionary<string, List<FunctionInfo>> scope = CollectImmediateFunctionBindings(functionNode);
            if (TryGet(functionNode, "id", out JsonElement id) && TypeOf(id) == "Identifier" &&
                TryString(id, "name", out string name) && !string.IsNullOrEmpty(name))
            {
                FunctionInfo function = CreateFunctionInfo(functionNode, name);
                _staticallyReachableFunctions.Add(function);
                AddFunctionTo(scope, name, function);
            }
            scopes.Push(scope);
            try
            {
                if (TryGet(functionNode, "body", out JsonElement body))
                    ScanStaticallyReachableCode(body, scopes, scanning, allowFunctionBody: false);
            }
            finally
            {
                scopes.Pop();
            }
        }
    }
}
