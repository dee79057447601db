/*
 * Holds one clause of the IME composition text, with its adornment, start offset and length, all
 * set once by the constructor. It can also format an array of clauses as readable text.
 */
using System.Linq;

namespace Infragistics.Windows.Ime
{
	/// <summary>
	/// A clause of the IME composition text as it is shown in the editor.
	/// </summary>
	internal class ImeClauseInfo
	{
		#region Constructor

		internal ImeClauseInfo(string text, ImeClauseAdornmentStyle adornmentStyle, int startOffset, int length)
		{
			this.Text = text;
			this.AdornmentStyle = adornmentStyle;
			this.StartOffset = startOffset;
			this.Length = length;
		}

		#endregion // Constructor

		#region Properties

		internal string Text { get; private set; }

		internal ImeClauseAdornmentStyle AdornmentStyle { get; private set; }

		internal int StartOffset { get; private set; }

		internal int Length { get; private set; }

		#endregion // Properties

		#region Methods

		/// <summary>
		/// A null array returns "null" and an empty array returns an empty string. Each clause is
		/// written as {'text', style, start, length}, for example {'ab', SolidLine, 0, 2}, with
		/// clauses joined by ", ".
		/// </summary>
		internal static string ArrayToString(ImeClauseInfo[] clauses)
		{
			if (clauses == null)
			{
				return "null";
			}

			return string.Join(", ", clauses.Select(clause => "{'" + clause.Text + "', " + clause.AdornmentStyle + ", " + clause.StartOffset + ", " + clause.Length + "}"));
		}

		#endregion // Methods
	}
}
