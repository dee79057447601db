/*
 * Parses the tokens of a text with an Earley chart: one set of dotted items per position between
 * taken tokens, filled by Close and advanced by Scan. When no item waits for a token, the parser
 * reports an error and recovers. It can assume missing symbols, chosen by costs that GetCost
 * computes through the items in progress, or skip tokens, or drop earlier tokens in RecoverBefore.
 * Assumed symbols are recorded by position. After the last token, BuildChildren walks the chart
 * backwards to build the syntax tree and asks the language to pick between ambiguous derivations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Parses a text with the <see cref="Grammar"/> of a <see cref="LanguageBase"/>: an Earley chart over the grammar's productions,
	/// with error recovery by assumed missing symbols and skipped tokens, then a syntax tree built from the chart.
	/// </summary>
	internal sealed class Parser
	{
		#region Constructor

		internal Parser(LanguageBase language)
		{
			this._language = language;
			this._grammar = language.Grammar;
		}

		#endregion // Constructor

		#region Methods

		#region Parse

		internal SyntaxTree Parse(string text)
		{
			Production goal = this._grammar.ResolvedStartSymbol.Productions[0];
			this._sets.Add(new EarleySet());
			this.Add(this._sets[0], goal, 0, 0);
			this.Close(0);

			bool recovering = false;
			int takenLater = -1; // while recovering: the index of a later token that can be taken where the tokens are skipped, or -1
			List<Token> tokens = new List<Token>(this._grammar.Lexer.Tokenize(text));
			// Trivia never reaches the chart, so chart positions count only taken tokens.
			tokens.RemoveAll(token => (token.Symbol.Flags & TerminalFlags.Trivia) != 0);
			for (int i = 0; i < tokens.Count; i++)
			{
				Token token = tokens[i];
				// position counts the tokens taken so far, not i, because skipped tokens are never
				// added to the chart.
				int position = this._tokens.Count;
				if (!this._sets[position].Waiting.ContainsKey(token.Symbol))
				{
					// Only the first token of a run of skipped tokens reports an error.
					if (!recovering)
						this.ReportError(position, token);

					if ((token.Symbol.Flags & TerminalFlags.EndOfStream) != 0)
					{
						// The end of the text is never skipped: missing symbols are assumed, after
						// dropping taken tokens if needed, until it can be taken.
						this.RecoverBefore(token.Symbol);
					}
					else if (!this.AssumeMissingSymbol(position, token.Symbol))
					{
						// takenLater is computed once per run. While a later token fits at this
						// position, the tokens before it are skipped instead of rewinding.
						if (!recovering)
							takenLater = tokens.FindIndex(i + 1, later => this.CanTake(position, later.Symbol));

						if (takenLater >= 0 || !this.RecoverBefore(token.Symbol))
						{
							recovering = true;
							continue;
						}
					}
				}

				// Here an item waits for the token, either directly or after the recovery above,
				// so Scan finds it in Waiting.
				recovering = false;
				this.Scan(token);
			}

			// The last taken token is the end of the text, so the start symbol's node spans every
			// taken token before it.
			int end = this._tokens.Count - 1;
			SyntaxNode root = this.CreateNode(this._grammar.StartSymbol, 0, end, this.BuildChildren(this._grammar.StartSymbol, 0, end));
			return new SyntaxTree(root, this._errors);
		}

		#endregion // Parse

		#region Chart

		private static long GetKey(Production production, int dot, int origin)
		{
			// The production id sits above bit 40, the dot in bits 32 to 39 and the origin in the
			// low 32 bits; keys stay distinct while dots are below 256.
			return ((long)production.Id << 40) | ((long)dot << 32) | (uint)origin;
		}

		private static long GetKey(Symbol symbol, int position)
		{
			return ((long)symbol.Id << 32) | (uint)position;
		}

		private static long GetKey(Symbol symbol, int start, int end)
		{
			// Mixes end into the high bits of the symbol-and-start key; it is used only for the
			// in-progress set of BuildChildren.
			return GetKey(symbol, start) ^ ((long)end << 48);
		}

		private void Add(EarleySet set, Production production, int dot, int origin)
		{
			// Keys dedupe items within a set, and BuildChildren later looks items up by the same
			// key.
			if (set.Keys.Add(GetKey(production, dot, origin)))
				set.Items.Add(new EarleyItem(production, dot, origin));
		}

		private void Close(int position)
		{
			EarleySet set = this._sets[position];
			// Items works as a worklist: items added while processing are appended and reached by
			// this same loop through Processed.
			while (set.Processed < set.Items.Count)
			{
				EarleyItem item = set.Items[set.Processed++];
				Symbol next = item.Next;
				if (next == null)
				{
					NonTerminalSymbol head = item.Production.Head;
					List<int> origins;
					if (!set.Completed.TryGetValue(head, out origins))
						set.Completed.Add(head, origins = new List<int>());

					// A head completes from a given origin only once per set, so the items waiting
					// for it advance only once.
					if (origins.Contains(item.Origin))
						continue;

					origins.Add(item.Origin);
					List<EarleyItem> waiting;
					if (this._sets[item.Origin].Waiting.TryGetValue(head, out waiting))
					{
						for (int i = 0; i < waiting.Count; i++)
							this.Add(set, waiting[i].Production, waiting[i].Dot + 1, waiting[i].Origin);
					}
				}
				else
				{
					List<EarleyItem> waiting;
					if (!set.Waiting.TryGetValue(next, out waiting))
						set.Waiting.Add(next, waiting = new List<EarleyItem>());

					// Terminals are recorded too, because Scan and error recovery look up the
					// items waiting for a terminal here.
					waiting.Add(item);
					NonTerminalSymbol nonTerminal = next as NonTerminalSymbol;
					if (nonTerminal == null)
						continue;

					// Predicted makes each non-terminal's productions get added only once per set.
					if (set.Predicted.Add(nonTerminal))
					{
						foreach (Production production in nonTerminal.Productions)
							this.Add(set, production, 0, position);
					}

					List<int> origins;
					// An item waiting for a nullable symbol advances at once. An item waiting for
					// a symbol already completed here from this same position (so over no tokens)
					// would otherwise miss that completion, which advanced only the items already
					// waiting when it was processed.
					if (nonTerminal.IsNullable || (set.Completed.TryGetValue(nonTerminal, out origins) && origins.Contains(position)))
						this.Add(set, item.Production, item.Dot + 1, item.Origin);
				}
			}
		}

		private void Scan(Token token)
		{
			int position = this._tokens.Count;
			EarleySet next = new EarleySet();
			// The dictionary indexer throws KeyNotFoundException unless some item in this set
			// waits for the token's symbol.
			foreach (EarleyItem item in this._sets[position].Waiting[token.Symbol])
				this.Add(next, item.Production, item.Dot + 1, item.Origin);

			this._tokens.Add(token);
			this._sets.Add(next);
			this.Close(position + 1);
		}

		#endregion // Chart

		#region Error Recovery

		/// <summary>
		/// Returns the symbol that an item in progress expects next and that error recovery may name or assume, or null.
		/// </summary>
		private static Symbol GetRecoverableSymbol(EarleyItem item)
		{
			Symbol next = item.Next;
			// Dot > 0 limits recovery to productions already begun, so a missing symbol is never
			// assumed as the first symbol of a production.
			return next != null && item.Dot > 0 && IsRecoverable(item.Production.Head, next) ? next : null;
		}

		/// <summary>
		/// Returns whether error recovery may name or assume the symbol within the head: it is neither suppressed there nor the end of the text.
		/// </summary>
		private static bool IsRecoverable(NonTerminalSymbol head, Symbol symbol)
		{
			TerminalSymbol terminal = symbol as TerminalSymbol;
			return !head.IsErrorRecoverySuppressed(symbol) && (terminal == null || (terminal.Flags & TerminalFlags.EndOfStream) == 0);
		}

		private void ReportError(int position, Token token)
		{
			// Keyed by symbol id, so the expected names come out in id order with duplicate
			// symbols dropped.
			SortedDictionary<int, Symbol> expected = new SortedDictionary<int, Symbol>();
			foreach (EarleyItem item in this._sets[position].Items)
			{
				Symbol symbol = GetRecoverableSymbol(item);
				if (symbol != null)
					expected[symbol.Id] = symbol;
			}

			List<string> names = new List<string>();
			foreach (Symbol symbol in expected.Values)
			{
				TerminalSymbol terminal = symbol as TerminalSymbol;
				// A symbol with no alias is named by its literal text; terminals without literal
				// text and non-terminals without an alias are left out.
				string name = this._language.GetErrorAlias(symbol) ?? (terminal != null ? terminal.Text : null);
				if (name != null && !names.Contains(name))
					names.Add(name);
			}

			string found = (token.Symbol.Flags & TerminalFlags.EndOfStream) != 0
				? SR.GetString("SyntaxError_EndOfText")
				: SR.GetString("SyntaxError_Token", token.Text);
			string message = names.Count == 0
				? SR.GetString("SyntaxError_Unexpected", found)
				: SR.GetString("SyntaxError_UnexpectedExpecting", found, string.Join(", ", names));
			// The end-of-stream token has empty text, so its error has zero length at the end of
			// the text.
			this._errors.Add(new SyntaxError(token.Start, token.Text.Length, message));
		}

		/// <summary>
		/// Returns whether the token can be taken at the position, at once or after one assumed missing symbol.
		/// </summary>
		private bool CanTake(int position, TerminalSymbol token)
		{
			return this._sets[position].Waiting.ContainsKey(token) || this.GetMissingSymbol(position, token) != null;
		}

		/// <summary>
		/// Assumes one missing symbol, expected by an item in progress, after which the token can be taken.
		/// </summary>
		private bool AssumeMissingSymbol(int position, TerminalSymbol token)
		{
			Symbol missing = this.GetMissingSymbol(position, token);
			if (missing != null)
				this.AssumeMissingSymbol(position, missing);

			return missing != null;
		}

		/// <summary>
		/// Returns the missing symbol, expected by an item in progress, after which the token can be taken, or null.
		/// </summary>
		private Symbol GetMissingSymbol(int position, TerminalSymbol token)
		{
			Dictionary<long, int> parentCosts = new Dictionary<long, int>();
			Symbol best = null;
			foreach (EarleyItem item in this._sets[position].Items)
			{
				Symbol symbol = GetRecoverableSymbol(item);
				// Among the symbols after which the token fits at once (cost zero from the next
				// dot), the lowest id wins. Checking the id first skips GetCost for symbols that
				// could not win, and parentCosts is shared across items.
				if (symbol != null && !symbol.IsNullable && (best == null || symbol.Id < best.Id)
					&& this.GetCost(position, item.Production, item.Dot + 1, item.Origin, token, parentCosts) == 0)
				{
					best = symbol;
				}
			}

			return best;
		}

		private void AssumeMissingSymbol(int position, Symbol symbol)
		{
			EarleySet set = this._sets[position];
			// Recorded by symbol and position, so GetDerivations can place a zero-length missing
			// child there.
			this._missingSymbols.Add(GetKey(symbol, position));
			foreach (EarleyItem item in set.Waiting[symbol])
			{
				// Only items that may recover advance; an item waiting for the symbol at its first
				// position, or where it is suppressed, does not.
				if (GetRecoverableSymbol(item) != null)
					this.Add(set, item.Production, item.Dot + 1, item.Origin);
			}

			// Close resumes at Processed, so it handles only the items just added.
			this.Close(position);
		}

		/// <summary>
		/// Assumes missing symbols until the token can be taken, first dropping the last tokens taken where no symbol may be assumed
		/// (for the end of the text: where none may be assumed on the way to it); returns false, and changes nothing, where that fails.
		/// </summary>
		private bool RecoverBefore(TerminalSymbol token)
		{
			int position = this._tokens.Count;
			EarleyItem best;
			// Walks back over the taken tokens until some item at that position can reach the
			// token by assumed symbols. For a token other than the end of the text, the walk fails
			// at any position where some symbol could be assumed; at position 0 it fails in every
			// case.
			while (this.GetCheapestItem(position, token, out best) == Infinite)
			{
				if (position == 0 || ((token.Flags & TerminalFlags.EndOfStream) == 0 && this._sets[position].Items.Exists(item => GetRecoverableSymbol(item) != null)))
					return false;

				position--;
			}

			// The low 32 bits of a missing-symbol key are its position, so records after the kept
			// position go with the dropped sets and tokens.
			this._missingSymbols.RemoveWhere(key => (int)key > position);
			this._sets.RemoveRange(position + 1, this._tokens.Count - position);
			this._tokens.RemoveRange(position, this._tokens.Count - position);
			// Each round assumes the next symbol of the cheapest item, until some item waits for
			// the token.
			while (this.GetCheapestItem(position, token, out best) > 0)
				this.AssumeMissingSymbol(position, best.Next);

			return true;
		}

		/// <summary>
		/// Returns how many missing symbols must be assumed at the position before the token can be taken,
		/// with the item in progress whose next symbol is the first of them.
		/// </summary>
		private int GetCheapestItem(int position, TerminalSymbol token, out EarleyItem best)
		{
			EarleySet set = this._sets[position];
			best = default(EarleyItem);
			if (set.Waiting.ContainsKey(token))
				return 0;

			Dictionary<long, int> parentCosts = new Dictionary<long, int>();
			int bestCost = Infinite;
			foreach (EarleyItem item in set.Items)
			{
				Symbol symbol = GetRecoverableSymbol(item);
				if (symbol == null || symbol.IsNullable)
					continue;

				int cost = this.GetCost(position, item.Production, item.Dot, item.Origin, token, parentCosts);
				// Ties prefer the larger origin, which is the innermost item in progress, then the
				// lower symbol id. A bestCost below Infinite means best has already been set.
				if (cost < bestCost || (cost == bestCost && cost < Infinite
					&& (item.Origin > best.Origin || (item.Origin == best.Origin && symbol.Id < best.Next.Id))))
				{
					best = item;
					bestCost = cost;
				}
			}

			return bestCost;
		}

		/// <summary>
		/// Returns how many missing symbols must be assumed, from the item at the position, before the token can be taken.
		/// </summary>
		private int GetCost(int position, Production production, int dot, int origin, TerminalSymbol token, Dictionary<long, int> parentCosts)
		{
			int cost = 0;
			// Example: for A -> '(' E ')' at dot 1 and token ';', with E non-nullable and ';' not
			// among E's first terminals, E and ')' give cost 2. A parent S -> A ';' then takes ';'
			// at once, so the total is 2.
			for (int i = dot; i < production.Body.Length; i++)
			{
				Symbol symbol = production.Body[i];
				NonTerminalSymbol nonTerminal = symbol as NonTerminalSymbol;
				// A non-terminal that can begin with the token ends the count here; one that
				// cannot counts as one wholly missing symbol.
				if (symbol == token || (nonTerminal != null && nonTerminal.FirstTerminals[token.Id]))
					return cost;

				if (symbol.IsNullable)
					continue;

				// A suppressed symbol, or the end of the text when it is not the token, blocks
				// this path.
				if (!IsRecoverable(production.Head, symbol))
					return Infinite;

				cost++;
			}

			NonTerminalSymbol head = production.Head;
			// Once the body is used up, the cost continues in the items that waited for the head
			// at its origin. That cost depends only on head and origin, which is why they form the
			// memo key.
			long key = GetKey(head, origin);
			int parentCost;
			if (!parentCosts.TryGetValue(key, out parentCost))
			{
				// Seeding Infinite before recursing ends cycles that return to the same head and
				// origin.
				parentCosts[key] = Infinite;
				parentCost = Infinite;
				List<EarleyItem> waiting;
				if (this._sets[origin].Waiting.TryGetValue(head, out waiting))
				{
					foreach (EarleyItem parent in waiting)
						parentCost = Math.Min(parentCost, this.GetCost(position, parent.Production, parent.Dot + 1, parent.Origin, token, parentCosts));
				}

				parentCosts[key] = parentCost;
			}

			return Math.Min(Infinite, cost + parentCost);
		}

		#endregion // Error Recovery

		#region Syntax Tree

		private List<SyntaxNode> BuildChildren(NonTerminalSymbol symbol, int start, int end)
		{
			long key = GetKey(symbol, start, end);
			// Marks this span as in progress; a candidate that would rebuild a span already being
			// built is dropped, which ends cyclic derivations.
			this._nodesInProgress.Add(key);

			List<List<Child>> candidates = new List<List<Child>>();
			foreach (Production production in symbol.Productions)
			{
				// Only productions completed here from start can derive this span.
				if (!this._sets[end].Keys.Contains(GetKey(production, production.Body.Length, start)))
					continue;

				foreach (List<Child> candidate in this.GetDerivations(production, production.Body.Length, start, end))
				{
					if (!candidate.Exists(child => child.Symbol is NonTerminalSymbol && !child.IsMissing && this._nodesInProgress.Contains(GetKey(child.Symbol, child.Start, child.End))))
						candidates.Add(candidate);
				}
			}

			int selected = 0;
			if (candidates.Count > 1)
			{
				List<ReadOnlyCollection<Symbol>> symbols = new List<ReadOnlyCollection<Symbol>>();
				foreach (List<Child> candidate in candidates)
					symbols.Add(new ReadOnlyCollection<Symbol>(candidate.ConvertAll(child => child.Symbol)));

				// When more than one derivation survives, the language picks one by index; the
				// context gives offsets and lengths in the text, not in tokens.
				GlobalAmbiguityContext context = new GlobalAmbiguityContext(symbol, this.GetOffset(start), this.GetLength(start, end), symbols);
				this._language.OnGlobalAmbiguityDetected(context);
				selected = context.SelectedCandidateIndex;
			}

			List<SyntaxNode> nodes = new List<SyntaxNode>();
			if (candidates.Count > 0)
			{
				foreach (Child child in candidates[selected])
				{
					NonTerminalSymbol nonTerminal = child.Symbol as NonTerminalSymbol;
					if (child.IsMissing)
					{
						// An assumed missing child becomes a zero-length node with no children:
						// empty text for a terminal, null text for a non-terminal.
						nodes.Add(new SyntaxNode(child.Symbol, this.GetOffset(child.Start), 0, nonTerminal == null ? string.Empty : null, true, new SyntaxNode[0]));
					}
					else if (nonTerminal == null)
					{
						Token token = this._tokens[child.Start];
						nodes.Add(new SyntaxNode(token.Symbol, token.Start, token.Text.Length, token.Text, false, new SyntaxNode[0]));
					}
					else
					{
						List<SyntaxNode> children = this.BuildChildren(nonTerminal, child.Start, child.End);
						// A non-terminal whose name starts with an underscore is flattened into
						// its parent; a node with a single child is replaced by that child unless
						// PreventPruning is set.
						if (nonTerminal.Name.StartsWith("_", StringComparison.Ordinal))
							nodes.AddRange(children);
						else if (children.Count == 1 && !nonTerminal.PreventPruning)
							nodes.Add(children[0]);
						else
							nodes.Add(this.CreateNode(nonTerminal, child.Start, child.End, children));
					}
				}
			}

			this._nodesInProgress.Remove(key);
			return nodes;
		}

		/// <summary>
		/// Returns the ways in which the first symbols of the production, up to the dot, derive the tokens from start to end.
		/// </summary>
		private IEnumerable<List<Child>> GetDerivations(Production production, int dot, int start, int end)
		{
			// With no symbols left, a derivation exists only if the span is empty; the new list
			// yielded here is the one that later calls append to.
			if (dot == 0)
			{
				if (start == end)
					yield return new List<Child>();

				yield break;
			}

			Symbol symbol = production.Body[dot - 1];
			List<Child> lastChildren = new List<Child>();
			// Candidates for the last symbol ending at end are an assumed missing symbol, the
			// token just before end, or a completion from any origin within the span.
			if (this._missingSymbols.Contains(GetKey(symbol, end)))
				lastChildren.Add(new Child(symbol, end, end, true));

			List<int> origins;
			if (symbol is TerminalSymbol)
			{
				if (end > start && this._tokens[end - 1].Symbol == symbol)
					lastChildren.Add(new Child(symbol, end - 1, end, false));
			}
			else if (this._sets[end].Completed.TryGetValue((NonTerminalSymbol)symbol, out origins))
			{
				foreach (int origin in origins)
				{
					if (origin >= start)
						lastChildren.Add(new Child(symbol, origin, end, false));
				}
			}

			long previous = GetKey(production, dot - 1, start);
			foreach (Child last in lastChildren)
			{
				// The item before this symbol must exist in the set where the last child starts,
				// which prunes splits the chart never made.
				if (!this._sets[last.Start].Keys.Contains(previous))
					continue;

				foreach (List<Child> derivation in this.GetDerivations(production, dot - 1, start, last.Start))
				{
					derivation.Add(last);
					yield return derivation;
				}
			}
		}

		private SyntaxNode CreateNode(NonTerminalSymbol symbol, int start, int end, List<SyntaxNode> children)
		{
			return new SyntaxNode(symbol, this.GetOffset(start), this.GetLength(start, end), null, false, children);
		}

		/// <summary>
		/// Returns the offset in the text at which the token at the position starts.
		/// </summary>
		private int GetOffset(int position)
		{
			return this._tokens[position].Start;
		}

		/// <summary>
		/// Returns the length in the text of the tokens from start to end.
		/// </summary>
		private int GetLength(int start, int end)
		{
			// Spans from the first token's start to the last token's end, so trivia between them
			// is included; an empty span has length 0.
			return end > start ? this._tokens[end - 1].End - this._tokens[start].Start : 0;
		}

		#endregion // Syntax Tree

		#endregion // Methods

		#region Nested Types

		/// <summary>
		/// A production with a dot and the position where it began; Next is null once the dot
		/// passes the end of the body.
		/// </summary>
		private struct EarleyItem
		{
			internal EarleyItem(Production production, int dot, int origin)
			{
				this.Production = production;
				this.Dot = dot;
				this.Origin = origin;
			}

			internal readonly Production Production;
			internal readonly int Dot;
			internal readonly int Origin;

			internal Symbol Next
			{
				get { return this.Dot < this.Production.Body.Length ? this.Production.Body[this.Dot] : null; }
			}
		}

		private sealed class EarleySet
		{
			internal readonly List<EarleyItem> Items = new List<EarleyItem>();
			internal readonly HashSet<long> Keys = new HashSet<long>();
			/// <summary>
			/// Items in progress, keyed by the symbol after their dot, terminals included.
			/// </summary>
			internal readonly Dictionary<Symbol, List<EarleyItem>> Waiting = new Dictionary<Symbol, List<EarleyItem>>();
			/// <summary>
			/// For each head completed at this set, the origins it completed from.
			/// </summary>
			internal readonly Dictionary<NonTerminalSymbol, List<int>> Completed = new Dictionary<NonTerminalSymbol, List<int>>();
			internal readonly HashSet<NonTerminalSymbol> Predicted = new HashSet<NonTerminalSymbol>();
			/// <summary>
			/// Worklist cursor of Close: every item before it has been processed.
			/// </summary>
			internal int Processed;
		}

		private struct Child
		{
			/// <summary>
			/// Start and End are token positions; a missing child has Start equal to End.
			/// </summary>
			internal Child(Symbol symbol, int start, int end, bool isMissing)
			{
				this.Symbol = symbol;
				this.Start = start;
				this.End = end;
				this.IsMissing = isMissing;
			}

			internal readonly Symbol Symbol;
			internal readonly int Start;
			internal readonly int End;
			internal readonly bool IsMissing;
		}

		#endregion // Nested Types

		#region Member Variables

		/// <summary>
		/// Cost of an impossible recovery. It is half of int.MaxValue, so adding it to another cost
		/// capped at Infinite cannot overflow.
		/// </summary>
		private const int Infinite = int.MaxValue / 2;

		private readonly LanguageBase _language;
		private readonly Grammar _grammar;
		/// <summary>
		/// One set per position, so there is one more set than taken tokens.
		/// </summary>
		private readonly List<EarleySet> _sets = new List<EarleySet>();
		private readonly List<Token> _tokens = new List<Token>();
		/// <summary>
		/// Keys of the symbols assumed missing, by symbol and by the position where each was
		/// assumed.
		/// </summary>
		private readonly HashSet<long> _missingSymbols = new HashSet<long>();
		private readonly HashSet<long> _nodesInProgress = new HashSet<long>();
		private readonly List<SyntaxError> _errors = new List<SyntaxError>();

		#endregion // Member Variables
	}
}
