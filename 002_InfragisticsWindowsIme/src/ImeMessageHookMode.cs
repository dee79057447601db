namespace Infragistics.Windows.Ime
{
	/// <summary>
	/// Determines when an IME editor helper hooks the window messages of the editor's window.
	/// </summary>
	public enum ImeMessageHookMode
	{
		/// <summary>
		/// The messages are hooked while the editor element has the keyboard focus.
		/// </summary>
		ImeMessageHookModeAutomaticOnKeyboardFocus
	}
}
