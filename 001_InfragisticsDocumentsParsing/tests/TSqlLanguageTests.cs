/*
 * Exercises the T-SQL language end to end with xUnit. Each test parses a script through the shared
 * TSqlLanguage instance and checks the resulting SyntaxTree: its errors, or the symbols, texts,
 * offsets and shape of its nodes. Descendants flattens a tree in pre-order and Shape prints it as
 * nested names, so most assertions are written over those two views. CustomLanguage wraps any
 * grammar in a LanguageBase of its own, so tests can reach the constructor's grammar check and can
 * record and steer global ambiguity choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Infragistics.Documents.Parsing;
using Xunit;

namespace Infragistics.Documents.Parsing.Tests
{
	public class TSqlLanguageTests
	{
		#region Grammar

		/// <summary>
		/// Checks that Instance hands back one shared object, that the grammar resolves each
		/// constant of SymbolNames to a symbol, and that no production body holds a null.
		/// </summary>
		[Fact]
		public void InstanceHoldsEverySymbolNameAndBindsEveryProduction()
		{
			TSqlLanguage language = TSqlLanguage.Instance;

			Assert.Same(language, TSqlLanguage.Instance);
			// Each field is read by reflection with a null target, so the SymbolNames fields are
			// expected to be static strings.
			foreach (FieldInfo field in typeof(TSqlLanguage.SymbolNames).GetFields())
				Assert.NotNull(language.Grammar.SymbolFromName((string)field.GetValue(null)));

			// The exact production count. Adding or removing a production in the grammar breaks
			// this assertion until the number is updated.
			Assert.Equal(1123, language.Grammar.Productions.Count);
			Assert.All(language.Grammar.Productions, production => Assert.DoesNotContain(null, production.Body));
		}

		[Fact]
		public void ProductionNamingAnUndeclaredIdIsAnError()
		{
			Grammar grammar = new Grammar();
			grammar.NonTerminalSymbols.Add("Script", 1);
			// Only id 1 is declared, as Script, so this production refers to id 2, a symbol the
			// grammar lacks; building a language on it must throw.
			grammar.AddProduction(0, 1, new int[] { 2 });

			Assert.Throws<InvalidOperationException>(() => new CustomLanguage(grammar));
		}

		#endregion // Grammar

		#region Statements

		/// <summary>
		/// Each row pairs a script with the name of a node its statement must produce. The test
		/// asks only that no error was reported and that such a node exists somewhere in the tree,
		/// not where it sits.
		/// </summary>
		[Theory]
		[InlineData("USE master", "UseStatement")]
		[InlineData("PRINT 'hello'", "PrintStatement")]
		[InlineData("SELECT a FROM t", "SelectStatement")]
		[InlineData("BEGIN SELECT 1 END", "BeginEndBlockStatement")]
		[InlineData("IF 1 = 1 SELECT 1 ELSE SELECT 2", "IfStatement")]
		[InlineData("DROP PROCEDURE dbo.p", "DropProcedureStatement")]
		[InlineData("DROP TABLE t", "DropTableStatement")]
		[InlineData("DECLARE @x INT, @y NVARCHAR(10)", "DeclareVariableStatement")]
		[InlineData("DECLARE @t TABLE (id INT PRIMARY KEY, name NVARCHAR(10) NULL)", "DeclareTableStatement")]
		[InlineData("SET @x = 1", "SetLocalVariableStatement")]
		[InlineData("INSERT INTO t (a, b) VALUES (1, 'x')", "InsertStatement")]
		[InlineData("DELETE FROM t WHERE a = 1", "DeleteStatement")]
		[InlineData("UPDATE t SET a = 1 WHERE b = 2", "UpdateStatement")]
		[InlineData("DROP DEFAULT d1, d2", "DropDefaultStatement")]
		[InlineData("CREATE PROCEDURE p @a INT AS SELECT @a", "CreateProcedureStatement")]
		public void StatementParsesIntoItsNode(string script, string symbolName)
		{
			SyntaxTree tree = TSqlLanguage.Instance.Parse(script);

			Assert.Empty(tree.Errors);
			Assert.Contains(Descendants(tree.RootNode), node => node.Symbol.Name == symbolName);
		}

		#endregion // Statements

		#region Lexer

		/// <summary>
		/// Each expected string lists the tokens in text order as "SymbolName Text", joined by '|'.
		/// The rows cover keywords in any case, identifiers that merely begin with a keyword, a
		/// bracketed name with a doubled ']', string literals split into start, content and end
		/// tokens, comments absent from the tree, and the numeric literal forms.
		/// </summary>
		[Theory]
		[InlineData("select A From b", "SelectKeyword select|IdentifierToken A|FromKeyword From|IdentifierToken b")]
		[InlineData("SELECT selected, fromage FROM [my ]] table]", "SelectKeyword SELECT|IdentifierToken selected|CommaToken ,|IdentifierToken fromage|FromKeyword FROM|IdentifierToken [my ]] table]")]
		[InlineData("PRINT 'it''s' PRINT n'x'", "PrintKeyword PRINT|StringLiteralStart '|StringLiteralContent it''s|StringLiteralEnd '|PrintKeyword PRINT|StringLiteralStart n'|StringLiteralContent x|StringLiteralEnd '")]
		[InlineData("SELECT 1 -- note\r\n/* a * b */ FROM t", "SelectKeyword SELECT|NumericIntegerLiteralToken 1|FromKeyword FROM|IdentifierToken t")]
		[InlineData("SELECT 12, 2.5, 1e3, 0x1F, $4.20", "SelectKeyword SELECT|NumericIntegerLiteralToken 12|CommaToken ,|NumericDecimalLiteralToken 2.5|CommaToken ,|NumericDecimalLiteralToken 1e3|CommaToken ,|NumericHexadecimalLiteralToken 0x1F|CommaToken ,|CurrencyLiteralToken $4.20")]
		public void LexerFindsTheTokens(string script, string tokens)
		{
			SyntaxTree tree = TSqlLanguage.Instance.Parse(script);

			Assert.Empty(tree.Errors);
			// Rule nodes carry null Text, so this filter keeps only tokens. Pre-order keeps them
			// in text order.
			Assert.Equal(tokens, string.Join("|", Descendants(tree.RootNode).Where(node => node.Text != null).Select(node => node.Symbol.Name + " " + node.Text)));
		}

		#endregion // Lexer

		#region Tree Shape

		[Fact]
		public void HelpersAreTransparentAndSingleChildNodesArePruned()
		{
			SyntaxTree tree = TSqlLanguage.Instance.Parse("SELECT a FROM t");
			SyntaxNode query = Descendants(tree.RootNode).Single(node => node.Symbol.Name == "QuerySpecification");

			// Shape prints the whole tree, so this string pins down exactly which rule nodes
			// appear, including single-child ones such as SelectStatement. A grammar change that
			// adds or removes a level breaks it. The query spans 0 to 15, all of 'SELECT a FROM
			// t'.
			Assert.Equal("TSqlScript(TSqlBatch(SelectStatement(QuerySpecification(SelectKeyword,SelectColumn(IdentifierToken),FromKeyword,SchemaObjectTableSource(IdentifierToken)))))", Shape(tree.RootNode));
			Assert.Equal(0, query.Start);
			Assert.Equal(15, query.Length);
		}

		[Fact]
		public void GoSeparatesBatches()
		{
			SyntaxTree tree = TSqlLanguage.Instance.Parse("SELECT 1\nGO\nSELECT 2");

			// The root's direct children are the two batches with the GO token between them.
			Assert.Equal(new[] { "TSqlBatch", "GoKeyword", "TSqlBatch" }, tree.RootNode.Children.Select(node => node.Symbol.Name));
		}

		#endregion // Tree Shape

		#region Ambiguity

		[Fact]
		public void SqlDataTypeHasPriorityOverUserDataType()
		{
			SyntaxNode sqlType = TSqlLanguage.Instance.Parse("DECLARE @x INT").RootNode;
			SyntaxNode userType = TSqlLanguage.Instance.Parse("DECLARE @x dbo.MyType").RootNode;

			// 'INT' must come out as SqlDataType with its IntKeyword and no UserDataType, while
			// 'dbo.MyType' becomes a UserDataType.
			Assert.DoesNotContain(Descendants(sqlType), node => node.Symbol.Name == "UserDataType");
			Assert.Contains(Descendants(sqlType), node => node.Symbol.Name == "IntKeyword");
			Assert.Contains(Descendants(userType), node => node.Symbol.Name == "UserDataType");
		}

		[Fact]
		public void SemicolonClosesTheProcedureBatch()
		{
			SyntaxNode batch = TSqlLanguage.Instance.Parse("CREATE PROCEDURE p AS SELECT 1;").RootNode.Children.Single();

			// The trailing ';' is a sibling of CreateProcedureStatement inside the single batch,
			// not part of the procedure's body.
			Assert.Equal(new[] { "CreateProcedureStatement", "SemicolonToken" }, batch.Children.Select(node => node.Symbol.Name));
		}

		[Fact]
		public void ElseBindsToTheInnerIf()
		{
			// Walks from the root to its single batch and then to that batch's single statement,
			// the outer IF. The ELSE must be missing from the outer IF's children and present
			// under its last child, the inner IF.
			SyntaxNode outer = TSqlLanguage.Instance.Parse("IF 1 = 1 IF 2 = 2 SELECT 1 ELSE SELECT 2").RootNode.Children.Single().Children.Single();

			Assert.DoesNotContain(outer.Children, node => node.Symbol.Name == "ElseClause");
			Assert.Contains(outer.Children.Last().Children, node => node.Symbol.Name == "ElseClause");
		}

		[Fact]
		public void SelectedCandidateBuildsTheTree()
		{
			CustomLanguage language = new CustomLanguage(TSqlLanguage.Instance.Grammar);

			SyntaxTree tree = language.Parse("DECLARE @x INT");

			GlobalAmbiguityContext context = Assert.Single(language.Contexts);
			Assert.Equal("_dataType", context.Symbol.Name);
			Assert.Equal(11, context.Start);
			Assert.Equal(3, context.Length);
			Assert.Equal(new[] { "SqlDataType", "UserDataType" }, context.Candidates.Select(candidate => candidate.Single().Name));
			Assert.Contains(Descendants(tree.RootNode), node => node.Symbol.Name == "UserDataType");
		}

		#endregion // Ambiguity

		#region Errors

		[Fact]
		public void ErrorNamesTheExpectedAliasAndAssumesTheMissingSymbol()
		{
			// 'SELECT a FROM ' is 14 characters, so the error sits on the 5-letter WHERE. Its
			// message quotes the token and names the expected table source. A missing _tableSource
			// node stands in for it, and parsing resumes, so the WHERE clause is still built.
			SyntaxTree tree = TSqlLanguage.Instance.Parse("SELECT a FROM WHERE b = 1");

			SyntaxError error = Assert.Single(tree.Errors);
			Assert.Equal(14, error.Start);
			Assert.Equal(5, error.Length);
			Assert.Contains("'WHERE'", error.Message);
			Assert.Contains("table source", error.Message);
			Assert.Contains(Descendants(tree.RootNode), node => node.IsMissing && node.Symbol.Name == "_tableSource");
			Assert.Contains(Descendants(tree.RootNode), node => node.Symbol.Name == "WhereClause");
		}

		[Fact]
		public void RecoveryKeepsLaterStatementsAndReportsLaterErrors()
		{
			SyntaxTree tree = TSqlLanguage.Instance.Parse("SELECT FROM t; SELECT b FROM u; SELECT c ? FROM v");

			// Offset 7 is the first FROM, where the select list is absent, and offset 41 is the
			// '?'. The statement between them parses cleanly, all three SelectStatements remain,
			// and tokens after each error stay in the tree.
			Assert.Equal(new[] { 7, 41 }, tree.Errors.Select(error => error.Start));
			Assert.Contains("select list", tree.Errors[0].Message);
			Assert.Equal(3, Descendants(tree.RootNode).Count(node => node.Symbol.Name == "SelectStatement"));
			Assert.Contains(Descendants(tree.RootNode), node => node.Text == "u");
			Assert.Contains(Descendants(tree.RootNode), node => node.Text == "v");
		}

		[Fact]
		public void EndOfTextCompletesTheScriptWithMissingNodes()
		{
			// The error is reported at offset 13, the text's length. The one missing node, a
			// _tableSource also placed at 13, completes the QuerySpecification that FROM opened.
			SyntaxTree tree = TSqlLanguage.Instance.Parse("SELECT a FROM");

			SyntaxError error = Assert.Single(tree.Errors);
			Assert.Equal(13, error.Start);
			Assert.Contains("end of text", error.Message);
			SyntaxNode missing = Descendants(tree.RootNode).Single(node => node.IsMissing);
			Assert.Equal("_tableSource", missing.Symbol.Name);
			Assert.Equal(13, missing.Start);
			Assert.Equal("QuerySpecification", Descendants(tree.RootNode).Single(node => node.Children.Contains(missing)).Symbol.Name);
		}

		[Fact]
		public void SuppressedSymbolIsNeitherExpectedNorAssumed()
		{
			// After 'TOP 5 WITH' the error falls on 'a' at offset 18. Its message leaves TIES out,
			// no TiesKeyword node is assumed, and the following statement still parses.
			SyntaxTree tree = TSqlLanguage.Instance.Parse("SELECT TOP 5 WITH a FROM t SELECT b FROM u");

			SyntaxError error = Assert.Single(tree.Errors);
			Assert.Equal(18, error.Start);
			Assert.DoesNotContain("TIES", error.Message);
			Assert.DoesNotContain(Descendants(tree.RootNode), node => node.Symbol.Name == "TiesKeyword");
			Assert.Equal(2, Descendants(tree.RootNode).Count(node => node.Symbol.Name == "SelectStatement"));
			Assert.Contains(Descendants(tree.RootNode), node => node.Text == "u");

			tree = TSqlLanguage.Instance.Parse("SELECT c FROM v WHERE d = 1 SELECT TOP 5 WITH ) SELECT b FROM u");

			// 46 is the ')' after 'WITH', which comes after a statement that parsed cleanly. All
			// three statements survive.
			Assert.Equal(46, Assert.Single(tree.Errors).Start);
			Assert.Equal(3, Descendants(tree.RootNode).Count(node => node.Symbol.Name == "SelectStatement"));
		}

		#endregion // Errors

		#region Helpers

		/// <summary>
		/// Yields the node, then each child's descendants recursively, which is pre-order. Because
		/// children are kept in text order, tokens come out in text order.
		/// </summary>
		private static IEnumerable<SyntaxNode> Descendants(SyntaxNode node)
		{
			yield return node;
			foreach (SyntaxNode child in node.Children)
			{
				foreach (SyntaxNode descendant in Descendants(child))
					yield return descendant;
			}
		}

		private static string Shape(SyntaxNode node)
		{
			// Leaves print as their symbol name and rule nodes as Name(child,child,...), with no
			// spaces and no token text.
			return node.Children.Count == 0 ? node.Symbol.Name : node.Symbol.Name + "(" + string.Join(",", node.Children.Select(Shape)) + ")";
		}

		/// <summary>
		/// Language over an arbitrary grammar that records every global ambiguity it is told about
		/// and sets each one's choice to its last candidate.
		/// </summary>
		private sealed class CustomLanguage : LanguageBase
		{
			public CustomLanguage(Grammar grammar)
				: base(grammar)
			{
			}

			public List<GlobalAmbiguityContext> Contexts { get; } = new List<GlobalAmbiguityContext>();

			protected internal override void OnGlobalAmbiguityDetected(GlobalAmbiguityContext context)
			{
				this.Contexts.Add(context);
				// Count - 1 is the last candidate; for the _dataType context that is UserDataType.
				context.SelectedCandidateIndex = context.Candidates.Count - 1;
			}
		}

		#endregion // Helpers
	}
}
