namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Represents a symbol of a <see cref="Grammar"/>: a <see cref="TerminalSymbol"/> or a <see cref="NonTerminalSymbol"/>.
	/// </summary>
	public abstract class Symbol
	{
		#region Constructor

		internal Symbol(string name, int id)
		{
			this._name = name;
			this._id = id;
		}

		#endregion // Constructor

		#region Properties

		/// <summary>
		/// Gets the name of the symbol.
		/// </summary>
		public string Name
		{
			get { return this._name; }
		}

		/// <summary>
		/// Gets the id of the symbol, unique within its <see cref="Grammar"/>.
		/// </summary>
		public int Id
		{
			get { return this._id; }
		}

		internal bool IsNullable { get; set; }

		#endregion // Properties

		#region Methods

		/// <inheritdoc />
		public override string ToString()
		{
			return this._name;
		}

		#endregion // Methods

		#region Member Variables

		private readonly string _name;
		private readonly int _id;

		#endregion // Member Variables
	}
}
