namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// A production of a <see cref="Grammar"/>: its head derives the symbols of its body.
	/// </summary>
	internal sealed class Production
	{
		internal Production(int id, NonTerminalSymbol head, Symbol[] body)
		{
			this.Id = id;
			this.Head = head;
			this.Body = body;
		}

		internal int Id { get; private set; }

		internal NonTerminalSymbol Head { get; private set; }

		internal Symbol[] Body { get; private set; }
	}
}
