using System.Collections.Generic;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Represents a grammar rule of a <see cref="Grammar"/>, made of productions of other symbols.
	/// </summary>
	public sealed class NonTerminalSymbol : Symbol
	{
		#region Constructor

		internal NonTerminalSymbol(string name, int id)
			: base(name, id)
		{
		}

		#endregion // Constructor

		#region Properties

		/// <summary>
		/// Gets or sets a value indicating whether a syntax node of this symbol is kept when it has a single child.
		/// </summary>
		public bool PreventPruning { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether a derivation with a child of this symbol is preferred when the parse is ambiguous.
		/// </summary>
		public bool HasPriority { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether an ambiguity of this symbol is resolved without a warning.
		/// </summary>
		public bool SuppressAmbiguityWarnings { get; set; }

		internal List<Production> Productions
		{
			get { return this._productions; }
		}

		internal bool[] FirstTerminals { get; set; }

		#endregion // Properties

		#region Methods

		/// <summary>
		/// Prevents the parser from assuming the specified symbol to be missing, or naming it as expected, within this symbol.
		/// </summary>
		/// <param name="symbol">The symbol that error recovery should not use here.</param>
		public void SuppressErrorRecoveryForSymbol(Symbol symbol)
		{
			this._suppressedSymbols.Add(symbol);
		}

		internal bool IsErrorRecoverySuppressed(Symbol symbol)
		{
			return this._suppressedSymbols.Contains(symbol);
		}

		#endregion // Methods

		#region Member Variables

		private readonly List<Production> _productions = new List<Production>();
		private readonly HashSet<Symbol> _suppressedSymbols = new HashSet<Symbol>();

		#endregion // Member Variables
	}
}
