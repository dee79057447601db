/*
 * Argument check: throws ArgumentNullException with the parameter name when a value is null.
 */
using System;

namespace Infragistics.Windows.Ime
{
	internal static class CoreUtilities
	{
		#region Methods

		internal static void ValidateNotNull(object value, string name)
		{
			if (value == null)
			{
				throw new ArgumentNullException(name);
			}
		}

		#endregion // Methods
	}
}
