/*
 * Scans a C# compilation for uses of APIs outside a configured policy and returns sorted,
 * deduplicated diagnostic strings of the form "path(line,col): scan: rule: symbol". Each syntax
 * tree gets two passes. A token pass flags unsafe-code keywords. A node pass resolves every
 * expression and attribute, plus the members that foreach, await, using, deconstruction,
 * conversions and collection initializers call without naming them. Every resolved symbol goes to
 * one ScanState. ScanState caches canonical names and applies the denied, capability and allowlist
 * rules, then recurses into containing types, element types and type arguments.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObteVio.ScriptHost.Compile;

public static class ApiScanner
{
    /// <summary>
    /// Uses the shared ApiAllowlist.Policy; the internal overload lets a caller supply another
    /// policy.
    /// </summary>
    public static IReadOnlyList<string> Scan(Compilation compilation, IReadOnlyList<string> capabilities, CancellationToken cancellationToken = default) => Scan(compilation, capabilities, ApiAllowlist.Policy, cancellationToken);

    internal static IReadOnlyList<string> Scan(Compilation compilation, IReadOnlyList<string> capabilities, ApiPolicy policy, CancellationToken cancellationToken = default)
    {
        // A policy that failed to load yields one finding instead of scanning, so the caller never
        // gets an empty, passing result from a broken policy.
        if (policy.Error != null) return new[] { "scan: policy unavailable: " + policy.Error };
        var state = new ScanState(compilation, capabilities, policy);
        // Ordinal SortedSet both drops the repeated messages that several checks can raise for the
        // same node and gives a stable order.
        var findings = new SortedSet<string>(StringComparer.Ordinal);
        // Any capability starting with "files.read:" or "files.write:" unlocks IToolFiles,
        // whatever follows the colon.
        var files = capabilities.Any(c => c.StartsWith("files.read:", StringComparison.Ordinal) || c.StartsWith("files.write:", StringComparison.Ordinal));
        var http = capabilities.Any(c => c.StartsWith("net.http:", StringComparison.Ordinal));
        foreach (var tree in compilation.SyntaxTrees) {
            var model = compilation.GetSemanticModel(tree);
            var root = tree.GetRoot(cancellationToken);
            foreach (var token in root.DescendantTokens())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // These keywords are matched as tokens, so they are flagged even where no symbol
                // binds.
                if (token.IsKind(SyntaxKind.UnsafeKeyword) || token.IsKind(SyntaxKind.StackAllocKeyword) || token.IsKind(SyntaxKind.FixedKeyword) || token.IsKind(SyntaxKind.ExternKeyword)) Add(findings, token.GetLocation(), "forbidden syntax", token.ValueText);
            }
            foreach (var node in root.DescendantNodesAndSelf())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (node is PointerTypeSyntax) Add(findings, node.GetLocation(), "pointer type", node.ToString());
                if (node is DestructorDeclarationSyntax) Add(findings, node.GetLocation(), "forbidden syntax", "finalizer");
                // Only += and -= whose left side binds to an event count as subscriptions; numeric
                // compound assignments bind to other symbols.
                if (node is AssignmentExpressionSyntax assignment && (assignment.IsKind(SyntaxKind.AddAssignmentExpression) || assignment.IsKind(SyntaxKind.SubtractAssignmentExpression)) && model.GetSymbolInfo(assignment.Left, cancellationToken).Symbol is IEventSymbol eventSymbol) Add(findings, assignment.GetLocation(), "event subscription", eventSymbol.ToDisplayString());
                // Enumeration members are called implicitly and never appear as syntax, so they
                // are taken from ForEachStatementInfo; members that don't apply come back null and
                // Check ignores null.
                if (node is CommonForEachStatementSyntax loop) { var info = model.GetForEachStatementInfo(loop); Check(info.GetEnumeratorMethod); Check(info.MoveNextMethod); Check(info.CurrentProperty); Check(info.DisposeMethod);
                    if (loop is ForEachVariableStatementSyntax deconstruction) CheckDeconstruction(model.GetDeconstructionInfo(deconstruction), Check); }
                if (node is AwaitExpressionSyntax await) { var info = model.GetAwaitExpressionInfo(await); Check(info.GetAwaiterMethod); Check(info.IsCompletedProperty); Check(info.GetResultMethod); }
                if (node is UsingStatementSyntax usingStatement) { if (usingStatement.Expression != null) CheckDispose(model.GetTypeInfo(usingStatement.Expression, cancellationToken).Type, compilation, Check);
                    if (usingStatement.Declaration != null) foreach (var variable in usingStatement.Declaration.Variables) CheckDispose((model.GetDeclaredSymbol(variable, cancellationToken) as ILocalSymbol)?.Type, compilation, Check); }
                // RawKind 0 means the using keyword token is absent, so only "using var x = ..."
                // declarations reach the dispose check.
                if (node is LocalDeclarationStatementSyntax { UsingKeyword.RawKind: not 0 } declaration) foreach (var variable in declaration.Declaration.Variables) CheckDispose((model.GetDeclaredSymbol(variable, cancellationToken) as ILocalSymbol)?.Type, compilation, Check);
                // On a plain assignment that is not a deconstruction, the info has a null Method
                // and a default Nested, so nothing is checked.
                if (node is AssignmentExpressionSyntax deconstructionAssignment && deconstructionAssignment.IsKind(SyntaxKind.SimpleAssignmentExpression)) CheckDeconstruction(model.GetDeconstructionInfo(deconstructionAssignment), Check);
                if (node is ExpressionSyntax expression) { var conversion = model.GetConversion(expression, cancellationToken); if (conversion.IsUserDefined) Check(conversion.MethodSymbol);
                    var initializer = expression.Parent as InitializerExpressionSyntax;
                    // For an element such as 1 in new List<int> { 1 }, this resolves the Add
                    // method the initializer calls implicitly.
                    if (initializer is { RawKind: (int)SyntaxKind.CollectionInitializerExpression })
                    {
                        var collection = model.GetCollectionInitializerSymbolInfo(expression, cancellationToken);
                        Check(collection.Symbol);
                        foreach (var candidate in collection.CandidateSymbols) Check(candidate);
                    }
                }
                if (node is ExpressionSyntax or AttributeSyntax) {
                    var info = model.GetSymbolInfo(node, cancellationToken);
                    // When binding fails, the name is rebuilt from syntax so denied and
                    // host-internal namespaces are still caught. For example, unresolved
                    // System.IO.Foo becomes "System.IO.Foo", which DeniedNamespaceName also tests
                    // as "System.IO" and "System".
                    if (info.Symbol == null || info.Symbol is IErrorTypeSymbol) { var qualified = NamespaceQualifiedName(node, model, cancellationToken); if (qualified != null && state.DeniedNamespaceName(qualified)) Add(findings, node.GetLocation(), "denied namespace", qualified); if (qualified != null && policy.DeniedTypes.Contains(qualified)) Add(findings, node.GetLocation(), "denied type", qualified); if (IsHostName(qualified) && !ApiAllowlist.ToolFacingTypes.Contains(qualified)) Add(findings, node.GetLocation(), "host internal", qualified); }
                    // A host namespace used only as the qualifier of a longer name is skipped
                    // here; the qualified name's own node is checked when the loop reaches it.
                    if (info.Symbol is INamespaceSymbol namespaceSymbol && IsHostName(namespaceSymbol.ToDisplayString()) && (node.Parent is QualifiedNameSyntax || node.Parent is AliasQualifiedNameSyntax || node.Parent is MemberAccessExpressionSyntax)) continue;
                    state.Check(info.Symbol, node.GetLocation(), findings, files, http);
                    foreach (var symbol in info.CandidateSymbols) state.Check(symbol, node.GetLocation(), findings, files, http);
                    // Checking the type and converted type catches types that never appear in
                    // source, such as those of var locals or lambdas converted to delegates.
                    if (node is ExpressionSyntax) { var type = model.GetTypeInfo(node, cancellationToken); state.Check(type.Type, node.GetLocation(), findings, files, http); state.Check(type.ConvertedType, node.GetLocation(), findings, files, http); }
                }
                // Declared inside the loop body, so each call reports at the current node's
                // location.
                void Check(ISymbol symbol) => state.Check(symbol, node.GetLocation(), findings, files, http);
            }
        }
        return findings.ToArray();
    }
    /// <summary>
    /// Nested holds the infos for inner tuples such as (a, (b, c)) and is default when there are
    /// none, so the IsDefault test guards the recursion.
    /// </summary>
    private static void CheckDeconstruction(DeconstructionInfo info, Action<ISymbol> check) { check(info.Method); if (!info.Nested.IsDefault) foreach (var nested in info.Nested) CheckDeconstruction(nested, check); }
    /// <summary>
    /// The checked method depends on the type. It is the type's implementation of
    /// IDisposable.Dispose if one is found, else the interface method if the type is or extends
    /// IDisposable. Otherwise it is any parameterless instance Dispose, which pattern-based
    /// disposal can call.
    /// </summary>
    private static void CheckDispose(ITypeSymbol? type, Compilation compilation, Action<ISymbol> check) { var disposable = compilation.GetTypeByMetadataName("System.IDisposable"); var dispose = disposable?.GetMembers("Dispose").OfType<IMethodSymbol>().FirstOrDefault(); if (type == null || dispose == null) return;
        var implementation = type.FindImplementationForInterfaceMember(dispose); if (implementation != null) check(implementation);
        else if (SymbolEqualityComparer.Default.Equals(type, disposable) || type.AllInterfaces.Contains(disposable, SymbolEqualityComparer.Default)) check(dispose);
        else foreach (var method in type.GetMembers("Dispose").OfType<IMethodSymbol>()) if (!method.IsStatic && method.Parameters.Length == 0) check(method); }

    private static string? NamespaceQualifiedName(SyntaxNode node, SemanticModel model, CancellationToken token) {
        // Aliases are followed so that an alias to a namespace yields the namespace name.
        var symbol = model.GetSymbolInfo(node, token).Symbol; if (symbol is IAliasSymbol alias) symbol = alias.Target;
        if (symbol is INamespaceSymbol binding) return binding.ToDisplayString();
        // A symbol that resolves to something other than a namespace returns null, so prefixes are
        // built only from namespace chains.
        if (symbol != null && symbol is not IErrorTypeSymbol) return null;
        SyntaxNode left; SimpleNameSyntax right;
        if (node is QualifiedNameSyntax qualified) { left = qualified.Left; right = qualified.Right; }
        else if (node is MemberAccessExpressionSyntax access) { left = access.Expression; right = access.Name; }
        else return null;
        var prefix = NamespaceQualifiedName(left, model, token);
        // The right-hand identifier is appended only when the left side resolved to a namespace
        // chain, so any break in the chain yields null.
        return prefix == null ? null : prefix + "." + right.Identifier.ValueText;
    }
    /// <summary>
    /// The dot in the prefix test keeps names such as "ObteVio.ScriptHostX" from matching.
    /// </summary>
    private static bool IsHostName(string? name) => name is "ObteVio.ScriptHost" || name?.StartsWith("ObteVio.ScriptHost.", StringComparison.Ordinal) == true;
    private sealed class ScanState(Compilation compilation, IReadOnlyList<string> capabilities, ApiPolicy policy)
    {
        /// <summary>
        /// Caches canonical names because the same symbols recur at many nodes and Canonical
        /// recurses through containing types.
        /// </summary>
        private readonly Dictionary<ISymbol, string> names = new(SymbolEqualityComparer.Default);
        private string Canonical(ISymbol symbol) { if (names.TryGetValue(symbol, out var cached)) return cached;
            // A reduced extension method is turned back into its static form, and
            // OriginalDefinition strips type arguments, so every use maps to one policy key.
            var unreduced = (symbol as IMethodSymbol)?.ReducedFrom ?? symbol;
            var definition = unreduced.OriginalDefinition;
            // Types use MetadataName, so List<int> becomes "System.Collections.Generic.List`1".
            // Nested types join their outer canonical name with ".". Members use only Name, so all
            // overloads of a method share one key.
            var result = definition is INamedTypeSymbol type ? (type.ContainingType != null ? Canonical(type.ContainingType) + "." : type.ContainingNamespace is { IsGlobalNamespace: false } ? type.ContainingNamespace.ToDisplayString() + "." : "") + type.MetadataName :
                definition.ContainingType != null ? Canonical(definition.ContainingType) + "." + definition.Name : definition.ToDisplayString();
            names[symbol] = result; return result; }
        /// <summary>
        /// AllowedNamespaces is matched exactly, so allowing a namespace does not allow its child
        /// namespaces.
        /// </summary>
        private bool FullType(INamedTypeSymbol? type) => type != null && (policy.AllowedTypes.Contains(Canonical(type)) || policy.AllowedNamespaces.Contains(type.ContainingNamespace?.ToDisplayString() ?? ""));
        /// <summary>
        /// Exempt symbols skip only the allowlist test; denied, capability and host checks still
        /// apply to them.
        /// </summary>
        private bool Exempt(ISymbol symbol) => symbol.IsImplicitlyDeclared || symbol.Locations.Any(l => l.IsInSource && compilation.ContainsSyntaxTree(l.SourceTree)) || symbol is ITypeParameterSymbol or INamespaceSymbol or IErrorTypeSymbol or ILocalSymbol or IParameterSymbol or IRangeVariableSymbol or ILabelSymbol or IDiscardSymbol || (symbol as INamedTypeSymbol)?.IsAnonymousType == true || (symbol as IFieldSymbol)?.ContainingType?.IsTupleType == true;
        private bool DeniedNamespace(INamespaceSymbol? ns) { for (; ns != null && !ns.IsGlobalNamespace; ns = ns.ContainingNamespace) if (policy.DeniedNamespaces.Contains(ns.ToDisplayString())) return true; return false; }
        /// <summary>
        /// Trims one segment per iteration from the right and returns true at the first denied
        /// prefix.
        /// </summary>
        internal bool DeniedNamespaceName(string name) { while (true) { if (policy.DeniedNamespaces.Contains(name)) return true; var dot = name.LastIndexOf('.'); if (dot < 0) return false; name = name[..dot]; } }
        internal void Check(ISymbol? symbol, Location location, ISet<string> findings, bool files, bool http)
        {
            if (symbol == null) return;
            if (symbol is IAliasSymbol alias) { Check(alias.Target, location, findings, files, http); return; }
            if (symbol is IDynamicTypeSymbol) ApiScanner.Add(findings, location, "dynamic", "dynamic");
            var ns = symbol is INamespaceSymbol namespaceSymbol ? symbol.ToDisplayString() : symbol.ContainingNamespace?.ToDisplayString();
            // DeniedNamespace walks outward, so a denied parent namespace denies everything
            // beneath it.
            if (DeniedNamespace(symbol as INamespaceSymbol ?? symbol.ContainingNamespace)) ApiScanner.Add(findings, location, "denied namespace", symbol.ToDisplayString());
            var display = symbol.ToDisplayString();
            var named = symbol as INamedTypeSymbol;
            var canonical = named != null ? Canonical(named) : display;
            // Owner is the type itself or the member's containing type, so an allowed host type
            // also admits its members.
            var owner = symbol is INamedTypeSymbol ? canonical : symbol.ContainingType == null ? null : Canonical(symbol.ContainingType);
            if (ApiScanner.IsHostName(ns) && !ApiAllowlist.ToolFacingTypes.Contains(owner)) ApiScanner.Add(findings, location, "host internal", display);
            if (policy.DeniedTypes.Contains(canonical)) ApiScanner.Add(findings, location, "denied type", display);
            var type = (symbol as IMethodSymbol)?.ReturnType ?? (symbol as IPropertySymbol)?.Type ?? (symbol as IFieldSymbol)?.Type ?? (symbol as ILocalSymbol)?.Type ?? (symbol as IParameterSymbol)?.Type;
            // The nullable annotation is stripped so that a member of type Type? is flagged the
            // same way as one of type Type.
            if (type?.WithNullableAnnotation(NullableAnnotation.None).ToDisplayString() == "System.Type") ApiScanner.Add(findings, location, "denied type", "System.Type");
            if (symbol is IMethodSymbol or IPropertySymbol or IEventSymbol or IFieldSymbol) { var member = (symbol as IMethodSymbol)?.ReducedFrom ?? symbol; var id = Canonical(member); if (policy.DeniedMembers.Contains(id)) ApiScanner.Add(findings, location, "denied member", id); }
            if (display == "ObteVio.ScriptHost.IToolFiles" && !files) ApiScanner.Add(findings, location, "files capability required", display);
            if (display == "ObteVio.ScriptHost.IToolHttp" && !http) ApiScanner.Add(findings, location, "http capability required", display);
            // Gated members map to a capability prefix; for example, a prefix "net.http" requires
            // a capability that starts with "net.http:".
            if (policy.CapabilityGatedMembers.TryGetValue(Canonical(symbol), out var prefix) && !capabilities.Any(c => c.StartsWith(prefix + ":", StringComparison.Ordinal))) ApiScanner.Add(findings, location, "capability required", Canonical(symbol));
            if (!Exempt(symbol))
            {
                var allowed = true;
                // Symbols that are neither named types nor members, such as arrays or pointers,
                // stay allowed at this level and are judged through the element types checked
                // below.
                if (named != null) allowed = FullType(named) || policy.IdentityTypes.Contains(Canonical(named)) || policy.MemberTypes.Contains(Canonical(named));
                else if (symbol is IMethodSymbol or IPropertySymbol or IFieldSymbol or IEventSymbol) { var member = (symbol as IMethodSymbol)?.ReducedFrom ?? symbol; allowed = FullType(member.ContainingType) || policy.AllowedMembers.Contains(Canonical(member)) || policy.CapabilityGatedMembers.ContainsKey(Canonical(member)); }
                if (!allowed) ApiScanner.Add(findings, location, "not allowlisted", Canonical(symbol));
            }
            // Recursion visits only containing types, element and pointed-at types and concrete
            // type arguments, so each chain ends; type parameters are skipped because they carry
            // no API.
            if (symbol.ContainingType != null) Check(symbol.ContainingType, location, findings, files, http);
            if (symbol is IArrayTypeSymbol array) Check(array.ElementType, location, findings, files, http);
            if (symbol is IPointerTypeSymbol pointer) Check(pointer.PointedAtType, location, findings, files, http);
            if (symbol is INamedTypeSymbol { TypeArguments: { } typeArguments }) foreach (var argument in typeArguments) if (argument is not ITypeParameterSymbol) Check(argument, location, findings, files, http);
            if (symbol is IMethodSymbol { TypeArguments: { } methodTypeArguments }) foreach (var argument in methodTypeArguments) if (argument is not ITypeParameterSymbol) Check(argument, location, findings, files, http);
        }
    }
    /// <summary>
    /// Roslyn line spans are zero-based, so both numbers get 1 added to match editor positions.
    /// </summary>
    private static void Add(ISet<string> findings, Location location, string rule, string symbol) { var span = location.GetLineSpan(); findings.Add($"{span.Path}({span.StartLinePosition.Line + 1},{span.StartLinePosition.Character + 1}): scan: {rule}: {symbol}"); }
}
