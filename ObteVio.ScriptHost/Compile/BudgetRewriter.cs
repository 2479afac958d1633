/*
 * Walks user code with a Roslyn syntax rewriter and inserts calls to the budget guards described
 * below. Each override first lets the base rewriter rebuild the node's children, so nested code is
 * guarded bottom-up before the node itself is changed. The only shared state is the semantic
 * model, and it is always queried with the original node rather than the rewritten one. Labels are
 * flattened by ExpandLabel from three places (blocks, switch sections and the compilation unit),
 * and VisitLabeledStatement guards only the labels those places do not reach. Expression bodies go
 * through ExpressionBody and ArrowBody, with ReturnsValue choosing between a return statement and
 * an expression statement.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace ObteVio.ScriptHost.Compile;

/// <summary>
/// Adds execution budget checks (<see cref="Run.ToolBudget"/>) to user code without changing the meaning of
/// breaks, continues, returns or gotos.
/// Method, accessor, operator, local function and lambda bodies start with Enter(); loop, catch and switch-section
/// bodies, every label and the top-level statements start with Tick(). Expression-bodied members and lambdas
/// are converted to block bodies, except a lambda that becomes an expression tree, which is left as written.
/// </summary>
internal sealed class BudgetRewriter : CSharpSyntaxRewriter
{
    /// <summary>
    /// Used for symbol and type lookups on original nodes; rewritten nodes belong to a new tree
    /// this model does not know.
    /// </summary>
    private readonly SemanticModel model;

    internal BudgetRewriter(SemanticModel model) => this.model = model;

    /// <summary>
    /// Parses a fresh statement on each call, e.g. Guard(true) gives
    /// "global::ObteVio.ScriptHost.Run.ToolBudget.Enter();". The global:: prefix keeps the name
    /// from binding to a user declaration of the same name.
    /// </summary>
    private static StatementSyntax Guard(bool entry = false) =>
        SyntaxFactory.ParseStatement("global::ObteVio.ScriptHost.Run.ToolBudget." + (entry ? "Enter" : "Tick") + "();");

    /// <summary>
    /// A block gets the guard at index 0. A single embedded statement such as the body of "while
    /// (x) i++;" cannot hold two statements, so it is wrapped into "{ Tick(); i++; }".
    /// </summary>
    private static BlockSyntax GuardBody(StatementSyntax body, bool entry = false) =>
        body is BlockSyntax block
            ? block.WithStatements(block.Statements.Insert(0, Guard(entry)))
            : SyntaxFactory.Block(Guard(entry), body);

    /// <summary>
    /// A null symbol, meaning it could not be resolved, counts as valueless, so the expression
    /// becomes a plain statement.
    /// </summary>
    private static bool ReturnsValue(IMethodSymbol? method)
    {
        if (method is null || method.ReturnsVoid) return false;
        // A value-returning async method is Task<T> (arity 1); async void/Task keep the valueless form.
        return !(method.IsAsync && (method.ReturnType as INamedTypeSymbol)?.Arity == 0);
    }

    /// <summary>
    /// Turns an arrow expression into an Enter-guarded block. A throw expression cannot follow
    /// return or stand alone as a statement, so it becomes a throw statement that keeps the
    /// original keyword. SyntaxFactory.Token carries no trivia, so the return keyword gets a
    /// trailing space; without it the printed text would read "returnx".
    /// </summary>
    private static BlockSyntax ExpressionBody(ExpressionSyntax expression, bool returnsValue)
    {
        StatementSyntax statement = expression is ThrowExpressionSyntax throwExpression
            ? SyntaxFactory.ThrowStatement(throwExpression.Expression).WithThrowKeyword(throwExpression.ThrowKeyword)
            : (returnsValue
                ? SyntaxFactory.ReturnStatement(expression).WithReturnKeyword(SyntaxFactory.Token(SyntaxKind.ReturnKeyword).WithTrailingTrivia(SyntaxFactory.Space))
                : (StatementSyntax)SyntaxFactory.ExpressionStatement(expression));
        return SyntaxFactory.Block(Guard(entry: true), statement);
    }

    /// <summary>
    /// Moves the trivia of "=&gt;" onto the open brace and the trivia of ";" onto the close brace,
    /// so comments and line breaks around the arrow survive once the arrow and semicolon are
    /// removed.
    /// </summary>
    private static BlockSyntax ArrowBody(ArrowExpressionClauseSyntax arrow, SyntaxToken semicolon, bool returnsValue)
    {
        BlockSyntax block = ExpressionBody(arrow.Expression, returnsValue);
        return block.WithOpenBraceToken(block.OpenBraceToken.WithLeadingTrivia(arrow.ArrowToken.LeadingTrivia).WithTrailingTrivia(arrow.ArrowToken.TrailingTrivia))
            .WithCloseBraceToken(block.CloseBraceToken.WithLeadingTrivia(semicolon.LeadingTrivia).WithTrailingTrivia(semicolon.TrailingTrivia));
    }

    public override SyntaxNode? VisitCompilationUnit(CompilationUnitSyntax node)
    {
        // The base visit rewrites every nested member and statement before the top-level labels
        // are expanded here.
        var result = (CompilationUnitSyntax)base.VisitCompilationUnit(node)!;

        // Labeled top-level statements are expanded into one global statement per label plus the statement itself.
        var members = new List<MemberDeclarationSyntax>();
        foreach (var member in result.Members)
        {
            // VisitLabeledStatement leaves labels whose parent is a global statement unchanged, so
            // they are expanded here into one global statement each.
            if (member is GlobalStatementSyntax { Statement: LabeledStatementSyntax labeled })
            {
                var expanded = new List<StatementSyntax>();
                ExpandLabel(labeled, expanded);
                members.AddRange(expanded.Select(s => SyntaxFactory.GlobalStatement(s)));
                continue;
            }

            members.Add(member);
        }
        result = result.WithMembers(SyntaxFactory.List(members));

        // With no top-level statements, no Tick is added; type declarations alone are returned as
        // they are.
        var firstGlobal = result.Members.OfType<GlobalStatementSyntax>().FirstOrDefault();
        if (firstGlobal is null) return result;

        // The top-level statements start with a guard that takes over the first statement's leading trivia.
        var guard = SyntaxFactory.GlobalStatement(Guard()).WithLeadingTrivia(firstGlobal.GetLeadingTrivia());
        // The index is read before Replace, which keeps the position, so the Insert puts the guard
        // directly before the first statement.
        var space = firstGlobal.WithoutLeadingTrivia();
        int index = result.Members.IndexOf(firstGlobal);
        return result.WithMembers(result.Members.Replace(firstGlobal, space).Insert(index, guard));
    }

    /// <summary>
    /// Guarding the body makes every iteration tick, including one left by continue, because the
    /// guard runs before any statement in the body.
    /// </summary>
    public override SyntaxNode? VisitForStatement(ForStatementSyntax node)
    {
        var result = (ForStatementSyntax)base.VisitForStatement(node)!;
        return result.WithStatement(GuardBody(result.Statement));
    }

    public override SyntaxNode? VisitForEachStatement(ForEachStatementSyntax node)
    {
        var result = (ForEachStatementSyntax)base.VisitForEachStatement(node)!;
        return result.WithStatement(GuardBody(result.Statement));
    }

    public override SyntaxNode? VisitForEachVariableStatement(ForEachVariableStatementSyntax node)
    {
        var result = (ForEachVariableStatementSyntax)base.VisitForEachVariableStatement(node)!;
        return result.WithStatement(GuardBody(result.Statement));
    }

    public override SyntaxNode? VisitWhileStatement(WhileStatementSyntax node)
    {
        var result = (WhileStatementSyntax)base.VisitWhileStatement(node)!;
        return result.WithStatement(GuardBody(result.Statement));
    }

    public override SyntaxNode? VisitDoStatement(DoStatementSyntax node)
    {
        // The do body runs at least once, so a do loop always ticks at least once.
        var result = (DoStatementSyntax)base.VisitDoStatement(node)!;
        return result.WithStatement(GuardBody(result.Statement));
    }

    public override SyntaxNode? VisitCatchClause(CatchClauseSyntax node)
    {
        // Only the catch block is guarded.
        var result = (CatchClauseSyntax)base.VisitCatchClause(node)!;
        return result.WithBlock(GuardBody(result.Block));
    }

    public override SyntaxNode? VisitBlock(BlockSyntax node)
    {
        // Each labeled statement is split, e.g. "L1: L2: x++;" becomes "L1: Tick(); L2: Tick();
        // x++;". The labels stay in the same block, so goto scoping is unchanged, and each jump to
        // a label runs a Tick.
        var result = (BlockSyntax)base.VisitBlock(node)!;
        var statements = new List<StatementSyntax>();
        foreach (var statement in result.Statements)
            ExpandLabel(statement, statements);
        return result.WithStatements(SyntaxFactory.List(statements));
    }

    /// <summary>Expands labels into a guarded label for each label (goto targets must be labeled statements).</summary>
    private static void ExpandLabel(StatementSyntax statement, List<StatementSyntax> result)
    {
        // Recursion flattens chained labels one guard per label, and the first statement that is
        // not labeled is added unchanged.
        if (statement is LabeledStatementSyntax labeled)
        {
            result.Add(labeled.WithStatement(Guard()));
            ExpandLabel(labeled.Statement, result);
            return;
        }

        result.Add(statement);
    }

    public override SyntaxNode? VisitLabeledStatement(LabeledStatementSyntax node)
    {
        var result = (LabeledStatementSyntax)base.VisitLabeledStatement(node)!;
        // Parent is read from the original node, because the rewritten result is detached. Any
        // other parent, such as "if (c) L: x++;", has the label keep its place and wrap a block,
        // giving "L: { Tick(); x++; }".
        if (node.Parent is BlockSyntax or SwitchSectionSyntax or GlobalStatementSyntax or LabeledStatementSyntax)
            return result; // expanded by the enclosing block, switch section, global statement or label
        var wrapped = new List<StatementSyntax> { Guard() };
        ExpandLabel(result.Statement, wrapped);
        return result.WithStatement(SyntaxFactory.Block(wrapped));
    }

    public override SyntaxNode? VisitSwitchSection(SwitchSectionSyntax node)
    {
        var result = (SwitchSectionSyntax)base.VisitSwitchSection(node)!;
        // The Tick comes first, ahead of any expanded labels, so entering a section through any
        // case ticks once.
        var statements = new List<StatementSyntax> { Guard() };
        foreach (var statement in result.Statements)
            ExpandLabel(statement, statements);
        return result.WithStatements(SyntaxFactory.List(statements));
    }

    public override SyntaxNode? VisitMethodDeclaration(MethodDeclarationSyntax node)
    {
        var result = (MethodDeclarationSyntax)base.VisitMethodDeclaration(node)!;
        // A declaration with neither body, such as an abstract, extern or partial one, falls
        // through unchanged.
        if (result.Body is not null) return result.WithBody(GuardBody(result.Body, entry: true));
        // The semicolon is dropped because a block body takes none; ArrowBody has already moved
        // its trivia onto the close brace.
        if (result.ExpressionBody is not null) return result.WithBody(ArrowBody(result.ExpressionBody, result.SemicolonToken, ReturnsValue(model.GetDeclaredSymbol(node)))).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    public override SyntaxNode? VisitLocalFunctionStatement(LocalFunctionStatementSyntax node)
    {
        var result = (LocalFunctionStatementSyntax)base.VisitLocalFunctionStatement(node)!;
        if (result.Body is not null) return result.WithBody(GuardBody(result.Body, entry: true));
        // Symbol lookup uses the original node, as with methods.
        if (result.ExpressionBody is not null) return result.WithBody(ArrowBody(result.ExpressionBody, result.SemicolonToken, ReturnsValue(model.GetDeclaredSymbol(node)))).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    public override SyntaxNode? VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
    {
        var result = (ConstructorDeclarationSyntax)base.VisitConstructorDeclaration(node)!;
        if (result.Body is not null) return result.WithBody(GuardBody(result.Body, entry: true));
        // Constructors pass false, so the arrow expression becomes an expression statement.
        if (result.ExpressionBody is not null) return result.WithBody(ArrowBody(result.ExpressionBody, result.SemicolonToken, false)).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    public override SyntaxNode? VisitDestructorDeclaration(DestructorDeclarationSyntax node)
    {
        var result = (DestructorDeclarationSyntax)base.VisitDestructorDeclaration(node)!;
        if (result.Body is not null) return result.WithBody(GuardBody(result.Body, entry: true));
        // Destructors likewise pass false and get an expression statement.
        if (result.ExpressionBody is not null) return result.WithBody(ArrowBody(result.ExpressionBody, result.SemicolonToken, false)).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    public override SyntaxNode? VisitAccessorDeclaration(AccessorDeclarationSyntax node)
    {
        var result = (AccessorDeclarationSyntax)base.VisitAccessorDeclaration(node)!;
        if (result.Body is not null) return result.WithBody(GuardBody(result.Body, entry: true));
        // Only a get accessor returns its expression; set, init, add and remove get an expression
        // statement. Auto accessors such as "get;" have neither body and stay as written.
        if (result.ExpressionBody is not null) return result.WithBody(ArrowBody(result.ExpressionBody, result.SemicolonToken, node.IsKind(SyntaxKind.GetAccessorDeclaration))).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    /// <summary>
    /// Turns "int P =&gt; x;" into "int P { get { Enter(); return x; } }", the only accessor shape
    /// an arrow body can stand for.
    /// </summary>
    private static AccessorListSyntax Getter(ArrowExpressionClauseSyntax arrow, SyntaxToken semicolon) =>
        SyntaxFactory.AccessorList(SyntaxFactory.SingletonList(SyntaxFactory.AccessorDeclaration(SyntaxKind.GetAccessorDeclaration).WithBody(ArrowBody(arrow, semicolon, returnsValue: true))));

    public override SyntaxNode? VisitPropertyDeclaration(PropertyDeclarationSyntax node)
    {
        var result = (PropertyDeclarationSyntax)base.VisitPropertyDeclaration(node)!;
        // The base visit runs first, so lambdas inside the arrow expression are already rewritten
        // when it is moved into the getter.
        if (result.ExpressionBody is not null) return result.WithAccessorList(Getter(result.ExpressionBody, result.SemicolonToken)).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    public override SyntaxNode? VisitIndexerDeclaration(IndexerDeclarationSyntax node)
    {
        var result = (IndexerDeclarationSyntax)base.VisitIndexerDeclaration(node)!;
        if (result.ExpressionBody is not null) return result.WithAccessorList(Getter(result.ExpressionBody, result.SemicolonToken)).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    public override SyntaxNode? VisitOperatorDeclaration(OperatorDeclarationSyntax node)
    {
        var result = (OperatorDeclarationSyntax)base.VisitOperatorDeclaration(node)!;
        if (result.Body is not null) return result.WithBody(GuardBody(result.Body, entry: true));
        // Passes true, so the arrow expression always becomes a return statement.
        if (result.ExpressionBody is not null) return result.WithBody(ArrowBody(result.ExpressionBody, result.SemicolonToken, true)).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    public override SyntaxNode? VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node)
    {
        var result = (ConversionOperatorDeclarationSyntax)base.VisitConversionOperatorDeclaration(node)!;
        if (result.Body is not null) return result.WithBody(GuardBody(result.Body, entry: true));
        // Conversion operators also pass true and get a return statement.
        if (result.ExpressionBody is not null) return result.WithBody(ArrowBody(result.ExpressionBody, result.SemicolonToken, true)).WithExpressionBody(null).WithSemicolonToken(default);
        return result;
    }

    /// <summary>
    /// Block bodies only need Enter prepended. For an expression body, the lambda's target delegate
    /// decides the form: "x =&gt; list.Add(x)" as an Action&lt;int&gt; gives "{ Enter();
    /// list.Add(x); }", and "x =&gt; x + 1" as a Func&lt;int,int&gt; gives "{ Enter(); return x +
    /// 1; }". An async "() =&gt; F()" typed Func&lt;Task&gt; has arity 0, so it becomes an
    /// expression statement.
    /// </summary>
    private CSharpSyntaxNode LambdaBody(AnonymousFunctionExpressionSyntax original, CSharpSyntaxNode body)
    {
        if (body is BlockSyntax block) return GuardBody(block, entry: true);
        // A lambda that becomes an expression tree is data, not a body that runs: it can hold no
        // statement, so it keeps its original body, lambdas inside it included.
        if (model.GetTypeInfo(original).ConvertedType?.ContainingNamespace?.ToDisplayString() == "System.Linq.Expressions") return original.Body;
        // The symbol lookup uses the original node, since the rewritten lambda is not in the
        // model's tree.
        var target = model.GetSymbolInfo(original).Symbol as IMethodSymbol;
        return ExpressionBody((ExpressionSyntax)body, ReturnsValue(target));
    }

    public override SyntaxNode? VisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node)
    {
        var result = (SimpleLambdaExpressionSyntax)base.VisitSimpleLambdaExpression(node)!;
        return result.WithBody(LambdaBody(node, result.Body));
    }

    public override SyntaxNode? VisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node)
    {
        var result = (ParenthesizedLambdaExpressionSyntax)base.VisitParenthesizedLambdaExpression(node)!;
        return result.WithBody(LambdaBody(node, result.Body));
    }

    public override SyntaxNode? VisitAnonymousMethodExpression(AnonymousMethodExpressionSyntax node)
    {
        var result = (AnonymousMethodExpressionSyntax)base.VisitAnonymousMethodExpression(node)!;
        // An anonymous method here always has a block, which gets Enter prepended like any
        // function body.
        return result.WithBlock(GuardBody(result.Block!, entry: true));
    }
}
