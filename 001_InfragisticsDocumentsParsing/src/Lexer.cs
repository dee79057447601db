/*
 * Splits a text into tokens by longest match among the terminals of the current lexer state, with
 * keyword terminals winning ties, and switches state when the matched terminal names a next state.
 * The constructor groups the terminals by state and compiles their patterns once. Tokenize then
 * calls Match for each candidate at each position, and it always ends the list with a zero-length
 * end-of-stream token.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// A token that the <see cref="Lexer"/> found in a text.
	/// </summary>
	internal sealed class Token
	{
		internal Token(TerminalSymbol symbol, int start, string text)
		{
			this.Symbol = symbol;
			this.Start = start;
			this.Text = text;
		}

		internal TerminalSymbol Symbol { get; private set; }

		internal int Start { get; private set; }

		internal string Text { get; private set; }

		internal int End
		{
			get { return this.Start + this.Text.Length; }
		}
	}

	/// <summary>
	/// Splits a text into the <see cref="TerminalSymbol"/>s of a <see cref="Grammar"/>, following its lexer states.
	/// </summary>
	internal sealed class Lexer
	{
		#region Constructor

		internal Lexer(Grammar grammar)
		{
			foreach (TerminalSymbol terminal in grammar.TerminalSymbols)
			{
				if ((terminal.Flags & TerminalFlags.EndOfStream) != 0)
					this._endOfStream = terminal;
				else if ((terminal.Flags & TerminalFlags.Unrecognized) != 0)
					this._unrecognized = terminal;

				// A terminal with neither text nor pattern can never match, so no state lists it;
				// the flagged terminals above are still recorded first.
				if (terminal.Text == null && terminal.Pattern == null)
					continue;

				List<TerminalSymbol> terminals;
				if (!this._terminalsByState.TryGetValue(terminal.LexerState, out terminals))
					this._terminalsByState.Add(terminal.LexerState, terminals = new List<TerminalSymbol>());

				terminals.Add(terminal);
				if (terminal.Pattern != null)
					this._patterns.Add(terminal, new Regex(@"\G(?:" + terminal.Pattern + ")", RegexOptions.CultureInvariant));
			}
		}

		#endregion // Constructor

		#region Methods

		/// <summary>
		/// Returns the tokens of the text, trivia included, ending with the end-of-stream token.
		/// </summary>
		internal List<Token> Tokenize(string text)
		{
			List<Token> tokens = new List<Token>();
			string state = TerminalSymbol.DefaultLexerState;
			int position = 0;
			while (position < text.Length)
			{
				TerminalSymbol best = null;
				int bestLength = 0;
				List<TerminalSymbol> terminals;
				if (this._terminalsByState.TryGetValue(state, out terminals))
				{
					foreach (TerminalSymbol terminal in terminals)
					{
						int length = this.Match(terminal, text, position);
						// Longest match wins. At equal nonzero length a keyword displaces a
						// non-keyword, so "select" matched by both a keyword and an identifier
						// pattern becomes the keyword whatever the list order; otherwise the
						// earlier terminal keeps the tie. A nonzero bestLength also means best is
						// already set here.
						if (length > bestLength
							|| (length == bestLength && length > 0 && (terminal.Flags & TerminalFlags.Keyword) != 0 && (best.Flags & TerminalFlags.Keyword) == 0))
						{
							best = terminal;
							bestLength = length;
						}
					}
				}

				// When no terminal matched in this state, one character becomes an unrecognized
				// token so scanning still advances, and the state stays unchanged.
				if (best == null)
				{
					best = this._unrecognized;
					bestLength = 1;
				}
				else if (best.NextLexerState != null)
				{
					state = best.NextLexerState;
				}

				tokens.Add(new Token(best, position, text.Substring(position, bestLength)));
				position += bestLength;
			}

			tokens.Add(new Token(this._endOfStream, text.Length, string.Empty));
			return tokens;
		}

		private int Match(TerminalSymbol terminal, string text, int position)
		{
			if (terminal.Pattern != null)
			{
				Match match = this._patterns[terminal].Match(text, position);
				return match.Success ? match.Length : 0;
			}

			// Keyword literals compare case-insensitively; other literals compare exactly.
			StringComparison comparison = (terminal.Flags & TerminalFlags.Keyword) != 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			return text.AsSpan(position).StartsWith(terminal.Text.AsSpan(), comparison) ? terminal.Text.Length : 0;
		}

		#endregion // Methods

		#region Member Variables

		private readonly Dictionary<string, List<TerminalSymbol>> _terminalsByState = new Dictionary<string, List<TerminalSymbol>>();
		private readonly Dictionary<TerminalSymbol, Regex> _patterns = new Dictionary<TerminalSymbol, Regex>();
		private readonly TerminalSymbol _endOfStream;
		private readonly TerminalSymbol _unrecognized;

		#endregion // Member Variables
	}
}
