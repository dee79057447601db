using System;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Describes how the lexer treats a <see cref="TerminalSymbol"/>.
	/// </summary>
	[Flags]
	public enum TerminalFlags
	{
		/// <summary>
		/// A plain token, matched by its text or pattern.
		/// </summary>
		None = 0,

		/// <summary>
		/// Whitespace, a new line or a comment: reported by the lexer, skipped by the parser.
		/// </summary>
		Trivia = 1,

		/// <summary>
		/// A keyword: its text matches case-insensitively and wins over other tokens of equal length.
		/// </summary>
		Keyword = 2,

		/// <summary>
		/// The token that the lexer appends at the end of the text.
		/// </summary>
		EndOfStream = 4,

		/// <summary>
		/// The token that takes a character that nothing else matches.
		/// </summary>
		Unrecognized = 8
	}
}
