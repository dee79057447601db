using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Describes a global ambiguity: a span of text that a non-terminal symbol derives in more than one way.
	/// </summary>
	public sealed class GlobalAmbiguityContext
	{
		#region Constructor

		internal GlobalAmbiguityContext(NonTerminalSymbol symbol, int start, int length, IList<ReadOnlyCollection<Symbol>> candidates)
		{
			this._symbol = symbol;
			this._start = start;
			this._length = length;
			this._candidates = new ReadOnlyCollection<ReadOnlyCollection<Symbol>>(candidates);
		}

		#endregion // Constructor

		#region Properties

		/// <summary>
		/// Gets the non-terminal symbol whose derivation is ambiguous.
		/// </summary>
		public NonTerminalSymbol Symbol
		{
			get { return this._symbol; }
		}

		/// <summary>
		/// Gets the offset in the text at which the ambiguous span starts.
		/// </summary>
		public int Start
		{
			get { return this._start; }
		}

		/// <summary>
		/// Gets the length of the ambiguous span in the text.
		/// </summary>
		public int Length
		{
			get { return this._length; }
		}

		/// <summary>
		/// Gets the candidate derivations, in production order: each is the sequence of the symbols of its children.
		/// </summary>
		public ReadOnlyCollection<ReadOnlyCollection<Symbol>> Candidates
		{
			get { return this._candidates; }
		}

		/// <summary>
		/// Gets or sets the index in <see cref="Candidates"/> of the derivation from which the syntax tree is built.
		/// </summary>
		public int SelectedCandidateIndex { get; set; }

		#endregion // Properties

		#region Member Variables

		private readonly NonTerminalSymbol _symbol;
		private readonly int _start;
		private readonly int _length;
		private readonly ReadOnlyCollection<ReadOnlyCollection<Symbol>> _candidates;

		#endregion // Member Variables
	}
}
