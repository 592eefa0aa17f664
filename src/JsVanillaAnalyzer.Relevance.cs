/*
 * These methods walk JSON-encoded script syntax trees, where each object node carries a "type"
 * string. They decide which D2RMM file calls (the read and write APIs and copyFile) can still be
 * reached, and they run extra static passes for the ones not yet resolved.
 * BuildFileRelevantFunctionSet builds a call graph over _functions and fills
 * _fileRelevantFunctions and _stateRelevantFunctions. The forEach, replay and reachability checks
 * read those sets, so they find less if they run before the sets are built. _resolvedCallIds and
 * _unresolvedCalls record which call ids have already been handled. _runtimeFunctionScopes is
 * pushed before each descent into a function body and popped afterwards. The mutation-name helpers
 * find the outer variables a function writes, and CollectPotentialMemberMutationRoots supplies the
 * root names passed to CloneSelective when cloning for control flow.
 */
namespace D2RMMVanillaRefManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Numerics;
    using System.Text.Json;

    internal sealed partial class JsVanillaAnalyzer
    {
        /// <summary>
        /// Returns true when the subtree can reach the D2RMM file call whose CallId equals
        /// _staticAuditTargetCallId, either directly or through called functions. A callee can be a
        /// named function, an immediately invoked literal, or a function passed as an argument. A
        /// function literal met in plain traversal is not entered, because only code reached
        /// through a call counts. The allowFunctionBody flag lets the node it is passed with be
        /// entered anyway, but recursive calls drop the flag, so it never reaches children.
        /// </summary>
        private bool MayReachStaticAuditTarget(
            JsonElement node,
            HashSet<FunctionInfo> visitingFunctions,
            bool allowFunctionBody = false)
        {
            // With no target id set, nothing can match, so the walk is skipped entirely.
            if (_staticAuditTargetCallId == null)
            {
                return false;
            }

            if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in node.EnumerateArray())
                {
                    if (MayReachStaticAuditTarget(child, visitingFunctions))
                    {
                        return true;
                    }
                }
                return false;
            }

            if (node.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            string type = TypeOf(node);
            // For example, `const f = () => D2RMM.readJson(p)` on its own does not count, but
            // `f()` does, through the named-callee branch below.
            if (IsFunctionNodeType(type) && !allowFunctionBody)
            {
                return false;
            }
            // A direct hit needs all of the following: the callee is D2RMM.<api>, the api is a
            // read, write or copyFile API, and the call's CallId equals the target using ordinal
            // comparison.
            if (type == "CallExpression" && TryGet(node, "callee", out JsonElement callee))
            {
                if (TryGetMemberCall(callee, out string obj, out string api)
                    && obj == "D2RMM"
                    && (ReadApis.Contains(api) || WriteApis.Contains(api) || api == "copyFile")
                    && string.Equals(CallId(node, api), _staticAuditTargetCallId, StringComparison.Ordinal))
                {
                    return true;
                }

                // A name may resolve to several runtime candidates, and each one is explored. Add
                // returning false means the candidate is already on the current recursion path, so
                // skipping it stops cycles such as a() calling b() and b() calling a().
                if (TypeOf(callee) == "Identifier"
                    && TryString(callee, "name", out string functionName)
                    && TryResolveRuntimeFunctions(functionName, out List<FunctionInfo> callees))
                {
                    foreach (FunctionInfo function in callees)
                    {
                        if (!visitingFunctions.Add(function))
                        {
                            continue;
                        }

                        Dictionary<string, List<FunctionInfo>> closureAliases =
                            GetRuntimeFunctionScope(functionName, function);
                        // The candidate's closure bindings are pushed, so names inside its body
                        // resolve in its own scope. The finally block pops the scope and removes
                        // the candidate from the visiting set even when true is returned early.
                        // This keeps the scope stack balanced and lets the same function be
                        // explored again on a different path.
                        _runtimeFunctionScopes.Push(closureAliases);
                        try
                        {
                            if (TryGet(function.Node, "body", out JsonElement body)
                                && MayReachStaticAuditTarget(body, visitingFunctions, true))
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            _runtimeFunctionScopes.Pop();
                            visitingFunctions.Remove(function);
                        }
                    }
                }
                else if (IsFunctionNodeType(TypeOf(callee)))
                {
                    Dictionary<string, List<FunctionInfo>> closureAliases =
                        CollectImmediateFunctionBindings(callee);
                    _runtimeFunctionScopes.Push(closureAliases);
                    try
                    {
                        if (TryGet(callee, "body", out JsonElement calleeBody)
                            && MayReachStaticAuditTarget(calleeBody, visitingFunctions, true))
                        {
                            return true;
                        }
                    }
                    finally
                    {
                        _runtimeFunctionScopes.Pop();
                    }
                }

                // Arguments are treated as callbacks that may be invoked, as in `list.forEach(x =>
                // D2RMM.readJson(x))`. An inline function's body is walked with its own bindings
                // pushed. The continue prevents that argument from also reaching the plain
                // recursion used for other argument kinds.
                foreach (JsonElement argument in GetArray(node, "arguments"))
                {
                    string argumentType = TypeOf(argument);
                    if (IsFunctionNodeType(argumentType))
                    {
                        Dictionary<string, List<FunctionInfo>> closureAliases =
                            CollectImmediateFunctionBindings(argument);
                        _runtimeFunctionScopes.Push(closureAliases);
                        try
                        {
                            if (TryGet(argument, "body", out JsonElement argumentBody)
                                && MayReachStaticAuditTarget(argumentBody, visitingFunctions, true))
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            _runtimeFunctionScopes.Pop();
                        }
                        continue;
                    }

                    // A named argument is resolved the same way as a named callee, with the same
                    // recursion guard and the same push and pop of its scope.
                    if (argumentType == "Identifier"
                        && TryString(argument, "name", out string callbackName)
                        && TryResolveRuntimeFunctions(callbackName, out List<FunctionInfo> callbacks))
                    {
                        foreach (FunctionInfo callback in callbacks)
                        {
                            if (!visitingFunctions.Add(callback))
                            {
                                continue;
                            }

                            Dictionary<string, List<FunctionInfo>> closureAliases =
                                GetRuntimeFunctionScope(callbackName, callback);
                            _runtimeFunctionScopes.Push(closureAliases);
                            try
                            {
                                if (TryGet(callback.Node, "body", out JsonElement callbackBody)
                                    && MayReachStaticAuditTarget(callbackBody, visitingFunctions, true))
                                {
                                    return true;
                                }
                            }
                            finally
                            {
                                _runtimeFunctionScopes.Pop();
                                visitingFunctions.Remove(callback);
                            }
                        }
                        continue;
                    }

                    if (MayReachStaticAuditTarget(argument, visitingFunctions))
                    {
                        return true;
                    }
                }
            }

            // The generic walk covers every property, including children of call nodes. It skips
            // the binding positions id and params, as well as the two bookkeeping keys, so that
            // only those property values are left out of the search.
            foreach (JsonProperty property in node.EnumerateObject())
            {
                if (property.Name == "id"
                    || property.Name == "params"
                    || property.Name == "__vmgrCallNodeId"
                    || property.Name == "__vmgrFunctionNodeId")
                {
                    continue;
                }
                if (MayReachStaticAuditTarget(property.Value, visitingFunctions))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For each reachable call site of a named file-relevant function, this evaluates the
        /// call's arguments and runs ExecuteStaticAuditTarget once for every file call id in that
        /// function that is still pending. The replayed set holds functions whose pending ids were
        /// all resolved, so later call sites of those functions are skipped.
        /// </summary>
        private void ReplayStaticCallsiteArguments(JsonElement node, Env globalEnv, HashSet<FunctionInfo> replayed)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                string type = TypeOf(node);
                // An unreachable function literal is skipped together with every call site nested
                // inside it.
                if (IsFunctionNodeType(type) && !IsStaticallyReachableFunctionNode(node))
                {
                    return;
                }
                // Only a name with exactly one FunctionInfo is replayed. A name declared more than
                // once is skipped, because the call cannot be tied to a single body.
                if (type == "CallExpression"
                    && TryGet(node, "callee", out JsonElement callee)
                    && TypeOf(callee) == "Identifier"
                    && TryString(callee, "name", out string functionName)
                    && _fileRelevantFunctions.Contains(functionName)
                    && _functions.TryGetValue(functionName, out List<FunctionInfo> functions)
                    && functions.Count == 1)
                {
                    FunctionInfo function = functions[0];
                    if (!replayed.Contains(function))
                    {
                        List<string> pendingBefore = CollectPendingFileCallIds(function.Node);
                        if (pendingBefore.Count > 0)
                        {
                            // Arguments are evaluated against globalEnv.Clone() with a dedicated
                            // "<static-callsite>" context, not against globalEnv itself.
                            Env auditEnv = globalEnv.Clone();
                            ExecContext auditCtx = new ExecContext(
                                "<static-callsite>",
                                1,
                                null,
                                true,
                                true,
                                new FlowState());
                            List<AValue> arguments = GetArray(node, "arguments")
                                .Select(argument => Evaluate(argument, auditEnv, auditCtx))
                                .ToList();

                            // Replay runs when there are no arguments, or when at least one
                            // argument is something other than only-unknown. For example,
                            // f("a.txt", y) with y unknown is replayed, while f(y) alone is not.
                            if (arguments.Count == 0 || arguments.Any(arg => !arg.IsOnlyUnknown))
                            {
                                foreach (string callId in pendingBefore)
                                {
                                    // An earlier iteration of this loop, or an earlier call site,
                                    // may already have resolved this id.
                                    if (_resolvedCallIds.Contains(callId))
                                    {
                                        continue;
                                    }

                                    // Each target id gets its own clones of the evaluated
                                    // arguments, so changes made while auditing one id do not
                                    // carry over to the next.
                                    List<AValue> auditArguments = arguments
                                        .Select(arg => arg.Clone())
                                        .ToList();
                                    ExecuteStaticAuditTarget(
                                        functionName,
                                        function,
                                        auditArguments,
                                        globalEnv,
                                        callId);
                                    // Once the budget is exceeded, the remaining ids are
                                    // abandoned. The function is still marked replayed below only
                                    // if nothing is left pending.
                                    if (_budgetExceeded)
                                    {
                                        break;
                                    }
                                }

                                // Pending ids are collected again after the loop. A function with
                                // ids still pending stays eligible, so a later call site with
                                // different arguments can try again.
                                if (CollectPendingFileCallIds(function.Node).Count == 0)
                                {
                                    replayed.Add(function);
                                }
                            }
                        }
                    }
                }

                // Children are always walked, including after a replay, so call sites nested
                // inside arguments or callees are visited too.
                foreach (JsonProperty property in node.EnumerateObject())
                {
                    ReplayStaticCallsiteArguments(property.Value, globalEnv, replayed);
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                {
                    ReplayStaticCallsiteArguments(item, globalEnv, replayed);
                }
            }
        }

        /// <summary>
        /// Walks reachable code and handles file calls that no earlier pass has seen. A
        /// file-relevant forEach call is passed to HandleCall. A D2RMM read or write call, or a
        /// copyFile call, whose id is neither resolved nor recorded as unresolved goes to
        /// HandleD2RMMFileCall or HandleCopyFile. Each handler receives globalEnv.Clone(), not
        /// globalEnv itself.
        /// </summary>
        private void AuditUnseenFileCalls(JsonElement node, Env globalEnv)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                if (IsFunctionNodeType(TypeOf(node)) && !IsStaticallyReachableFunctionNode(node))
                {
                    return;
                }

                // The forEach check happens before the D2RMM check, and the walk still descends
                // afterwards, so file calls inside the callback are also visited individually.
                if (TypeOf(node) == "CallExpression" && IsFileRelevantForEach(node))
                {
                    ExecContext callbackCtx = new ExecContext(
                        "<static-audit-forEach>", 1, null, true, true, new FlowState());
                    HandleCall(node, globalEnv.Clone(), callbackCtx);
                }

                if (TypeOf(node) == "CallExpression"
                    && TryGet(node, "callee", out JsonElement callee)
                    && TryGetMemberCall(callee, out string obj, out string api)
                    && obj == "D2RMM")
                {
                    ExecContext auditCtx = new ExecContext(
                        "<static-audit>", 1, null, true, true);
                    if (ReadApis.Contains(api) || WriteApis.Contains(api))
                    {
                        string callId = CallId(node, api);
                        // Checking both collections means a call already analyzed, whether it
                        // succeeded or not, is never handled again here.
                        if (!_resolvedCallIds.Contains(callId)
                            && !_unresolvedCalls.ContainsKey(callId))
                        {
                            HandleD2RMMFileCall(node, api, globalEnv.Clone(), auditCtx);
                        }
                    }
                    else if (api == "copyFile")
                    {
                        // For copyFile, the id is built from the literal "copyFile" rather than
                        // from the api variable, although the two are equal in this branch.
                        string callId = CallId(node, "copyFile");
                        if (!_resolvedCallIds.Contains(callId)
                            && !_unresolvedCalls.ContainsKey(callId))
                        {
                            HandleCopyFile(node, globalEnv.Clone(), auditCtx);
                        }
                    }
                }

                foreach (JsonProperty property in node.EnumerateObject())
                {
                    AuditUnseenFileCalls(property.Value, globalEnv);
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                {
                    AuditUnseenFileCalls(item, globalEnv);
                }
            }
        }

        /// <summary>
        /// Returns true only for `X.forEach(cb)` in which cb can still produce file results. Only
        /// the first argument is examined. An inline callback must contain an unseen file call and
        /// must also pass InlineFunctionCanAffectAnalysis. A named callback must be file-relevant,
        /// and at least one of its declarations must directly contain an unseen file call.
        /// </summary>
        private bool IsFileRelevantForEach(JsonElement call)
        {
            if (!TryGet(call, "callee", out JsonElement callee)
                || TypeOf(callee) != "MemberExpression")
            {
                return false;
            }

            if (!TryGet(callee, "property", out JsonElement prop)
                || TypeOf(prop) != "Identifier"
                || !TryString(prop, "name", out string propName)
                || propName != "forEach")
            {
                return false;
            }

            List<JsonElement> args = GetArray(call, "arguments");
            if (args.Count == 0)
            {
                return false;
            }

            JsonElement callback = args[0];

            string callbackType = TypeOf(callback);
            if (callbackType == "ArrowFunctionExpression"
                || callbackType == "FunctionExpression")
            {
                if (!ContainsUnseenFileCall(callback))
                {
                    return false;
                }
                // Locals are collected once and reused by the mutation scan, so the callback's own
                // parameters and declarations are not counted as outer writes.
                HashSet<string> callbackLocals = CollectFunctionLocalNames(callback);
                HashSet<string> mutations = CollectOuterMutationNames(callback, callbackLocals);
                return InlineFunctionCanAffectAnalysis(callback, mutations);
            }

            // For a named callback, ContainsUnseenFileCall looks only at the syntax of each
            // declaration and does not follow further calls.
            return TypeOf(callback) == "Identifier"
                && TryString(callback, "name", out string callbackName)
                && _fileRelevantFunctions.Contains(callbackName)
                && _functions.TryGetValue(callbackName, out List<FunctionInfo> cbFunctions)
                && cbFunctions.Any(function => ContainsUnseenFileCall(function.Node));
        }

        /// <summary>
        /// Unlike ContainsUnseenFileCall, this treats a call recorded in _unresolvedCalls as still
        /// not resolved, and it follows named file-relevant functions through every declaration.
        /// Recursion is guarded by function name, so `a` calling itself is explored only once per
        /// path. Function literals are not skipped.
        /// </summary>
        private bool MayReachNotResolvedFileCall(
            JsonElement node,
            HashSet<string> visitingFunctions)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                if (TypeOf(node) == "CallExpression" && TryGet(node, "callee", out JsonElement callee))
                {
                    if (TryGetMemberCall(callee, out string obj, out string api) && obj == "D2RMM")
                    {
                        if ((ReadApis.Contains(api) || WriteApis.Contains(api) || api == "copyFile")
                            && !_resolvedCallIds.Contains(CallId(node, api)))
                        {
                            return true;
                        }
                    }

                    if (TypeOf(callee) == "Identifier"
                        && TryString(callee, "name", out string functionName)
                        && _fileRelevantFunctions.Contains(functionName)
                        && _functions.TryGetValue(functionName, out List<FunctionInfo> functions)
                        && visitingFunctions.Add(functionName))
                    {
                        try
                        {
                            foreach (FunctionInfo function in functions)
                            {
                                if (MayReachNotResolvedFileCall(function.Node, visitingFunctions))
                                {
                                    return true;
                                }
                            }
                        }
                        finally
                        {
                            // The name is removed in finally, so a sibling call to the same
                            // function on another path is explored again.
                            visitingFunctions.Remove(functionName);
                        }
                    }
                }

                foreach (JsonProperty property in node.EnumerateObject())
                {
                    if (MayReachNotResolvedFileCall(property.Value, visitingFunctions))
                    {
                        return true;
                    }
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                {
                    if (MayReachNotResolvedFileCall(item, visitingFunctions))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Purely syntactic: a file call counts as unseen only if its id is in neither
        /// _resolvedCallIds nor _unresolvedCalls. Calls to other functions are not followed, but
        /// nested function literals are searched.
        /// </summary>
        private bool ContainsUnseenFileCall(JsonElement node)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                if (TypeOf(node) == "CallExpression"
                    && TryGet(node, "callee", out JsonElement callee)
                    && TryGetMemberCall(callee, out string obj, out string api)
                    && obj == "D2RMM")
                {
                    if (ReadApis.Contains(api) || WriteApis.Contains(api) || api == "copyFile")
                    {
                        string callId = CallId(node, api);
                        if (!_resolvedCallIds.Contains(callId) && !_unresolvedCalls.ContainsKey(callId))
                        {
                            return true;
                        }
                    }
                }
                foreach (JsonProperty property in node.EnumerateObject())
                {
                    if (ContainsUnseenFileCall(property.Value))
                    {
                        return true;
                    }
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                {
                    if (ContainsUnseenFileCall(item))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans every declaration under each name. It records the known names it calls, whether it
        /// calls a file API directly, and whether it mutates outer state. It then inverts the graph
        /// and propagates both kinds of relevance to callers. For example, if a() calls b() and b()
        /// calls D2RMM.readJson, b is marked directly and a is added during propagation. The two
        /// sets are only ever added to here, never cleared.
        /// </summary>
        private void BuildFileRelevantFunctionSet()
        {
            Dictionary<string, HashSet<string>> callGraph = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

            foreach (KeyValuePair<string, List<FunctionInfo>> kvp in _functions)
            {
                HashSet<string> calledFunctions = new HashSet<string>(StringComparer.Ordinal);
                bool directFileApi = false;
                bool mutatesOuterState = false;

                foreach (FunctionInfo function in kvp.Value)
                {
                    // The scan covers nested function literals as well, so a file call inside a
                    // callback defined in a function counts for the enclosing name.
                    ScanFunctionCalls(function.Node, calledFunctions, ref directFileApi);
                    if (FunctionMutatesOuterState(function))
                    {
                        mutatesOuterState = true;
                    }
                }

                callGraph[kvp.Key] = calledFunctions;
                if (directFileApi)
                {
                    _fileRelevantFunctions.Add(kvp.Key);
                }
                if (mutatesOuterState)
                {
                    _stateRelevantFunctions.Add(kvp.Key);
                }
            }

            // Propagation runs from relevant callees up to their callers, so the graph is inverted
            // to map each callee to the set of its callers.
            Dictionary<string, HashSet<string>> reverseGraph = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, HashSet<string>> kvp in callGraph)
            {
                foreach (string called in kvp.Value)
                {
                    if (!reverseGraph.TryGetValue(called, out HashSet<string> callers))
                    {
                        callers = new HashSet<string>(StringComparer.Ordinal);
                        reverseGraph[called] = callers;
                    }
                    callers.Add(kvp.Key);
                }
            }

            PropagateRelevance(_fileRelevantFunctions, reverseGraph);
            PropagateRelevance(_stateRelevantFunctions, reverseGraph);
        }

        /// <summary>
        /// Breadth-first search upward through callers. A name is enqueued only when Add reports it
        /// new, so each name is processed once and cycles still terminate. For example, with
        /// relevant {c}, c called by b, b called by a, and a called by b, the queue moves c, then
        /// b, then a, b is not re-added, and the result is {a, b, c}.
        /// </summary>
        private static void PropagateRelevance(
            HashSet<string> relevant,
            Dictionary<string, HashSet<string>> callersByCallee)
        {
            Queue<string> queue = new Queue<string>(relevant);
            while (queue.Count > 0)
            {
                string callee = queue.Dequeue();
                if (callersByCallee.TryGetValue(callee, out HashSet<string> callers))
                {
                    foreach (string caller in callers)
                    {
                        if (relevant.Add(caller))
                        {
                            queue.Enqueue(caller);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This only reads OuterMutationNames on the FunctionInfo and does not scan the node again.
        /// </summary>
        private bool FunctionMutatesOuterState(FunctionInfo function)
            => function.OuterMutationNames.Count > 0;

        /// <summary>
        /// Local names are computed when the caller does not supply them. A node with no body
        /// yields an empty set.
        /// </summary>
        private HashSet<string> CollectOuterMutationNames(JsonElement functionNode, HashSet<string> locals = null)
        {
            if (locals == null)
            {
                locals = CollectFunctionLocalNames(functionNode);
            }
            if (!TryGet(functionNode, "body", out JsonElement body))
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }
            return CollectOuterMutationNames(body, locals, true);
        }

        private HashSet<string> CollectOuterMutationNames(JsonElement node, HashSet<string> locals, bool isRootBody)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            CollectOuterMutationNamesCore(node, locals, result, isRootBody);
            return result;
        }

        /// <summary>
        /// Records the root name of every write whose root is not local: assignments, ++ and --,
        /// and in-place array methods. For example, `cache.items[k] = v` adds "cache", `count++`
        /// adds "count", and `list.push(x)` adds "list". Nested function literals below the root
        /// body are not entered, since their writes happen only if they run. isRootBody lets the
        /// body itself through even when it is a function node.
        /// </summary>
        private void CollectOuterMutationNamesCore(
            JsonElement node,
            HashSet<string> locals,
            HashSet<string> result,
            bool isRootBody)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                string type = TypeOf(node);
                if (!isRootBody && (type == "FunctionDeclaration" || type == "FunctionExpression" || type == "ArrowFunctionExpression"))
                {
                    return;
                }

                if (type == "AssignmentExpression" && TryGet(node, "left", out JsonElement left))
                {
                    if (TypeOf(left) == "Identifier" && TryString(left, "name", out string name) && !locals.Contains(name))
                    {
                        result.Add(name);
                    }
                    else if (TypeOf(left) == "MemberExpression" && TryGetMemberRootIdentifier(left, out string root) && !locals.Contains(root))
                    {
                        result.Add(root);
                    }
                }

                if (type == "UpdateExpression" && TryGet(node, "argument", out JsonElement arg))
                {
                    if (TypeOf(arg) == "Identifier" && TryString(arg, "name", out string name) && !locals.Contains(name))
                    {
                        result.Add(name);
                    }
                    else if (TypeOf(arg) == "MemberExpression" && TryGetMemberRootIdentifier(arg, out string root) && !locals.Contains(root))
                    {
                        result.Add(root);
                    }
                }

                if (type == "CallExpression"
                    && TryGet(node, "callee", out JsonElement callee)
                    && TypeOf(callee) == "MemberExpression"
                    && TryGet(callee, "property", out JsonElement prop)
                    && TypeOf(prop) == "Identifier"
                    && TryString(prop, "name", out string methodName)
                    && (methodName == "push" || methodName == "sort" || methodName == "pop" ||
                        methodName == "shift" || methodName == "unshift" || methodName == "reverse" ||
                        methodName == "splice")
                    && TryGet(callee, "object", out JsonElement target)
                    && TryGetMemberRootIdentifier(target, out string targetName)
                    && !locals.Contains(targetName))
                {
                    result.Add(targetName);
                }

                foreach (JsonProperty property in node.EnumerateObject())
                {
                    CollectOuterMutationNamesCore(property.Value, locals, result, false);
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                {
                    CollectOuterMutationNamesCore(item, locals, result, false);
                }
            }
        }

        /// <summary>
        /// Follows the .object chain of member expressions down to the base, and succeeds only when
        /// that base is an Identifier. For example, `a.b[c].d` gives "a" and a plain `a` gives "a",
        /// while `f().x` or `this.x` fail. On failure the name is empty.
        /// </summary>
        private static bool TryGetMemberRootIdentifier(JsonElement expr, out string name)
        {
            name = string.Empty;
            JsonElement current = expr;
            while (current.ValueKind == JsonValueKind.Object && TypeOf(current) == "MemberExpression")
            {
                if (!TryGet(current, "object", out JsonElement obj))
                {
                    return false;
                }
                current = obj;
            }
            return current.ValueKind == JsonValueKind.Object
                && TypeOf(current) == "Identifier"
                && TryString(current, "name", out name);
        }

        /// <summary>
        /// Sets directFileApi for any D2RMM read, write or copyFile call. It records identifier
        /// callees only if they name a key in _functions. Method calls and unknown names are
        /// ignored, and nothing is removed from calledFunctions.
        /// </summary>
        private void ScanFunctionCalls(JsonElement node, HashSet<string> calledFunctions, ref bool directFileApi)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                if (TypeOf(node) == "CallExpression"
                    && TryGet(node, "callee", out JsonElement callee))
                {
                    if (TryGetMemberCall(callee, out string obj, out string api)
                        && obj == "D2RMM"
                        && (ReadApis.Contains(api)
                            || WriteApis.Contains(api)
                            || api == "copyFile"))
                    {
                        directFileApi = true;
                    }
                    else if (TypeOf(callee) == "Identifier"
                        && TryString(callee, "name", out string fnName)
                        && _functions.ContainsKey(fnName))
                    {
                        calledFunctions.Add(fnName);
                    }
                }

                foreach (JsonProperty property in node.EnumerateObject())
                {
                    ScanFunctionCalls(property.Value, calledFunctions, ref directFileApi);
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                {
                    ScanFunctionCalls(item, calledFunctions, ref directFileApi);
                }
            }
        }

        /// <summary>
        /// Returns true when an inline function writes outer names, calls a D2RMM file API
        /// directly, or calls any named function that is file-relevant or state-relevant. The last
        /// check depends on BuildFileRelevantFunctionSet having filled both sets.
        /// </summary>
        private bool InlineFunctionCanAffectAnalysis(
            JsonElement functionNode, HashSet<string> outerMutations)
        {
            if (outerMutations.Count > 0)
            {
                return true;
            }

            HashSet<string> innerCalledFunctions = new HashSet<string>(StringComparer.Ordinal);
            bool directApi = false;
            ScanFunctionCalls(functionNode, innerCalledFunctions, ref directApi);
            if (directApi)
            {
                return true;
            }

            return innerCalledFunctions.Any(
                name => _fileRelevantFunctions.Contains(name) || _stateRelevantFunctions.Contains(name));
        }

        /// <summary>
        /// Only state-relevant helpers count here, so a direct D2RMM call or a call to a helper
        /// that is only file-relevant does not make this true.
        /// </summary>
        private bool InlineFunctionCallsStateRelevantHelper(JsonElement functionNode)
        {
            HashSet<string> calledFunctions = new HashSet<string>(StringComparer.Ordinal);
            bool directFileApi = false;
            ScanFunctionCalls(functionNode, calledFunctions, ref directFileApi);
            return calledFunctions.Any(name => _stateRelevantFunctions.Contains(name));
        }

        /// <summary>
        /// Passes CloneSelective the set of root names that the node's code may mutate in place.
        /// </summary>
        private Env CloneForControlFlow(Env env, JsonElement node)
            => env.CloneSelective(CollectPotentialMemberMutationRoots(node));

        private HashSet<string> CollectPotentialMemberMutationRoots(JsonElement node)
        {
            HashSet<string> roots = new HashSet<string>(StringComparer.Ordinal);
            CollectPotentialMemberMutationRootsCore(node, roots, true);
            return roots;
        }

        /// <summary>
        /// Unlike the outer-mutation scan, this counts only member-level writes such as `a.b = x`,
        /// `a.b++` and `a.push(x)`, while a plain `a = x` is not counted. It applies no locals
        /// filter. Below the root it prunes only FunctionDeclaration, so callbacks passed as arrows
        /// or expressions are still walked.
        /// </summary>
        private void CollectPotentialMemberMutationRootsCore(
            JsonElement node,
            HashSet<string> roots,
            bool isRoot)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                string type = TypeOf(node);
                if (!isRoot && type == "FunctionDeclaration")
                {
                    return;
                }

                if (type == "AssignmentExpression"
                    && TryGet(node, "left", out JsonElement left)
                    && TypeOf(left) == "MemberExpression"
                    && TryGetMemberRootIdentifier(left, out string rootName))
                {
                    roots.Add(rootName);
                }

                if (type == "UpdateExpression"
                    && TryGet(node, "argument", out JsonElement argument)
                    && TypeOf(argument) == "MemberExpression"
                    && TryGetMemberRootIdentifier(argument, out string updateRoot))
                {
                    roots.Add(updateRoot);
                }

                if (type == "CallExpression"
                    && TryGet(node, "callee", out JsonElement callee))
                {
                    bool isMutationMethod = TypeOf(callee) == "MemberExpression"
                        && TryGet(callee, "property", out JsonElement property)
                        && TypeOf(property) == "Identifier"
                        && TryString(property, "name", out string methodName)
                        && (methodName == "push" || methodName == "sort" || methodName == "pop" ||
                            methodName == "shift" || methodName == "unshift" || methodName == "reverse" ||
                            methodName == "splice");
                    if (isMutationMethod
                        && TryGet(callee, "object", out JsonElement target)
                        && TryGetMemberRootIdentifier(target, out string targetRoot))
                    {
                        roots.Add(targetRoot);
                    }

                    // For a call to a known function: if any declaration mutates its parameters,
                    // the root of every identifier or member-chain argument is added. For example,
                    // `sortRows(data.rows)` adds "data". Every declaration's recorded outer
                    // mutations are added regardless.
                    if (TypeOf(callee) == "Identifier"
                        && TryString(callee, "name", out string functionName)
                        && _functions.TryGetValue(functionName, out List<FunctionInfo> functions))
                    {
                        List<JsonElement> arguments = GetArray(node, "arguments");
                        if (functions.Any(function => function.MutatesParameters))
                        {
                            foreach (JsonElement arg in arguments)
                            {
                                if (TryGetMemberRootIdentifier(arg, out string argumentRoot))
                                {
                                    roots.Add(argumentRoot);
                                }
                            }
                        }

                        foreach (FunctionInfo function in functions)
                        {
                            foreach (string outerMutation in function.OuterMutationNames)
                            {
                                roots.Add(outerMutation);
                            }
                        }
                    }
                }

                foreach (JsonProperty property in node.EnumerateObject())
                {
                    CollectPotentialMemberMutationRootsCore(property.Value, roots, false);
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in node.EnumerateArray())
                {
                    CollectPotentialMemberMutationRootsCore(item, roots, false);
                }
            }
        }
    }
}
