/*
 * Walks a JavaScript syntax tree held as ESTree-style JSON and updates an abstract environment
 * (Env of AValue sets) statement by statement, without running real code. ExecuteNode dispatches
 * on the node type. Blocks run their children in order. Branches, try blocks, switch cases and
 * loop bodies run in environments from CloneForControlFlow, which are then merged or copied back.
 * A FlowState per branch records whether a return happened, so callers can stop or mark their own
 * flow as returned. In static-audit mode, MayReachStaticAuditTarget steers which branches run.
 * Binding, loop and assignment helpers write values through BindPattern, AssignLValue and the
 * shared fields _globalBindings, _resolvedCallIds and _budgetExceeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace D2RMMVanillaRefManager {
internal sealed partial class JsVanillaAnalyzer {
    /// <summary>
    /// Interprets one statement node in env, mutating env in place. Children run in order, branches
    /// in cloned environments, and returns are reported through ctx.Flow. Each call first spends
    /// budget for the scope, so deep or long programs stop early once TakeBudget refuses.
    /// Non-object nodes (nulls, holes) are ignored.
    /// </summary>
    private void ExecuteNode(JsonElement node, Env env, ExecContext ctx) {
        if (!TakeBudget(ctx.ScopeName)) return;
        if (node.ValueKind != JsonValueKind.Object) return;
        switch (TypeOf(node)) {
            case "Program":
            case "BlockStatement":
                // Children run in order against the same env, so a declaration in an earlier
                // statement is visible to later ones.
                List<JsonElement> list = GetArray(node, "body");
                for (int i = 0; i < list.Count; i++) {
                    JsonElement child = list[i];
                    // In auditor mode the selective walk treats every sibling as an
                    // earlier execution (AuditTargetFollows = false). Forward-looking
                    // constructs below MUST learn about the remaining siblings from the
                    // AST, or they guard inside branches that the audited call can
                    // never follow.
                    bool siblingsFollowTarget = ctx.StaticAudit && _staticAuditTargetCallId != null
                        && MayReachStaticAuditTarget(child, new HashSet<FunctionInfo>(ReferenceEqualityComparer<FunctionInfo>.Instance), false);
                    // Set only when the child itself cannot reach the audit target and a later
                    // sibling can. With siblings [a, b, c] where only c can reach it, a and b run
                    // with AuditTargetFollows true and c runs with false.
                    bool laterReaches = false;
                    if (ctx.StaticAudit && _staticAuditTargetCallId != null && !siblingsFollowTarget) {
                        for (int j = i + 1; j < list.Count; j++) {
                            if (MayReachStaticAuditTarget(list[j], new HashSet<FunctionInfo>(ReferenceEqualityComparer<FunctionInfo>.Instance), false)) {
                                laterReaches = true;
                                break;
                            }
                        }
                    }
                    // Each child gets its own AuditTargetFollows flag. The rest of ctx, including
                    // Flow and Returns, is shared with the block.
                    ExecuteNode(child, env, ctx with { AuditTargetFollows = laterReaches });
                    // Once the audited call has been resolved, the remaining siblings are not
                    // executed, so nothing after it can overwrite what it recorded.
                    if (_resolvedCallIds.Contains(_staticAuditTargetCallId ?? string.Empty)) break;
                    // A return in this block (seen through the shared FlowState) or an exhausted
                    // budget ends the walk of the remaining statements.
                    if (ctx.Flow?.Returned == true || _budgetExceeded) break;
                }
                break;
            case "VariableDeclaration":
                foreach (JsonElement declarator in GetArray(node, "declarations")) {
                    if (!TryGet(declarator, "id", out var id)) continue;
                    // A declarator without an initializer (`let x;`), or with a null one, binds an
                    // unknown value that is not marked as external-data dependent.
                    AValue initial = TryGet(declarator, "init", out var init) && init.ValueKind != JsonValueKind.Null
                        ? Evaluate(init, env, ctx)
                        : AValue.UnknownValue(false);
                    // Non-shared binding through env.Set, unlike loop variables, which BindPattern
                    // writes with SetShared.
                    BindPattern(id, initial, env, ctx, false);
                    // Declarations made directly at top level have every bound name recorded in
                    // _globalBindings, including names taken apart from destructuring patterns.
                    if (string.Equals(ctx.ScopeName, "<global>", StringComparison.Ordinal)) {
                        foreach (string name in CollectPatternNames(id)) {
                            _globalBindings.Add(name);
                        }
                    }
                    // Initializers other than calls, assignments and updates also go through
                    // HandleExpression after Evaluate. Those three kinds go only through Evaluate.
                    if (TryGet(declarator, "init", out var initializer) && TypeOf(initializer) != "CallExpression"
                        && TypeOf(initializer) != "AssignmentExpression" && TypeOf(initializer) != "UpdateExpression") {
                        HandleExpression(initializer, env, ctx);
                    }
                }
                break;
            case "ExpressionStatement":
                // Expression statements are handled purely for their effects; the value is
                // discarded.
                if (TryGet(node, "expression", out var expr)) HandleExpression(expr, env, ctx);
                break;
            case "IfStatement":
                if (ctx.StaticAudit && _staticAuditTargetCallId != null) {
                    // Prefer the branch that can still reach the target: evaluating both
                    // sides would let the other branch's per-file reset erase what the
                    // audited call had just added.
                    bool consequentReaches = TryGet(node, "consequent", out var consequent);
                    bool alternateReaches = TryGet(node, "alternate", out var alternate) && alternate.ValueKind != JsonValueKind.Null;
                    bool consequentTargets = consequentReaches
                        && MayReachStaticAuditTarget(consequent, new HashSet<FunctionInfo>(ReferenceEqualityComparer<FunctionInfo>.Instance), false);
                    bool alternateTargets = alternateReaches
                        && MayReachStaticAuditTarget(alternate, new HashSet<FunctionInfo>(ReferenceEqualityComparer<FunctionInfo>.Instance), false);
                    // When neither branch can reach the target, the ordinary handling further down
                    // applies.
                    if (consequentTargets || alternateTargets) {
                        if (TryGet(node, "test", out var auditedTest)) {
                            // The test is evaluated only for its effects; its truth value is
                            // ignored, because the branch is chosen by reachability.
                            Evaluate(auditedTest, env, ctx);
                        }
                        // If both branches can reach the target, the consequent wins and the
                        // alternate is not executed.
                        if (consequentTargets && consequentReaches) {
                            Env branchEnv = CloneForControlFlow(env, consequent);
                            FlowState branchFlow = new FlowState();
                            ExecuteNode(consequent, branchEnv, ctx with { Flow = branchFlow });
                            // The chosen branch ran in a clone; its result replaces env outright
                            // rather than being merged with the untaken side.
                            env.CopyFrom(branchEnv);
                            if (ctx.Flow != null && branchFlow.Returned) ctx.Flow.Returned = true;
                        } else if (alternateTargets && alternateReaches) {
                            Env branchEnv = CloneForControlFlow(env, alternate);
                            FlowState branchFlow = new FlowState();
                            ExecuteNode(alternate, branchEnv, ctx with { Flow = branchFlow });
                            env.CopyFrom(branchEnv);
                            if (ctx.Flow != null && branchFlow.Returned) ctx.Flow.Returned = true;
                        }
                        break;
                    }
                }
                // Reached when no branch of this if can reach the target itself, but some later
                // statement in the enclosing block can.
                if (ctx.StaticAudit && _staticAuditTargetCallId != null && ctx.AuditTargetFollows) {
                    // A later sibling can still reach the audited call: walk both sides as
                    // followed by it and keep the environment of every side that falls through.
                    if (TryGet(node, "test", out var adoptTest)) Evaluate(adoptTest, env, ctx);
                    // A missing branch gets a shared clone of env, so an if without else still
                    // merges with the unchanged fall-through state.
                    Env consequentEnvA = TryGet(node, "consequent", out var consequentA) ? CloneForControlFlow(env, consequentA) : env.CloneShared();
                    Env alternateEnvA = TryGet(node, "alternate", out var alternateA) && alternateA.ValueKind != JsonValueKind.Null ? CloneForControlFlow(env, alternateA) : env.CloneShared();
                    FlowState consequentFlowA = new FlowState();
                    FlowState alternateFlowA = new FlowState();
                    if (TryGet(node, "consequent", out var consequentA2)) {
                        ExecuteNode(consequentA2, consequentEnvA, ctx with { Flow = consequentFlowA, AuditTargetFollows = true });
                    }
                    if (TryGet(node, "alternate", out var alternateA2) && alternateA2.ValueKind != JsonValueKind.Null) {
                        ExecuteNode(alternateA2, alternateEnvA, ctx with { Flow = alternateFlowA, AuditTargetFollows = true });
                    }
                    // A branch that returned cannot precede the later audited call, so its
                    // environment is dropped. If both sides fall through they are merged. If only
                    // one does, it is copied. If both return, the enclosing flow is marked as
                    // returned.
                    if (!consequentFlowA.Returned && !alternateFlowA.Returned) env.Merge(consequentEnvA, alternateEnvA);
                    else if (!consequentFlowA.Returned) env.CopyFrom(consequentEnvA);
                    else if (!alternateFlowA.Returned) env.CopyFrom(alternateEnvA);
                    else if (ctx.Flow != null) ctx.Flow.Returned = true;
                    break;
                }
                // A known condition evaluates only its branch.
                TruthValue testTruth = TryGet(node, "test", out var ifTest)
                    ? EvaluateCondition(ifTest, env, ctx) : TruthValue.Unknown;
                // A condition known to be true runs the consequent directly in env, with no clone
                // or merge. So `if (true) x = 1;` leaves x exactly 1.
                if (testTruth == TruthValue.True) {
                    if (!TryGet(node, "consequent", out var takenBranch)) break;
                    ExecuteNode(takenBranch, env, ctx);
                    break;
                }
                if (testTruth == TruthValue.False) {
                    // A known-false condition with no else branch does nothing.
                    if (!TryGet(node, "alternate", out var takenAlternate) || takenAlternate.ValueKind == JsonValueKind.Null) break;
                    ExecuteNode(takenAlternate, env, ctx);
                    break;
                }
                // Unknown condition: both branches run in separate clones and are merged back,
                // whether or not either returned.
                Env consequentEnv = TryGet(node, "consequent", out var consequent2) ? CloneForControlFlow(env, consequent2) : env.CloneShared();
                Env alternateEnv = TryGet(node, "alternate", out var alternate2) && alternate2.ValueKind != JsonValueKind.Null ? CloneForControlFlow(env, alternate2) : env.CloneShared();
                FlowState consequentFlow = new FlowState();
                FlowState alternateFlow = new FlowState();
                ExecContext consequentCtx = ctx with { Flow = consequentFlow };
                ExecContext alternateCtx = ctx with { Flow = alternateFlow };
                if (TryGet(node, "consequent", out var consequentNode)) ExecuteNode(consequentNode, consequentEnv, consequentCtx);
                bool hasAlternate = TryGet(node, "alternate", out var alternateNode) && alternateNode.ValueKind != JsonValueKind.Null;
                if (hasAlternate) ExecuteNode(alternateNode, alternateEnv, alternateCtx);
                env.Merge(consequentEnv, alternateEnv);
                // The enclosing flow counts as returned only when an else exists and both sides
                // return. An if without else may always fall through.
                if (ctx.Flow != null && consequentFlow.Returned && hasAlternate && alternateFlow.Returned) ctx.Flow.Returned = true;
                break;
            case "TryStatement":
                // A try with only a finally has no handler. Then its block gets no extra
                // OptionalDepth, and only the try flow decides the return.
                bool hasCatch = TryGet(node, "handler", out var handler) && handler.ValueKind != JsonValueKind.Null;
                FlowState tryFlow = new FlowState();
                FlowState catchFlow = new FlowState();
                // With a catch, the try block runs one OptionalDepth deeper than the caller. The
                // catch body runs at the caller's depth.
                ExecContext tryCtx = ctx with { OptionalDepth = ctx.OptionalDepth + (hasCatch ? 1 : 0), Flow = tryFlow };
                ExecContext catchCtx = ctx with { Flow = catchFlow };
                // Try and catch each start from a clone of the pre-try env: the catch does not see
                // the try block's partial effects. The two are merged afterwards.
                Env tryEnv = TryGet(node, "block", out var tryBlock) ? CloneForControlFlow(env, tryBlock) : env.CloneShared();
                Env catchEnv = hasCatch && TryGet(handler, "body", out var catchBlock) ? CloneForControlFlow(env, catchBlock) : env.CloneShared();
                if (TryGet(node, "block", out var tryElement)) ExecuteNode(tryElement, tryEnv, tryCtx);
                if (hasCatch && TryGet(handler, "body", out var catchElement)) ExecuteNode(catchElement, catchEnv, catchCtx);
                env.Merge(tryEnv, catchEnv);
                bool allHandlersReturn = hasCatch ? tryFlow.Returned && catchFlow.Returned : tryFlow.Returned;
                FlowState finalizerFlow = new FlowState();
                // The finally block runs once, directly in the merged env, with its own FlowState.
                if (TryGet(node, "finalizer", out var finalizer) && finalizer.ValueKind != JsonValueKind.Null) ExecuteNode(finalizer, env, ctx with { Flow = finalizerFlow });
                // The statement counts as returned if the finalizer returns, or every path through
                // try and catch returned.
                if (ctx.Flow != null && (finalizerFlow.Returned || allHandlersReturn)) ctx.Flow.Returned = true;
                break;
            case "ForStatement":
                ExecuteFor(node, env, ctx);
                break;
            case "ForOfStatement":
                ExecuteForOf(node, env, ctx);
                break;
            case "ForInStatement":
                ExecuteForIn(node, env, ctx);
                break;
            case "WhileStatement":
            case "DoWhileStatement":
                // A loop body executes 0..N times: its effects are never guaranteed, so
                // every assignment must stay inside a maybe scope.
                if (!TryGet(node, "body", out var loopBody)) break;
                // The body runs exactly once in a clone with a fresh FlowState, so a return inside
                // the loop never marks the enclosing flow as returned. The test expression is not
                // evaluated.
                ExecuteNode(loopBody, CloneForControlFlow(env, loopBody), ctx with { Flow = new FlowState() });
                break;
            case "SwitchStatement":
                // case bodies are forward chains: the scrutinee matched exactly one case
                // before any later case body ran, so earlier bodies never see later ones
                foreach (JsonElement caseElement in GetArray(node, "cases")) {
                    // Each case gets a fresh FlowState and a clone of the pre-switch env. A return
                    // stops only that case's statements and is not passed to ctx.Flow. Case test
                    // expressions and the discriminant are not evaluated here.
                    FlowState caseFlow = new FlowState();
                    ExecContext caseCtx = ctx with { Flow = caseFlow };
                    Env caseEnv = CloneForControlFlow(env, caseElement);
                    foreach (JsonElement statement in GetArray(caseElement, "consequent")) {
                        ExecuteNode(statement, caseEnv, caseCtx);
                        if (caseFlow.Returned) break;
                        if (_budgetExceeded) break;
                    }
                }
                break;
            case "ReturnStatement":
                // A bare `return;` adds nothing to ctx.Returns but still marks the flow as
                // returned.
                if (ctx.Returns != null && TryGet(node, "argument", out var arg) && arg.ValueKind != JsonValueKind.Null) {
                    ctx.Returns.Add(Evaluate(arg, env, ctx));
                }
                if (ctx.Flow != null) ctx.Flow.Returned = true;
                break;
            case "LabeledStatement":
                // A label prefixes a statement and transfers no control itself:
                // `loop: for (… of …) { arr[+n] = …; }` is an ordinary loop.
                if (TryGet(node, "body", out var labeled)) ExecuteNode(labeled, env, ctx);
                break;
            // Any other statement: every child node is handled as an expression.
            default:
                // Only object-valued properties and object items of array-valued properties are
                // visited. The string type field and other scalars are skipped. A throw
                // statement's argument is thus handled as an expression.
                foreach (JsonProperty property in node.EnumerateObject()) {
                    if (property.Value.ValueKind == JsonValueKind.Object) HandleExpression(property.Value, env, ctx);
                    else if (property.Value.ValueKind == JsonValueKind.Array) {
                        foreach (JsonElement item in property.Value.EnumerateArray()) if (item.ValueKind == JsonValueKind.Object) HandleExpression(item, env, ctx);
                    }
                }
                break;
            // Function declarations run nothing at the point where they appear.
            case "FunctionDeclaration":
                break;
        }
    }

    /// <summary>
    /// Handles a classic for loop. init runs in a clone of env, which all iterations share and
    /// which is copied back into env at the end. The update clause is never evaluated. For a
    /// recognised `i &lt; arr.length` loop the index is assigned directly on each pass; otherwise
    /// the body runs once.
    /// </summary>
    private void ExecuteFor(JsonElement node, Env env, ExecContext ctx) {
        Env baseEnv = TryGet(node, "body", out var body) ? CloneForControlFlow(env, body) : env.CloneShared();
        if (TryGet(node, "init", out var init) && init.ValueKind != JsonValueKind.Null) {
            if (TypeOf(init) == "VariableDeclaration") ExecuteNode(init, baseEnv, ctx); else HandleExpression(init, baseEnv, ctx);
        }
        if (TryDetectIndexedArrayLoop(node, baseEnv, out string indexName, out int count)) {
            // The count is capped by _maxLoopItems, so a 10,000-element array with a cap of 100
            // runs indices below 100 only.
            count = Math.Min(count, _maxLoopItems);
            int start = 0;
            AValue initialIndex = baseEnv.Get(indexName);
            // The start comes from the index's value after init, when that value is a single known
            // string. With `let i = 1` over a five-element array, the body runs for i = 1, 2, 3,
            // 4. An unparsable value leaves start at 0, because int.TryParse writes 0 on failure.
            if (!initialIndex.Unknown && initialIndex.Strings.Count == 1) int.TryParse(initialIndex.Strings.First(), out start);
            for (int i = start; i < count; i++) {
                baseEnv.Set(indexName, AValue.FromNumber(i.ToString(CultureInfo.InvariantCulture)));
                if (TryGet(node, "body", out var loopBody)) ExecuteNode(loopBody, baseEnv, ctx);
                // Both the caller's Returned flag and the global budget end the iteration early.
                // The environment reached so far is still copied back.
                if (ctx.Flow?.Returned == true) break;
                if (_budgetExceeded) break;
            }
        } else if (TryGet(node, "body", out var bodyNode)) {
            ExecuteNode(bodyNode, baseEnv, ctx);
        }
        env.CopyFrom(baseEnv);
    }

    /// <summary>
    /// Recognises only a test shaped `identifier &lt;binary operator&gt; identifier.length`, where
    /// the array identifier holds a known array in env. count is then that array's element count.
    /// Any other shape, a computed `.length`, or an unknown array returns false with indexName left
    /// empty.
    /// </summary>
    private bool TryDetectIndexedArrayLoop(JsonElement node, Env env, out string indexName, out int count) {
        indexName = string.Empty;
        count = 0;
        if (!TryGet(node, "test", out var test) || TypeOf(test) != "BinaryExpression") return false;
        if (!TryGet(test, "left", out var left) || TypeOf(left) != "Identifier" || !TryString(left, "name", out indexName)) return false;
        if (!TryGet(test, "right", out var right) || TypeOf(right) != "MemberExpression") return false;
        if (!TryGet(right, "object", out var objectNode) || TypeOf(objectNode) != "Identifier" || !TryString(objectNode, "name", out string arrayName)) return false;
        if (!TryGet(right, "property", out var property) || TypeOf(property) != "Identifier" || !TryString(property, "name", out string propertyName) || propertyName != "length") return false;
        AValue arr = env.Get(arrayName);
        if (arr.Array == null || arr.Unknown) return false;
        count = arr.Array.Count;
        return true;
    }

    /// <summary>
    /// Evaluates the iterable once, then binds each known element to the loop pattern in a shared
    /// clone of env and runs the body per element, up to _maxLoopItems. The clone is copied back
    /// into env afterwards.
    /// </summary>
    private void ExecuteForOf(JsonElement node, Env env, ExecContext ctx) {
        if (!TryGet(node, "right", out var rightNode) || !TryGet(node, "left", out var leftNode) || !TryGet(node, "body", out var bodyNode)) return;
        AValue collection = Evaluate(rightNode, env, ctx);
        // An unknown or empty collection still runs the body once, in a clone with a fresh
        // FlowState, so a return inside it does not end the enclosing function.
        if (collection.Array == null || collection.Array.Count == 0) { ExecuteNode(bodyNode, CloneForControlFlow(env, bodyNode), ctx with { Flow = new FlowState() }); return; }
        // An unrecognised left side also runs the body once, but with the caller's ctx, so a
        // return inside it does reach ctx.Flow.
        if (!TryGetLoopPattern(leftNode, out var pattern)) { ExecuteNode(bodyNode, CloneForControlFlow(env, bodyNode), ctx); return; }
        Env baseEnv = CloneForControlFlow(env, bodyNode);
        foreach (AValue item in collection.Array.Take(_maxLoopItems)) {
            // shared=true writes the loop variable through SetShared on every iteration, replacing
            // the previous element's value.
            BindPattern(pattern, item, baseEnv, ctx, true);
            ExecuteNode(bodyNode, baseEnv, ctx);
            if (_budgetExceeded || ctx.Flow?.Returned == true) break;
        }
        env.CopyFrom(baseEnv);
    }

    private void ExecuteForIn(JsonElement node, Env env, ExecContext ctx) {
        if (!TryGet(node, "right", out var rightNode) || !TryGet(node, "left", out var leftNode) || !TryGet(node, "body", out var bodyNode)) return;
        // Iterates the object's known keys as string values. `for (k in { a: 1, b: 2 })` runs the
        // body with k = "a", then "b". The keys are capped by _maxLoopItems.
        List<string> keys = Evaluate(rightNode, env, ctx).GetKnownObjectKeys().Take(_maxLoopItems).ToList();
        // With no known keys, or an unrecognised left side, the body runs once in a clone with its
        // own FlowState.
        if (!TryGetLoopPattern(leftNode, out var pattern) || keys.Count == 0) { ExecuteNode(bodyNode, CloneForControlFlow(env, bodyNode), ctx with { Flow = new FlowState() }); return; }
        Env baseEnv = CloneForControlFlow(env, bodyNode);
        foreach (string key in keys) {
            BindPattern(pattern, AValue.FromString(key), baseEnv, ctx, true);
            ExecuteNode(bodyNode, baseEnv, ctx);
            if (_budgetExceeded || ctx.Flow?.Returned == true) break;
        }
        env.CopyFrom(baseEnv);
    }

    /// <summary>
    /// Extracts the binding target of a for-of or for-in left side. A plain identifier or pattern
    /// is used as is. For `const [a, b] of …` the first declarator's id is used. Anything else,
    /// such as a member expression, returns false.
    /// </summary>
    private static bool TryGetLoopPattern(JsonElement left, out JsonElement pattern) {
        string type = TypeOf(left);
        if (type == "Identifier" || type == "ArrayPattern" || type == "ObjectPattern") { pattern = left; return true; }
        if (TypeOf(left) == "VariableDeclaration") {
            JsonElement declaration = GetArray(left, "declarations").FirstOrDefault();
            if (declaration.ValueKind == JsonValueKind.Object && TryGet(declaration, "id", out pattern)) return true;
        }
        pattern = default;
        return false;
    }

    /// <summary>
    /// Destructures value into the names of an ESTree pattern, recursing into nested patterns.
    /// shared selects SetShared, used by loops, over Set. Parts that cannot be located in value are
    /// bound as unknown, keeping value's ExternalDataDependent flag.
    /// </summary>
    private void BindPattern(JsonElement pattern, AValue value, Env env, ExecContext ctx, bool shared) {
        switch (TypeOf(pattern)) {
            case "Identifier":
                if (TryString(pattern, "name", out string name)) {
                    if (shared) env.SetShared(name, value); else env.Set(name, value);
                }
                break;
            case "AssignmentPattern":
                if (TryGet(pattern, "left", out var left)) {
                    AValue assigned = value;
                    // A default applies only when the incoming value is purely unknown. In `{ x =
                    // 3 } = {}` the missing key produces an unknown, so the default 3 is evaluated
                    // in env and bound to x.
                    if (value.IsOnlyUnknown && TryGet(pattern, "right", out var fallbackNode)) assigned = Evaluate(fallbackNode, env, ctx);
                    BindPattern(left, assigned, env, ctx, shared);
                }
                break;
            case "RestElement":
                if (TryGet(pattern, "argument", out var rest)) BindPattern(rest, value, env, ctx, shared);
                break;
            case "ArrayPattern":
                List<JsonElement> elements = GetArray(pattern, "elements");
                for (int i = 0; i < elements.Count; i++) {
                    JsonElement element = elements[i];
                    // Holes such as `[, b]` are skipped, but the index still advances, so b takes
                    // element 1.
                    if (element.ValueKind == JsonValueKind.Null) continue;
                    AValue childValue = value.Array != null && i < value.Array.Count ? value.Array[i] : AValue.UnknownValue(value.ExternalDataDependent);
                    // A rest element takes the tail from its own position. `[a, ...rest]` over [1,
                    // 2, 3] binds a = 1 and rest = [2, 3]. If value's array is absent or value is
                    // unknown, rest is unknown.
                    if (TypeOf(element) == "RestElement") childValue = value.Array != null && !value.Unknown ? AValue.FromArray(value.Array.Skip(i).ToList()) : AValue.UnknownValue(value.ExternalDataDependent);
                    BindPattern(element, childValue, env, ctx, shared);
                }
                break;
            case "ObjectPattern":
                foreach (JsonElement propertyElement in GetArray(pattern, "properties")) {
                    if (TypeOf(propertyElement) == "RestElement") {
                        // Object rest collects no known properties and is always bound as unknown.
                        if (TryGet(propertyElement, "argument", out var restArg)) BindPattern(restArg, AValue.UnknownValue(value.ExternalDataDependent), env, ctx, shared);
                        continue;
                    }
                    if (TypeOf(propertyElement) != "Property" || !TryGet(propertyElement, "value", out var valueElement)) continue;
                    string key = string.Empty;
                    if (TryGet(propertyElement, "key", out var keyElement)) {
                        // Keys come from identifier names or from string or number literals. A
                        // numeric key uses the literal's raw JSON text, so `{ 1: a }` looks up
                        // "1". Any other key shape leaves key empty, which binds unknown.
                        if (TypeOf(keyElement) == "Identifier" && TryString(keyElement, "name", out string identifierKey)) key = identifierKey;
                        else if (TypeOf(keyElement) == "Literal" && TryGet(keyElement, "value", out var literalKey)) {
                            if (literalKey.ValueKind == JsonValueKind.String) key = literalKey.GetString() ?? string.Empty;
                            else if (literalKey.ValueKind == JsonValueKind.Number) key = literalKey.GetRawText();
                        }
                    }
                    AValue propertyValue = !string.IsNullOrEmpty(key) && value.Object != null && value.Object.TryGetValue(key, out AValue foundValue)
                        ? foundValue : AValue.UnknownValue(value.ExternalDataDependent);
                    BindPattern(valueElement, propertyValue, env, ctx, shared);
                }
                break;
        }
    }

    /// <summary>
    /// Lazily yields every name a pattern would bind, in source order, ignoring defaults. `{ a, b:
    /// [c, ...d] }` yields a, c, d. Used to record top-level names in _globalBindings.
    /// </summary>
    private static IEnumerable<string> CollectPatternNames(JsonElement pattern) {
        switch (TypeOf(pattern)) {
            case "Identifier": if (TryString(pattern, "name", out string name)) yield return name; break;
            case "AssignmentPattern": if (TryGet(pattern, "left", out var left)) foreach (string item in CollectPatternNames(left)) yield return item; break;
            case "RestElement": if (TryGet(pattern, "argument", out var rest)) foreach (string item in CollectPatternNames(rest)) yield return item; break;
            case "ArrayPattern":
                foreach (JsonElement element in GetArray(pattern, "elements")) if (element.ValueKind != JsonValueKind.Null) foreach (string item in CollectPatternNames(element)) yield return item;
                break;
            case "ObjectPattern":
                foreach (JsonElement property in GetArray(pattern, "properties")) {
                    if (TypeOf(property) == "RestElement" && TryGet(property, "argument", out var restArg)) { foreach (string item in CollectPatternNames(restArg)) yield return item; continue; }
                    if (TryGet(property, "value", out var value)) foreach (string item in CollectPatternNames(value)) yield return item;
                }
                break;
        }
    }

    /// <summary>
    /// The right side is evaluated before the left side is read, and compound operators combine the
    /// current left value with it. The result is written back through AssignLValue and also
    /// returned as the expression's value. A missing operator field is treated as plain `=`.
    /// </summary>
    private AValue EvaluateAssignmentExpression(JsonElement expr, Env env, ExecContext ctx) {
        if (!TryGet(expr, "left", out var left) || !TryGet(expr, "right", out var right)) return AValue.UnknownValue(false);
        AValue rightValue = Evaluate(right, env, ctx);
        string op = TryString(expr, "operator", out string parsedOp) ? parsedOp : "=";
        AValue result = rightValue;
        if (op != "=") {
            AValue current = ReadLValue(left, env, ctx);
            result = ApplyAssignmentOperator(op, current, rightValue);
        }
        AssignLValue(left, result, env, ctx);
        return result;
    }

    private AValue EvaluateUpdateExpression(JsonElement expr, Env env, ExecContext ctx) {
        if (!TryGet(expr, "argument", out var argument)) return AValue.UnknownValue(false);
        // For `x++` with x = 2, current is 2, updated is 3 and 3 is stored. The postfix form
        // returns 2 as read, without numeric conversion; the prefix form returns 3.
        AValue current = ReadLValue(argument, env, ctx);
        double delta = TryString(expr, "operator", out string op) && op == "--" ? -1 : 1;
        AValue updated = ApplyNumericDelta(current, delta);
        AssignLValue(argument, updated, env, ctx);
        bool prefix = TryGet(expr, "prefix", out var prefixNode) && prefixNode.ValueKind == JsonValueKind.True;
        return prefix ? updated : current;
    }

    /// <summary>
    /// Only identifiers and member expressions are readable targets; any other target reads as a
    /// non-dependent unknown.
    /// </summary>
    private AValue ReadLValue(JsonElement left, Env env, ExecContext ctx) {
        if (TypeOf(left) == "Identifier" && TryString(left, "name", out string name)) return env.Get(name);
        if (TypeOf(left) == "MemberExpression") return EvaluateMember(left, env, ctx);
        return AValue.UnknownValue(false);
    }

    /// <summary>
    /// Identifier targets use env.Set. Member targets go through TryAssignMember. Any other target
    /// is silently ignored.
    /// </summary>
    private void AssignLValue(JsonElement left, AValue value, Env env, ExecContext ctx) {
        if (TypeOf(left) == "Identifier" && TryString(left, "name", out string name)) { env.Set(name, value); return; }
        if (TypeOf(left) == "MemberExpression") TryAssignMember(left, value, env, ctx);
    }

    /// <summary>
    /// Computes the value a compound assignment stores. The result is external-data dependent if
    /// either operand is, except where a logical operator with a known left truth value returns a
    /// clone of one side unchanged.
    /// </summary>
    private static AValue ApplyAssignmentOperator(string op, AValue left, AValue right) {
        bool dependent = left.ExternalDataDependent || right.ExternalDataDependent;
        if (op == "+=") return ApplyJsAddition(left, right).WithExternalDataDependency(dependent);
        Func<double, double, double> arithmetic = op switch {
            "-=" => static (a, b) => a - b,
            "*=" => static (a, b) => a * b,
            "/=" => static (a, b) => a / b,
            "%=" => static (a, b) => b == 0 ? double.NaN : a % b,
            "**=" => static (a, b) => Math.Pow(a, b),
            _ => null
        };
        // When numeric evaluation fails for an arithmetic operator, control falls through the
        // logical check to the unknown result below.
        if (arithmetic != null && TryApplyNumericBinary(left, right, arithmetic, out AValue arithmeticResult)) return arithmeticResult.WithExternalDataDependency(dependent);
        if (op is "&&=" or "||=" or "??=") {
            TruthValue truth = TruthFromValue(left);
            // Logical assignment with a known left truth value short-circuits. `a &&= b` with a
            // falsy a keeps a, with a truthy a takes b; `||=` mirrors that. `??=` is never decided
            // here and always takes the union path.
            if (op == "&&=" && truth == TruthValue.False) return left.Clone();
            if (op == "&&=" && truth == TruthValue.True) return right.Clone();
            if (op == "||=" && truth == TruthValue.True) return left.Clone();
            if (op == "||=" && truth == TruthValue.False) return right.Clone();
            // With unknown truth, either side may be stored, so the result is the union of both
            // value sets.
            AValue ambiguous = left.Clone();
            ambiguous.UnionWith(right);
            return ambiguous.WithExternalDataDependency(dependent);
        }
        return AValue.UnknownValue(dependent);
    }

    /// <summary>
    /// Adds delta to every known numeric candidate of value. Candidates {"1", "5"} under `++`
    /// become {"2", "6"}. A single candidate that does not parse as a number makes the whole result
    /// unknown rather than partial.
    /// </summary>
    private static AValue ApplyNumericDelta(AValue value, double delta) {
        AValue numeric = ToJsNumericValue(value);
        AValue result = AValue.Empty().WithExternalDataDependency(value.ExternalDataDependent);
        if (numeric.Unknown || numeric.Strings.Count == 0) return AValue.UnknownValue(value.ExternalDataDependent);
        foreach (string input in numeric.Strings) {
            if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return AValue.UnknownValue(value.ExternalDataDependent);
            result.UnionWith(AValue.FromNumber(FormatJsNumber(parsed + delta)));
        }
        // Results are formatted with FormatJsNumber, so they are written as JavaScript prints
        // them. An empty union is reported as unknown, keeping the input's dependency flag.
        return result.IsEmpty ? AValue.UnknownValue(value.ExternalDataDependent) : result;
    }
}
}
