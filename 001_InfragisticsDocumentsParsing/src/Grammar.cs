using System;
using System.Collections.Generic;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Represents the symbols and productions of a language, from which its lexer and parser work.
	/// </summary>
	public sealed class Grammar
	{
		#region Constructor

		/// <summary>
		/// Creates a new, empty grammar.
		/// </summary>
		public Grammar()
		{
			this._terminalSymbols = new TerminalSymbolCollection(this);
			this._nonTerminalSymbols = new NonTerminalSymbolCollection(this);
		}

		#endregion // Constructor

		#region Properties

		/// <summary>
		/// Gets or sets the name of the grammar.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the regular expression that matches whitespace.
		/// </summary>
		public string WhitespacePattern { get; set; }

		/// <summary>
		/// Gets or sets the symbol that a whole text derives.
		/// </summary>
		public NonTerminalSymbol StartSymbol { get; set; }

		/// <summary>
		/// Gets the terminal symbols of the grammar.
		/// </summary>
		public TerminalSymbolCollection TerminalSymbols
		{
			get { return this._terminalSymbols; }
		}

		/// <summary>
		/// Gets the non-terminal symbols of the grammar.
		/// </summary>
		public NonTerminalSymbolCollection NonTerminalSymbols
		{
			get { return this._nonTerminalSymbols; }
		}

		internal List<Production> Productions
		{
			get { return this._productions; }
		}

		internal NonTerminalSymbol ResolvedStartSymbol { get; private set; }

		internal int TerminalCount { get; private set; }

		internal Lexer Lexer
		{
			get { return this._lexer; }
		}

		#endregion // Properties

		#region Methods

		/// <summary>
		/// Adds a production: the symbol with the id <paramref name="headId"/> derives the symbols with the ids in <paramref name="body"/>.
		/// </summary>
		/// <param name="id">The id of the production.</param>
		/// <param name="headId">The id of the non-terminal symbol that the production defines.</param>
		/// <param name="body">The ids of the symbols that the production derives, in order.</param>
		public void AddProduction(int id, int headId, int[] body)
		{
			this._productionDefinitions.Add((id, headId, body));
		}

		/// <summary>
		/// Sets the id of the symbol that stands for a whole text followed by its end: the start symbol as the parser resolves it.
		/// </summary>
		/// <param name="id">The id of the resolved start symbol.</param>
		public void SetStartSymbolResolvedId(int id)
		{
			this._startSymbolResolvedId = id;
		}

		/// <summary>
		/// Returns the terminal or non-terminal symbol with the specified name, or null if there is none.
		/// </summary>
		/// <param name="name">The name of the symbol.</param>
		public Symbol SymbolFromName(string name)
		{
			return this._terminalSymbols.GetSymbol(name) ?? this._nonTerminalSymbols.GetSymbol(name);
		}

		internal Symbol GetSymbol(int id)
		{
			return id >= 0 && id < this._symbolsById.Count ? this._symbolsById[id] : null;
		}

		internal void RegisterSymbol(Symbol symbol)
		{
			while (this._symbolsById.Count <= symbol.Id)
				this._symbolsById.Add(null);

			this._symbolsById[symbol.Id] = symbol;
		}

		/// <summary>
		/// Binds the productions to their symbols, once every step that defines the grammar has run.
		/// </summary>
		internal void Bind()
		{
			lock (this._productions)
			{
				if (this._lexer != null)
					return;

				foreach ((int Id, int HeadId, int[] Body) definition in this._productionDefinitions)
				{
					Symbol[] body = new Symbol[definition.Body.Length];
					for (int j = 0; j < body.Length; j++)
						body[j] = this.GetBoundSymbol(definition.Id, definition.Body[j]);

					NonTerminalSymbol head = this.GetBoundSymbol(definition.Id, definition.HeadId) as NonTerminalSymbol;
					if (head == null)
						throw new InvalidOperationException(SR.GetString("Grammar_InvalidProductionHead", definition.Id));

					Production production = new Production(definition.Id, head, body);
					this._productions.Add(production);
					head.Productions.Add(production);
				}

				this.ResolvedStartSymbol = this.GetBoundSymbol(-1, this._startSymbolResolvedId) as NonTerminalSymbol;

				foreach (Symbol symbol in this._terminalSymbols)
					this.TerminalCount = Math.Max(this.TerminalCount, symbol.Id + 1);

				this.ComputeNullableAndFirst();
				this._lexer = new Lexer(this);
			}
		}

		private Symbol GetBoundSymbol(int productionId, int id)
		{
			Symbol symbol = this.GetSymbol(id);
			if (symbol == null)
				throw new InvalidOperationException(SR.GetString("Grammar_UndeclaredSymbolId", productionId, id));

			return symbol;
		}

		private void ComputeNullableAndFirst()
		{
			foreach (NonTerminalSymbol symbol in this._nonTerminalSymbols)
				symbol.FirstTerminals = new bool[this.TerminalCount];

			bool changed = true;
			while (changed)
			{
				changed = false;
				foreach (Production production in this._productions)
				{
					bool[] first = production.Head.FirstTerminals;
					bool nullable = true;
					foreach (Symbol symbol in production.Body)
					{
						NonTerminalSymbol nonTerminal = symbol as NonTerminalSymbol;
						if (nonTerminal == null)
						{
							changed |= !first[symbol.Id];
							first[symbol.Id] = true;
						}
						else
						{
							for (int i = 0; i < first.Length; i++)
							{
								if (nonTerminal.FirstTerminals[i] && !first[i])
								{
									first[i] = true;
									changed = true;
								}
							}
						}

						if (!symbol.IsNullable)
						{
							nullable = false;
							break;
						}
					}

					if (nullable && !production.Head.IsNullable)
					{
						production.Head.IsNullable = true;
						changed = true;
					}
				}
			}
		}

		#endregion // Methods

		#region Member Variables

		private readonly TerminalSymbolCollection _terminalSymbols;
		private readonly NonTerminalSymbolCollection _nonTerminalSymbols;
		private readonly List<Symbol> _symbolsById = new List<Symbol>();
		private readonly List<(int Id, int HeadId, int[] Body)> _productionDefinitions = new List<(int Id, int HeadId, int[] Body)>();
		private readonly List<Production> _productions = new List<Production>();
		private int _startSymbolResolvedId = -1;
		private Lexer _lexer;

		#endregion // Member Variables
	}
}
