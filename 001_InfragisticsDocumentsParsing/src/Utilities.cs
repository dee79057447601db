using System.Diagnostics;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Helpers shared by the parsing classes.
	/// </summary>
	internal static class Utilities
	{
		/// <summary>
		/// Fails a debug assertion with the specified message; does nothing in release builds.
		/// </summary>
		[Conditional("DEBUG")]
		internal static void DebugFail(string message)
		{
			Debug.Fail(message);
		}
	}
}
