using System.Diagnostics;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// The base class of a language: a <see cref="Grammar"/> with the hooks its parser calls.
	/// </summary>
	public abstract class LanguageBase
	{
		#region Constructor

		/// <summary>
		/// Creates a language based on the specified grammar, binding its productions.
		/// </summary>
		/// <param name="grammar">The grammar of the language.</param>
		protected LanguageBase(Grammar grammar)
		{
			grammar.Bind();
			this._grammar = grammar;
		}

		#endregion // Constructor

		#region Properties

		/// <summary>
		/// Gets the grammar of the language.
		/// </summary>
		public Grammar Grammar
		{
			get { return this._grammar; }
		}

		#endregion // Properties

		#region Methods

		/// <summary>
		/// Parses the specified text into a syntax tree, with the syntax errors it holds.
		/// </summary>
		/// <param name="text">The text to parse.</param>
		/// <returns>The syntax tree of the text; it is whole even where the text has errors.</returns>
		public SyntaxTree Parse(string text)
		{
			return new Parser(this).Parse(text);
		}

		/// <summary>
		/// Returns the name under which a syntax error names the specified symbol as expected, or null to use none.
		/// </summary>
		/// <param name="symbol">An expected symbol.</param>
		protected internal virtual string GetErrorAlias(Symbol symbol)
		{
			return null;
		}

		/// <summary>
		/// Called when a span of the text derives from a non-terminal symbol in more than one way; selects the derivation to use.
		/// </summary>
		/// <remarks>
		/// Selects the first candidate that has a child whose symbol has <see cref="NonTerminalSymbol.HasPriority"/> set, else the first,
		/// and writes a warning unless the symbol, or a child of the selected candidate, has <see cref="NonTerminalSymbol.SuppressAmbiguityWarnings"/> set.
		/// </remarks>
		/// <param name="context">The ambiguity and its candidate derivations.</param>
		protected internal virtual void OnGlobalAmbiguityDetected(GlobalAmbiguityContext context)
		{
			// Walk the candidates backwards, so that the first one with a priority child is selected last.
			int selected = 0;
			for (int i = context.Candidates.Count - 1; i >= 0; i--)
			{
				foreach (Symbol child in context.Candidates[i])
				{
					NonTerminalSymbol nonTerminal = child as NonTerminalSymbol;
					if (nonTerminal != null && nonTerminal.HasPriority)
						selected = i;
				}
			}

			context.SelectedCandidateIndex = selected;
			bool suppressWarning = context.Symbol.SuppressAmbiguityWarnings;
			foreach (Symbol child in context.Candidates[selected])
			{
				NonTerminalSymbol nonTerminal = child as NonTerminalSymbol;
				suppressWarning |= nonTerminal != null && nonTerminal.SuppressAmbiguityWarnings;
			}

			if (!suppressWarning)
				Trace.TraceWarning(SR.GetString("Parser_AmbiguityWarning", context.Symbol.Name, context.Start, context.Length, context.Candidates.Count, context.SelectedCandidateIndex));
		}

		#endregion // Methods

		#region Member Variables

		private readonly Grammar _grammar;

		#endregion // Member Variables
	}
}
