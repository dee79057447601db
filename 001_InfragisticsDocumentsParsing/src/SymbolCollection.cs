using System.Collections;
using System.Collections.Generic;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Represents the symbols of one kind that a <see cref="Grammar"/> holds, in the order they were added.
	/// </summary>
	public abstract class SymbolCollection : IEnumerable<Symbol>
	{
		#region Constructor

		internal SymbolCollection(Grammar grammar)
		{
			this._grammar = grammar;
		}

		#endregion // Constructor

		#region Properties

		/// <summary>
		/// Gets the number of symbols in the collection.
		/// </summary>
		public int Count
		{
			get { return this._symbols.Count; }
		}

		#endregion // Properties

		#region Methods

		/// <summary>
		/// Returns an enumerator over the symbols.
		/// </summary>
		public IEnumerator<Symbol> GetEnumerator()
		{
			return this._symbols.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		internal Symbol GetSymbol(string name)
		{
			Symbol symbol;
			this._symbolsByName.TryGetValue(name, out symbol);
			return symbol;
		}

		internal T AddSymbol<T>(T symbol) where T : Symbol
		{
			this._symbolsByName.Add(symbol.Name, symbol);
			this._symbols.Add(symbol);
			this._grammar.RegisterSymbol(symbol);
			return symbol;
		}

		#endregion // Methods

		#region Member Variables

		private readonly Grammar _grammar;
		private readonly List<Symbol> _symbols = new List<Symbol>();
		private readonly Dictionary<string, Symbol> _symbolsByName = new Dictionary<string, Symbol>();

		#endregion // Member Variables
	}

	/// <summary>
	/// Represents the <see cref="TerminalSymbol"/>s of a <see cref="Grammar"/>.
	/// </summary>
	public sealed class TerminalSymbolCollection : SymbolCollection
	{
		internal TerminalSymbolCollection(Grammar grammar)
			: base(grammar)
		{
		}

		/// <summary>
		/// Gets the terminal symbol with the specified name, or null if there is none.
		/// </summary>
		public TerminalSymbol this[string name]
		{
			get { return (TerminalSymbol)this.GetSymbol(name); }
		}

		/// <summary>
		/// Adds a new terminal symbol to the grammar.
		/// </summary>
		/// <param name="name">The name of the symbol.</param>
		/// <param name="id">The id of the symbol, unique within the grammar.</param>
		/// <returns>The new symbol.</returns>
		public TerminalSymbol Add(string name, int id)
		{
			return this.AddSymbol(new TerminalSymbol(name, id));
		}
	}

	/// <summary>
	/// Represents the <see cref="NonTerminalSymbol"/>s of a <see cref="Grammar"/>.
	/// </summary>
	public sealed class NonTerminalSymbolCollection : SymbolCollection
	{
		internal NonTerminalSymbolCollection(Grammar grammar)
			: base(grammar)
		{
		}

		/// <summary>
		/// Gets the non-terminal symbol with the specified name, or null if there is none.
		/// </summary>
		public NonTerminalSymbol this[string name]
		{
			get { return (NonTerminalSymbol)this.GetSymbol(name); }
		}

		/// <summary>
		/// Adds a new non-terminal symbol to the grammar.
		/// </summary>
		/// <param name="name">The name of the symbol.</param>
		/// <param name="id">The id of the symbol, unique within the grammar.</param>
		/// <returns>The new symbol.</returns>
		public NonTerminalSymbol Add(string name, int id)
		{
			return this.AddSymbol(new NonTerminalSymbol(name, id));
		}
	}
}
