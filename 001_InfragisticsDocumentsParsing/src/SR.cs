using System.Globalization;
using System.Resources;

/// <summary>
/// Gives the library's strings from its embedded resource file, SR.resx.
/// </summary>
internal static class SR
{
	private static readonly ResourceManager _resourceManager = new ResourceManager("Infragistics.Documents.Parsing.SR", typeof(SR).Assembly);

	/// <summary>
	/// Returns the string with the specified name, formatted with <paramref name="args"/> when there are any.
	/// </summary>
	internal static string GetString(string name, params object[] args)
	{
		string value = _resourceManager.GetString(name, CultureInfo.CurrentUICulture);
		if (value == null || args == null || args.Length == 0)
			return value;

		return string.Format(CultureInfo.CurrentCulture, value, args);
	}
}
