using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Represents the result of parsing a text: its syntax tree and its syntax errors.
	/// </summary>
	public sealed class SyntaxTree
	{
		internal SyntaxTree(SyntaxNode rootNode, IList<SyntaxError> errors)
		{
			this._rootNode = rootNode;
			this._errors = new ReadOnlyCollection<SyntaxError>(errors);
		}

		/// <summary>
		/// Gets the node of the grammar's start symbol, which holds all the tokens that the parse took.
		/// </summary>
		public SyntaxNode RootNode
		{
			get { return this._rootNode; }
		}

		/// <summary>
		/// Gets the syntax errors of the text, in the order of the text.
		/// </summary>
		public ReadOnlyCollection<SyntaxError> Errors
		{
			get { return this._errors; }
		}

		private readonly SyntaxNode _rootNode;
		private readonly ReadOnlyCollection<SyntaxError> _errors;
	}

	/// <summary>
	/// Represents a node of a <see cref="SyntaxTree"/>: a token, or a grammar rule with its children.
	/// </summary>
	public sealed class SyntaxNode
	{
		internal SyntaxNode(Symbol symbol, int start, int length, string text, bool isMissing, IList<SyntaxNode> children)
		{
			this._symbol = symbol;
			this._start = start;
			this._length = length;
			this._text = text;
			this._isMissing = isMissing;
			this._children = new ReadOnlyCollection<SyntaxNode>(children);
		}

		/// <summary>
		/// Gets the symbol of the node.
		/// </summary>
		public Symbol Symbol
		{
			get { return this._symbol; }
		}

		/// <summary>
		/// Gets the child nodes, in the order of the text.
		/// </summary>
		public ReadOnlyCollection<SyntaxNode> Children
		{
			get { return this._children; }
		}

		/// <summary>
		/// Gets the offset in the text at which the node starts.
		/// </summary>
		public int Start
		{
			get { return this._start; }
		}

		/// <summary>
		/// Gets the length of the node in the text.
		/// </summary>
		public int Length
		{
			get { return this._length; }
		}

		/// <summary>
		/// Gets the text of a token, or null for a grammar rule.
		/// </summary>
		public string Text
		{
			get { return this._text; }
		}

		/// <summary>
		/// Gets a value indicating whether the node stands for a symbol that the text lacks, assumed by error recovery.
		/// </summary>
		public bool IsMissing
		{
			get { return this._isMissing; }
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return this._text == null ? this._symbol.Name : this._symbol.Name + " '" + this._text + "'";
		}

		private readonly Symbol _symbol;
		private readonly int _start;
		private readonly int _length;
		private readonly string _text;
		private readonly bool _isMissing;
		private readonly ReadOnlyCollection<SyntaxNode> _children;
	}

	/// <summary>
	/// Represents a syntax error: a place where the text does not follow the grammar.
	/// </summary>
	public sealed class SyntaxError
	{
		internal SyntaxError(int start, int length, string message)
		{
			this._start = start;
			this._length = length;
			this._message = message;
		}

		/// <summary>
		/// Gets the offset in the text of the token at which the error is.
		/// </summary>
		public int Start
		{
			get { return this._start; }
		}

		/// <summary>
		/// Gets the length of the token at which the error is.
		/// </summary>
		public int Length
		{
			get { return this._length; }
		}

		/// <summary>
		/// Gets the message that describes the error.
		/// </summary>
		public string Message
		{
			get { return this._message; }
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return this._message;
		}

		private readonly int _start;
		private readonly int _length;
		private readonly string _message;
	}
}
