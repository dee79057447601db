namespace Infragistics.Windows.Ime
{
	/// <summary>
	/// The adornment an editor draws under a clause of the IME composition text.
	/// </summary>
	public enum ImeClauseAdornmentStyle
	{
		/// <summary>
		/// No adornment.
		/// </summary>
		None,

		/// <summary>
		/// A dotted underline, for input that has not been converted yet.
		/// </summary>
		DottedLine,

		/// <summary>
		/// A solid underline, for converted text.
		/// </summary>
		SolidLine,

		/// <summary>
		/// A thick solid underline, for the converted clause that is the conversion target.
		/// </summary>
		SolidThickLine
	}
}
