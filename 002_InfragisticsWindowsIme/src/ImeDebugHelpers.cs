/*
 * Writes IME debug traces and turns Win32 message numbers into readable text. Tracing stays off
 * until SetImeDebugOn runs. Because that method is conditional on DEBUG, calls to it are removed
 * in other builds, so WriteImeDebugMessage writes nothing there. GetWinMessageAsString looks a
 * message up in a fixed name table and falls back to hex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Infragistics.Windows.Ime
{
	internal static class ImeDebugHelpers
	{
		#region Members

		/// <summary>
		/// Shared by all callers; only SetImeDebugOn sets it, and nothing here resets it.
		/// </summary>
		private static bool _isImeDebugOn = false;

		/// <summary>
		/// Names for window messages, keyed by message number; any number missing here is printed
		/// as hex instead.
		/// </summary>
		private static readonly Dictionary<int, string> WinMessageNames = new Dictionary<int, string>
		{
			{ 0x0008, "WM_KILLFOCUS" },
			{ 0x0051, "WM_INPUTLANGCHANGE" },
			{ 0x0100, "WM_KEYDOWN" },
			{ 0x0101, "WM_KEYUP" },
			{ 0x010D, "WM_IME_STARTCOMPOSITION" },
			{ 0x010E, "WM_IME_ENDCOMPOSITION" },
			{ 0x010F, "WM_IME_COMPOSITION" },
			{ 0x0201, "WM_LBUTTONDOWN" },
			{ 0x0281, "WM_IME_SETCONTEXT" },
			{ 0x0282, "WM_IME_NOTIFY" },
			{ 0x0283, "WM_IME_CONTROL" },
			{ 0x0284, "WM_IME_COMPOSITIONFULL" },
			{ 0x0285, "WM_IME_SELECT" },
			{ 0x0286, "WM_IME_CHAR" },
			{ 0x0290, "WM_IME_KEYDOWN" },
			{ 0x0291, "WM_IME_KEYUP" },
		};

		#endregion // Members

		#region Methods

		/// <summary>
		/// Turns the IME debug messages on in debug builds.
		/// </summary>
		[Conditional("DEBUG")]
		internal static void SetImeDebugOn()
		{
			_isImeDebugOn = true;
		}

		internal static void WriteImeDebugMessage(string message, string debugId)
		{
			if (_isImeDebugOn)
			{
				// Uses the trace category "IME". A non-null debugId prefixes the text, e.g. "[ed1]
				// start"; with a null debugId the message is written as is.
				Trace.WriteLine(debugId == null ? message : "[" + debugId + "] " + message, "IME");
			}
		}

		internal static string GetWinMessageAsString(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam)
		{
			string messageName;
			if (!WinMessageNames.TryGetValue(message, out messageName))
			{
				// Unknown numbers get at least four uppercase hex digits, e.g. 272 becomes
				// "0x0110".
				messageName = "0x" + message.ToString("X4");
			}

			return messageName + " (hwnd: 0x" + hwnd.ToString("X") + ", wParam: 0x" + wParam.ToString("X") + ", lParam: 0x" + lParam.ToString("X") + ")";
		}

		#endregion // Methods
	}
}
