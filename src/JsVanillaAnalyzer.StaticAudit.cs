/*
 * Runs a static audit over a JSON syntax tree of a JavaScript mod script whose node types follow
 * the ESTree shapes, such as Identifier, MemberExpression and CallExpression. It marks functions
 * reachable from passive source, derives per-function facts from their bodies (outer reads,
 * parameter mutation, loops or self-calls), and records argument sets seen at runtime. Those sets
 * are later replayed against each pending D2RMM file call id that is not yet resolved. The field
 * _staticAuditTargetCallId is shared state: reachability checks and replays set it to one target,
 * restore it in a finally block, and ContainsStaticAuditTarget reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace D2RMMVanillaRefManager
{
    internal sealed partial class JsVanillaAnalyzer
    {
        /// <summary>
        /// Call id of the D2RMM call currently being audited, or null when no audit is active; with
        /// null, ContainsStaticAuditTarget returns false. Each setter saves the previous value and
        /// restores it in a finally block, so nested checks and replays do not leak their target to
        /// the caller.
        /// </summary>
        private string _staticAuditTargetCallId;

        /// <summary>
        /// Walks a node recursively and marks every function it can name or inline-scan. Each
        /// recursive call passes allowFunctionBody false, so only the top-level caller can permit a
        /// function node's body to be scanned directly. Statement arrays reach this method through
        /// the generic property loop, so a FunctionDeclaration in a body array is skipped unless
        /// something references it by name.
        /// </summary>
        private void ScanStaticallyReachableCode(
            JsonElement node,
            Stack<Dictionary<string, List<FunctionInfo>>> scopes,
            HashSet<FunctionInfo> scanning,
            bool allowFunctionBody)
        {
            if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in node.EnumerateArray())
                {
                    // Array elements never get allowFunctionBody, so a function literal sitting
                    // directly in an array is not scanned here.
                    ScanStaticallyReachableCode(child, scopes, scanning, false);
                }

                return;
            }

            if (node.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            string type = TypeOf(node);

            // A function body is not passive source text during static roots: function declarations are hoisted,
            // while immediately-invoked function expressions may execute eagerly. Scan the function body in its
            // captured source/scope context only when the caller allows it.
            if (IsFunctionNodeType(type))
            {
                if (!allowFunctionBody)
                {
                    // Skipped bodies become reachable only later, through a resolved name or
                    // through use as a call's callee or argument.
                    return;
                }

                ScanInlineReachableFunction(node, scopes, scanning);
                return;
            }

            // Every overload registered under the name is marked, not just one. An identifier that
            // resolves to nothing falls through to the generic loop, where its string properties
            // end the recursion.
            if (type == "Identifier" && TryString(node, "name", out string identifierName) && TryResolveStaticFunctions(scopes, identifierName, out List<FunctionInfo> identifierFunctions))
            {
                foreach (FunctionInfo function in identifierFunctions)
                {
                    MarkAndScanStaticallyReachableFunction(identifierName, function, scopes, scanning);
                }

                return;
            }

            if (type == "MemberExpression")
            {
                // Ordinary member names (e.g. module.exports) are not values. Do not sweep the property.
                if (TryGet(node, "object", out JsonElement memberObject))
                {
                    ScanStaticallyReachableCode(memberObject, scopes, scanning, false);
                }

                // For obj[key] the key expression is scanned as a value. For obj.key the property
                // is only a name and is skipped.
                if (TryGet(node, "computed", out JsonElement computed) &&
                    computed.ValueKind == JsonValueKind.True &&
                    TryGet(node, "property", out JsonElement property))
                {
                    ScanStaticallyReachableCode(property, scopes, scanning, false);
                }

                return;
            }

            // Shorthand and ordinary properties still have their value scanned, so { handler: fn }
            // marks fn.
            if (type == "Property")
            {
                // Object literal property names may be ordinary identifiers, but computed keys and all property
                // values are genuine expressions.
                if (TryGet(node, "computed", out JsonElement computedKey) &&
                    computedKey.ValueKind == JsonValueKind.True &&
                    TryGet(node, "key", out JsonElement key))
                {
                    ScanStaticallyReachableCode(key, scopes, scanning, false);
                }

                if (TryGet(node, "value", out JsonElement propertyValue))
                {
                    ScanStaticallyReachableCode(propertyValue, scopes, scanning, false);
                }

                return;
            }

            // A member callee such as arr.forEach, or an identifier that does not resolve, takes
            // the else branch and is walked generically.
            if (type == "CallExpression" && TryGet(node, "callee", out JsonElement calleeNode))
            {
                // A named callee is reachable as soon as the call is part of passive module source. Do not wait for
                // overload resolution or invocation argument materialization: use-before-definition and unused
                // overload parameters must not create permanent static false negatives.
                if (TypeOf(calleeNode) == "Identifier" &&
                    TryString(calleeNode, "name", out string calleeName) &&
                    TryResolveStaticFunctions(scopes, calleeName, out List<FunctionInfo> calleeFunctions))
                {
                    foreach (FunctionInfo function in calleeFunctions)
                    {
                        MarkAndScanStaticallyReachableFunction(calleeName, function, scopes, scanning);
                    }
                }
                else if (IsFunctionNodeType(TypeOf(calleeNode)))
                {
                    ScanInlineReachableFunction(calleeNode, scopes, scanning);
                }
                else
                {
                    ScanStaticallyReachableCode(calleeNode, scopes, scanning, false);
                }

                // Arguments are treated as potentially invoked. A function literal is scanned
                // inline, and a named function is marked. Any other argument is walked for nested
                // references.
                foreach (JsonElement argument in GetArray(node, "arguments"))
                {
                    string argumentType = TypeOf(argument);

                    if (IsFunctionNodeType(argumentType))
                    {
                        ScanInlineReachableFunction(argument, scopes, scanning);
                        continue;
                    }

                    if (argumentType == "Identifier" &&
                        TryString(argument, "name", out string functionName) &&
                        TryResolveStaticFunctions(scopes, functionName, out List<FunctionInfo> functions))
                    {
                        foreach (FunctionInfo function in functions)
                        {
                            MarkAndScanStaticallyReachableFunction(functionName, function, scopes, scanning);
                        }

                        continue;
                    }

                    ScanStaticallyReachableCode(argument, scopes, scanning, false);
                }

                return;
            }

            // Declaration names ("id") and parameter patterns ("params") are not reads, and the
            // two internal annotation keys hold ids rather than syntax. Because "params" is
            // skipped, default parameter values are not scanned.
            foreach (JsonProperty propertyEntry in node.EnumerateObject())
            {
                string name = propertyEntry.Name;

                if (name == "id" ||
                    name == "params" ||
                    name == "__vmgrCallNodeId" ||
                    name == "__vmgrFunctionNodeId")
                {
                    continue;
                }

                ScanStaticallyReachableCode(propertyEntry.Value, scopes, scanning, false);
            }
        }

        /// <summary>
        /// Returns the names a function body reads from its enclosing scopes. Locals, the
        /// function's own name and pure builtins are excluded, and nested function bodies are not
        /// entered. RecordObservedFunctionArguments snapshots these names into each invocation
        /// signature. Example: for function f(){ return base + x.y; } with no locals, the result is
        /// {base, x}, and y is excluded as a non-computed property name.
        /// </summary>
        private static HashSet<string> CollectOuterReadNames(
            JsonElement functionNode,
            HashSet<string> locals,
            string functionName)
        {
            HashSet<string> reads = new HashSet<string>(StringComparer.Ordinal);

            if (TryGet(functionNode, "body", out JsonElement body))
            {
                // Only identifiers that can unambiguously resolve from the callback's lexical environment are safe to
                // conservatively snapshot for repeated static participation checks. Bare member-expression properties
                // and object-literal property names are not values and must not create false outer reads.
                CollectOuterReadNamesCore(body, locals, functionName, reads, true);
            }

            return reads;
        }

        /// <summary>
        /// The function-type check is skipped while isRootBody is true, so an arrow whose body is
        /// itself an arrow (a =&gt; () =&gt; b) still collects b. Deeper nested functions are
        /// ignored because their reads belong to their own environment.
        /// </summary>
        private static void CollectOuterReadNamesCore(
            JsonElement node,
            HashSet<string> locals,
            string functionName,
            HashSet<string> reads,
            bool isRootBody)
        {
            if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in node.EnumerateArray())
                {
                    CollectOuterReadNamesCore(child, locals, functionName, reads, false);
                }

                return;
            }

            if (node.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            string type = TypeOf(node);

            if (!isRootBody && (type == "FunctionDeclaration" || type == "FunctionExpression" || type == "ArrowFunctionExpression"))
            {
                return;
            }

            if (type == "Identifier")
            {
                if (TryString(node, "name", out string name) &&
                    !locals.Contains(name) &&
                    !string.Equals(name, functionName, StringComparison.Ordinal) &&
                    !PureBuiltinIdentifiers.Contains(name))
                {
                    reads.Add(name);
                }

                return;
            }

            if (type == "VariableDeclarator")
            {
                // Only the initializer is walked. The declarator's id pattern, including any
                // destructuring defaults inside it, adds no reads.
                if (TryGet(node, "init", out JsonElement initializer) && initializer.ValueKind != JsonValueKind.Null)
                {
                    CollectOuterReadNamesCore(initializer, locals, functionName, reads, false);
                }

                return;
            }

            if (type == "MemberExpression")
            {
                // The `property` side of foo.bar is an identifier name, not a variable read unless computed is true.
                if (TryGet(node, "object", out JsonElement memberObject))
                {
                    CollectOuterReadNamesCore(memberObject, locals, functionName, reads, false);
                }

                if (TryGet(node, "computed", out JsonElement computed) &&
                    computed.ValueKind == JsonValueKind.True &&
                    TryGet(node, "property", out JsonElement property))
                {
                    CollectOuterReadNamesCore(property, locals, functionName, reads, false);
                }

                return;
            }

            if (type == "Property")
            {
                // Object literal keys are not variable reads unless computed. Defaults (including shorthand {a = b}) are reads.
                if (TryGet(node, "computed", out JsonElement computedKey) &&
                    computedKey.ValueKind == JsonValueKind.True &&
                    TryGet(node, "key", out JsonElement key))
                {
                    CollectOuterReadNamesCore(key, locals, functionName, reads, false);
                }

                if (TryGet(node, "value", out JsonElement propertyValue))
                {
                    CollectOuterReadNamesCore(propertyValue, locals, functionName, reads, false);
                }

                return;
            }

            if (type == "AssignmentExpression")
            {
                // A missing operator is treated as plain "=".
                string assignmentOperator = TryString(node, "operator", out string operatorText) ? operatorText : "=";

                // Member writes (e.g. obj.done = ...) still read their base object. Compound assignments also read
                // their left side and must contribute to the replay fixpoint signature.
                if (TryGet(node, "left", out JsonElement left))
                {
                    // With x = 1, x is not a read. With x += 1, x is read. With obj.done = 1, obj
                    // is read through the member base.
                    if (TypeOf(left) == "MemberExpression" || assignmentOperator != "=")
                    {
                        CollectOuterReadNamesCore(left, locals, functionName, reads, false);
                    }
                }

                if (TryGet(node, "right", out JsonElement right))
                {
                    CollectOuterReadNamesCore(right, locals, functionName, reads, false);
                }

                return;
            }

            if (type == "VariableDeclaration")
            {
                foreach (JsonElement declarator in GetArray(node, "declarations"))
                {
                    CollectOuterReadNamesCore(declarator, locals, functionName, reads, false);
                }

                return;
            }

            if (type == "CatchClause")
            {
                // The catch parameter is a binding, not a read, so only the catch body is walked.
                if (TryGet(node, "body", out JsonElement catchBody))
                {
                    CollectOuterReadNamesCore(catchBody, locals, functionName, reads, false);
                }

                return;
            }

            if (type == "LabeledStatement")
            {
                if (TryGet(node, "body", out JsonElement labeledBody))
                {
                    CollectOuterReadNamesCore(labeledBody, locals, functionName, reads, false);
                }

                return;
            }

            // Labels on break and continue are not variables, so these statements contribute
            // nothing.
            if (type == "BreakStatement" || type == "ContinueStatement")
            {
                return;
            }

            foreach (JsonProperty propertyEntry in node.EnumerateObject())
            {
                string name = propertyEntry.Name;

                // "id" holds declared names and "label" holds label names, and neither is a
                // variable read.
                if (name == "id" || name == "label")
                {
                    continue;
                }

                CollectOuterReadNamesCore(propertyEntry.Value, locals, functionName, reads, false);
            }
        }

        /// <summary>
        /// Reports whether the body writes through a parameter. This covers an assignment or update
        /// whose member target is rooted at a parameter, or an array-mutating method called on a
        /// parameter-rooted object. Rebinding the parameter itself (p = q) does not count. It
        /// returns false when there are no parameter names or no body. Nested functions are not
        /// examined.
        /// </summary>
        private static bool MutatesParameterValue(JsonElement functionNode)
        {
            HashSet<string> parameters = new HashSet<string>(StringComparer.Ordinal);

            foreach (JsonElement parameter in GetArray(functionNode, "params"))
            {
                foreach (string name in CollectPatternNames(parameter))
                {
                    parameters.Add(name);
                }
            }

            if (parameters.Count == 0)
            {
                return false;
            }

            if (!TryGet(functionNode, "body", out JsonElement body))
            {
                return false;
            }

            return MutatesParameterValueCore(body, parameters, true);
        }

        private static bool MutatesParameterValueCore(JsonElement node, HashSet<string> parameters, bool isRootBody)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                string type = TypeOf(node);

                if (!isRootBody && (type == "FunctionDeclaration" || type == "FunctionExpression" || type == "ArrowFunctionExpression"))
                {
                    return false;
                }

                // Example: p.count = 1 or p.a.b = 2 has member root p, so the result is true when
                // p is a parameter.
                if (type == "AssignmentExpression" &&
                    TryGet(node, "left", out JsonElement left) &&
                    TypeOf(left) == "MemberExpression" &&
                    TryGetMemberRootIdentifier(left, out string leftRoot) &&
                    parameters.Contains(leftRoot))
                {
                    return true;
                }

                // Example: p.n++ or --p.n on a parameter-rooted member.
                if (type == "UpdateExpression" &&
                    TryGet(node, "argument", out JsonElement argument) &&
                    TypeOf(argument) == "MemberExpression" &&
                    TryGetMemberRootIdentifier(argument, out string argumentRoot) &&
                    parameters.Contains(argumentRoot))
                {
                    return true;
                }

                if (type == "CallExpression" &&
                    TryGet(node, "callee", out JsonElement callee) &&
                    TypeOf(callee) == "MemberExpression" &&
                    TryGet(callee, "property", out JsonElement property) &&
                    TypeOf(property) == "Identifier" &&
                    TryString(property, "name", out string methodName))
                {
                    // Only these seven method names count. Other calls, such as p.items.map(...),
                    // do not make the result true by themselves, although their arguments are
                    // still searched below.
                    if (methodName == "push" || methodName == "sort" || methodName == "pop" || methodName == "shift" ||
                        methodName == "unshift" || methodName == "reverse" || methodName == "splice")
                    {
                        // The method's receiver is what must be parameter-rooted. Example:
                        // p.items.push(x) has target p.items and root p.
                        if (TryGet(callee, "object", out JsonElement target) &&
                            TryGetMemberRootIdentifier(target, out string targetRoot) &&
                            parameters.Contains(targetRoot))
                        {
                            return true;
                        }
                    }
                }

                // No pattern matched at this node, so every property is searched. The first hit
                // short-circuits the whole walk.
                foreach (JsonProperty propertyEntry in node.EnumerateObject())
                {
                    if (MutatesParameterValueCore(propertyEntry.Value, parameters, false))
                    {
                        return true;
                    }
                }

                return false;
            }

            if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in node.EnumerateArray())
                {
                    if (MutatesParameterValueCore(child, parameters, false))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reports whether a function body contains any loop statement or a direct call to its own
        /// name. Loops and self-calls inside nested functions are ignored, and so is recursion
        /// reached through another function or a member callee. Example: function walk(n){ if (n)
        /// walk(n.next); } gives true.
        /// </summary>
        private static bool ContainsCostlyControlFlow(JsonElement functionNode, string functionName)
        {
            if (!TryGet(functionNode, "body", out JsonElement body))
            {
                return false;
            }

            return ContainsCostlyControlFlowCore(body, functionName, true);
        }

        private static bool ContainsCostlyControlFlowCore(JsonElement node, string functionName, bool isRootBody)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                string type = TypeOf(node);

                if (!isRootBody && (type == "FunctionDeclaration" || type == "FunctionExpression" || type == "ArrowFunctionExpression"))
                {
                    return false;
                }

                if (type == "ForStatement" || type == "ForOfStatement" || type == "ForInStatement" ||
                    type == "WhileStatement" || type == "DoWhileStatement")
                {
                    return true;
                }

                // Only a bare identifier callee that matches functionName exactly by ordinal
                // comparison counts. this.walk() does not.
                if (type == "CallExpression" &&
                    TryGet(node, "callee", out JsonElement callee) &&
                    TypeOf(callee) == "Identifier" &&
                    TryString(callee, "name", out string calleeName) &&
                    string.Equals(calleeName, functionName, StringComparison.Ordinal))
                {
                    return true;
                }

                foreach (JsonProperty propertyEntry in node.EnumerateObject())
                {
                    if (ContainsCostlyControlFlowCore(propertyEntry.Value, functionName, false))
                    {
                        return true;
                    }
                }

                return false;
            }

            if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in node.EnumerateArray())
                {
                    if (ContainsCostlyControlFlowCore(child, functionName, false))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies the dictionary and each overload list, so later additions to the live scope do
        /// not appear in a captured snapshot. The FunctionInfo objects themselves are shared
        /// between the two.
        /// </summary>
        private static Dictionary<string, List<FunctionInfo>> CloneFunctionScope(Dictionary<string, List<FunctionInfo>> scope)
        {
            Dictionary<string, List<FunctionInfo>> clone = new Dictionary<string, List<FunctionInfo>>(StringComparer.Ordinal);

            foreach (KeyValuePair<string, List<FunctionInfo>> entry in scope)
            {
                clone[entry.Key] = entry.Value.ToList();
            }

            return clone;
        }
        /// <summary>
        /// Stores one distinct argument set per function for later replay. The signature joins each
        /// argument's RecursionSignature, then appends the sorted outer values. Example: arguments
        /// with signatures a and b plus outer base=c give "a;b|outer:base=c". Duplicates are
        /// dropped before the _maxLoopItems cap is checked, so repeats never use up capacity. A
        /// history list is created even when nothing ends up recorded, which is why the replay
        /// checks Count &gt; 0.
        /// </summary>
        private void RecordObservedFunctionArguments(FunctionInfo function, List<AValue> args, Env callerEnv)
        {
            if (!_observedFunctionArguments.TryGetValue(function, out List<ObservedFunctionInvocation> history))
            {
                history = new List<ObservedFunctionInvocation>();
                _observedFunctionArguments[function] = history;
            }

            Dictionary<string, AValue> outerValues = new Dictionary<string, AValue>(StringComparer.Ordinal);

            // Only outer names bound in the caller's environment are captured. Unbound names are
            // left out of both the stored values and the signature.
            foreach (string name in function.OuterReadNames)
            {
                if (callerEnv.Contains(name))
                {
                    // Values are cloned so later mutation in the live environment cannot change
                    // the stored snapshot.
                    outerValues[name] = callerEnv.Get(name).Clone();
                }
            }

            // Ordinal key ordering makes the signature independent of dictionary enumeration
            // order, so equal snapshots compare equal as strings.
            string signature = string.Join(";", args.Select(arg => arg.RecursionSignature)) +
                "|outer:" +
                string.Join(";", outerValues.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + x.Value.RecursionSignature));

            foreach (ObservedFunctionInvocation previous in history)
            {
                if (string.Equals(previous.Signature, signature, StringComparison.Ordinal))
                {
                    return;
                }
            }

            if (history.Count >= _maxLoopItems)
            {
                return;
            }

            // Every runtime function frame is snapshotted with index 0 as the innermost frame.
            // ExecuteStaticAuditTarget pushes them in reverse to rebuild the same order.
            List<Dictionary<string, List<FunctionInfo>>> capturedScopes = _runtimeFunctionScopes.Select(CloneFunctionScope).ToList();
            history.Add(new ObservedFunctionInvocation(args.Select(arg => arg.Clone()).ToList(), outerValues, capturedScopes, signature));
        }

        /// <summary>
        /// Replays observed argument sets for each file-relevant, statically reachable function
        /// against every pending D2RMM call id it may reach. A function with no observed sets but
        /// no parameters gets one empty-argument replay per target. A function whose targets all
        /// end up resolved joins dependenciesExhausted, which is handed to
        /// ReplayStaticCallsiteArguments at the end. Functions that take parameters but have no
        /// observed invocations are not replayed in this loop.
        /// </summary>
        private void ReplayObservedFunctionArgumentsForStaticAudit(JsonElement root, Env globalEnv)
        {
            HashSet<FunctionInfo> dependenciesExhausted = new HashSet<FunctionInfo>(ReferenceEqualityComparer<FunctionInfo>.Instance);
            // Pending ids are gathered once up front. Replays of earlier functions can resolve
            // some of them, so each function filters the list again against _resolvedCallIds.
            List<string> pendingFileCallIds = CollectPendingFileCallIds(root);

            foreach (KeyValuePair<string, List<FunctionInfo>> pair in _functions)
            {
                if (!_fileRelevantFunctions.Contains(pair.Key))
                {
                    continue;
                }

                foreach (FunctionInfo function in pair.Value)
                {
                    if (!_staticallyReachableFunctions.Contains(function))
                    {
                        continue;
                    }

                    // Each candidate target is checked through FunctionMayReachStaticAuditTarget
                    // before any execution, so functions that cannot reach it are never run.
                    List<string> functionTargetIds = pendingFileCallIds
                        .Where(targetId => !_resolvedCallIds.Contains(targetId) &&
                            FunctionMayReachStaticAuditTarget(pair.Key, function, targetId))
                        .ToList();

                    if (functionTargetIds.Count == 0)
                    {
                        continue;
                    }

                    if (_observedFunctionArguments.TryGetValue(function, out List<ObservedFunctionInvocation> observedInvocations) &&
                        observedInvocations.Count > 0)
                    {
                        foreach (string targetId in functionTargetIds)
                        {
                            // An earlier invocation or target of this same function may already
                            // have resolved this id.
                            if (_resolvedCallIds.Contains(targetId))
                            {
                                continue;
                            }

                            foreach (ObservedFunctionInvocation invocation in observedInvocations)
                            {
                                // Arguments are cloned again for each replay, so one replay's
                                // changes to argument values do not reach the stored history or
                                // the next replay.
                                ExecuteStaticAuditTarget(
                                    pair.Key,
                                    function,
                                    invocation.Args.Select(arg => arg.Clone()).ToList(),
                                    globalEnv,
                                    targetId,
                                    invocation.OuterValues,
                                    invocation.OuterFunctionScopes);

                                if (_budgetExceeded)
                                {
                                    // This leaves only the invocation loop for the current target.
                                    // The target loop then checks the next id.
                                    break;
                                }
                            }
                        }

                        if (functionTargetIds.All(targetId => _resolvedCallIds.Contains(targetId)))
                        {
                            dependenciesExhausted.Add(function);
                        }

                        continue;
                    }

                    // A function without parameters and without observed invocations gets one argument-free replay
                    // pass for each pending target it may reach.
                    if (GetArray(function.Node, "params").Count == 0)
                    {
                        foreach (string targetId in functionTargetIds)
                        {
                            if (!_resolvedCallIds.Contains(targetId))
                            {
                                ExecuteStaticAuditTarget(pair.Key, function, new List<AValue>(), globalEnv, targetId, null);

                                if (_budgetExceeded)
                                {
                                    break;
                                }
                            }
                        }

                        // Membership in dependenciesExhausted requires every target reachable from
                        // this function to be resolved, not just the ones replayed here.
                        if (functionTargetIds.All(targetId => _resolvedCallIds.Contains(targetId)))
                        {
                            dependenciesExhausted.Add(function);
                        }
                    }
                }
            }

            ReplayStaticCallsiteArguments(root, globalEnv, dependenciesExhausted);
        }

        /// <summary>
        /// Answers a reachability question without executing anything. It sets the target and
        /// pushes the function's runtime scope, so MayReachStaticAuditTarget resolves names as they
        /// would resolve inside that function. Both changes are undone in the finally block, even
        /// on an exception. It returns false when the node has no body.
        /// </summary>
        private bool FunctionMayReachStaticAuditTarget(string functionName, FunctionInfo function, string targetCallId)
        {
            string previousTarget = _staticAuditTargetCallId;
            _staticAuditTargetCallId = targetCallId;

            Dictionary<string, List<FunctionInfo>> runtimeScope = GetRuntimeFunctionScope(functionName, function);
            _runtimeFunctionScopes.Push(runtimeScope);

            try
            {
                return TryGet(function.Node, "body", out JsonElement body)
                    && MayReachStaticAuditTarget(body, new HashSet<FunctionInfo>(ReferenceEqualityComparer<FunctionInfo>.Instance), true);
            }
            finally
            {
                _runtimeFunctionScopes.Pop();
                _staticAuditTargetCallId = previousTarget;
            }
        }

        /// <summary>
        /// Runs a function once with the given arguments while one call id is the audit target. The
        /// id is taken out of _resolvedCallIds during execution, so the run sees it as pending.
        /// Afterwards it is re-added if it was resolved before or became resolved during the run.
        /// Optional captured frames and outer values rebuild the lexical context from when the
        /// invocation was recorded.
        /// </summary>
        private void ExecuteStaticAuditTarget(string functionName, FunctionInfo function, List<AValue> args, Env globalEnv, string targetCallId, IReadOnlyDictionary<string, AValue> capturedOuterValues = null, IReadOnlyList<Dictionary<string, List<FunctionInfo>>> capturedOuterFunctionScopes = null)
        {
            string previousTarget = _staticAuditTargetCallId;
            bool targetWasResolved = _resolvedCallIds.Remove(targetCallId);
            _staticAuditTargetCallId = targetCallId;
            int pushedOuterScopes = 0;

            try
            {
                // Replay the exact enclosing function frames captured when the function expression was evaluated.
                // This preserves lexical scope chains that IIFEs and higher-order helpers need before D2RMM sees
                // the arguments.
                if (capturedOuterFunctionScopes != null)
                {
                    // The last element is pushed first, so index 0, the innermost frame, ends up
                    // on top. Each frame is cloned again so the replay cannot alter the stored
                    // snapshot.
                    for (int index = capturedOuterFunctionScopes.Count - 1; index >= 0; index--)
                    {
                        _runtimeFunctionScopes.Push(CloneFunctionScope(capturedOuterFunctionScopes[index]));
                        pushedOuterScopes++;
                    }
                }

                // The global environment is cloned so bindings written during the replay do not
                // persist into later replays.
                Env replayEnv = globalEnv.Clone();

                // Closures may read outer values that were dependent or otherwise unavailable at the defining function's
                // first replay. Seed the exact values captured at this concrete callsite before running the callback.
                if (capturedOuterValues != null)
                {
                    foreach (KeyValuePair<string, AValue> entry in capturedOuterValues)
                    {
                        replayEnv.SetShared(entry.Key, entry.Value.Clone());
                    }
                }

                ExecuteFunction(functionName, function, args, replayEnv, true, true);
            }
            finally
            {
                // Exactly the frames pushed above are popped, and no more. The Count guard stops
                // popping on an empty stack.
                for (; pushedOuterScopes > 0 && _runtimeFunctionScopes.Count > 0; pushedOuterScopes--)
                {
                    _runtimeFunctionScopes.Pop();
                }

                // A target that was resolved before or during this replay stays resolved.
                if (targetWasResolved || _resolvedCallIds.Contains(targetCallId))
                {
                    _resolvedCallIds.Add(targetCallId);
                }

                _staticAuditTargetCallId = previousTarget;
            }
        }

        /// <summary>
        /// Returns the distinct, still-unresolved call ids of D2RMM read, write and copyFile calls,
        /// in depth-first source order. Each id appears once, because duplicates are filtered by
        /// the seen set.
        /// </summary>
        private List<string> CollectPendingFileCallIds(JsonElement node)
        {
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            CollectPendingFileCallIdsCore(node, result, seen);

            return result;
        }

        private void CollectPendingFileCallIdsCore(JsonElement node, List<string> result, HashSet<string> seen)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                // The filter must match the one in ContainsStaticAuditTarget so that collected ids
                // and the ids compared there come from the same CallId scheme.
                if (TypeOf(node) == "CallExpression" &&
                    TryGet(node, "callee", out JsonElement callee) &&
                    TryGetMemberCall(callee, out string objectName, out string api) &&
                    objectName == "D2RMM" &&
                    (ReadApis.Contains(api) || WriteApis.Contains(api) || api == "copyFile"))
                {
                    string callId = CallId(node, api);

                    if (!_resolvedCallIds.Contains(callId) && seen.Add(callId))
                    {
                        result.Add(callId);
                    }
                }

                // The walk continues into a matched call too, so D2RMM calls nested inside its
                // arguments are also collected.
                foreach (JsonProperty child in node.EnumerateObject())
                {
                    CollectPendingFileCallIdsCore(child.Value, result, seen);
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in node.EnumerateArray())
                {
                    CollectPendingFileCallIdsCore(child, result, seen);
                }
            }
        }

        /// <summary>
        /// Returns true when the subtree contains the D2RMM call whose CallId equals the current
        /// target, stopping at the first match. Unlike the other walkers here, it does descend into
        /// nested function bodies.
        /// </summary>
        private bool ContainsStaticAuditTarget(JsonElement node)
        {
            if (_staticAuditTargetCallId == null)
            {
                return false;
            }

            if (node.ValueKind == JsonValueKind.Object)
            {
                if (TypeOf(node) == "CallExpression" &&
                    TryGet(node, "callee", out JsonElement callee) &&
                    TryGetMemberCall(callee, out string objectName, out string api) &&
                    objectName == "D2RMM" &&
                    (ReadApis.Contains(api) || WriteApis.Contains(api) || api == "copyFile") &&
                    string.Equals(CallId(node, api), _staticAuditTargetCallId, StringComparison.Ordinal))
                {
                    return true;
                }

                foreach (JsonProperty child in node.EnumerateObject())
                {
                    if (ContainsStaticAuditTarget(child.Value))
                    {
                        return true;
                    }
                }
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in node.EnumerateArray())
                {
                    if (ContainsStaticAuditTarget(child))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
