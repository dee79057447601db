namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Represents a token of a <see cref="Grammar"/>, matched by the lexer.
	/// </summary>
	public sealed class TerminalSymbol : Symbol
	{
		#region Constructor

		internal TerminalSymbol(string name, int id)
			: base(name, id)
		{
			this.LexerState = DefaultLexerState;
		}

		#endregion // Constructor

		#region Properties

		/// <summary>
		/// Gets or sets the literal text of the token, or null when it is matched by its <see cref="Pattern"/>.
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Gets or sets the regular expression that matches the token, or null when it is matched by its <see cref="Text"/>.
		/// </summary>
		public string Pattern { get; set; }

		/// <summary>
		/// Gets or sets how the lexer treats the token.
		/// </summary>
		public TerminalFlags Flags { get; set; }

		/// <summary>
		/// Gets or sets the name of the lexer state in which the token is recognized.
		/// </summary>
		public string LexerState { get; set; }

		/// <summary>
		/// Gets or sets the name of the lexer state entered after the token, or null to stay in the current state.
		/// </summary>
		public string NextLexerState { get; set; }

		#endregion // Properties

		#region Constants

		/// <summary>
		/// The name of the lexer state in which the lexer starts.
		/// </summary>
		public const string DefaultLexerState = "Default";

		#endregion // Constants
	}
}
