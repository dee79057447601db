using System.Windows;

namespace Infragistics.Windows.Ime
{
	/// <summary>
	/// The editor an <see cref="ImeEditorHelper"/> inserts IME text into.
	/// </summary>
	internal interface IImeEditor
	{
		#region Properties

		/// <summary>
		/// When the helper hooks the window messages.
		/// </summary>
		ImeMessageHookMode ImeMessageHookMode { get; }

		/// <summary>
		/// The element that takes the keyboard focus and whose window receives the IME messages.
		/// </summary>
		UIElement EditorElement { get; }

		/// <summary>
		/// The offset of the start of the selection (the caret offset when nothing is selected).
		/// </summary>
		int SelectionStart { get; }

		/// <summary>
		/// The composition state of this editor.
		/// </summary>
		ImeEditorHelperState ImeEditorHelperState { get; }

		/// <summary>
		/// A name that identifies this editor in debug messages.
		/// </summary>
		string DebugId { get; }

		/// <summary>
		/// Where the composition window is placed, in the window's client coordinates in device pixels.
		/// </summary>
		Rect PreferredCompositionWindowRect { get; }

		#endregion // Properties

		#region Methods

		/// <summary>
		/// Returns the area of the text from <paramref name="startOffset"/> to <paramref name="endOffset"/>, which the candidate window must not cover, in the window's client coordinates in device pixels.
		/// </summary>
		Rect GetCandidateWindowExclusionRect(int startOffset, int endOffset);

		/// <summary>
		/// Inserts <paramref name="text"/> at <paramref name="offset"/>, adorned with <paramref name="adornmentStyle"/>.
		/// </summary>
		void InsertText(int offset, string text, bool selectInsertedText, ImeClauseAdornmentStyle adornmentStyle);

		/// <summary>
		/// Deletes <paramref name="length"/> characters from <paramref name="offset"/>.
		/// </summary>
		void DeleteRange(int offset, int length);

		/// <summary>
		/// Selects <paramref name="length"/> characters from <paramref name="offset"/>.
		/// </summary>
		void SetSelection(int offset, int length);

		/// <summary>
		/// Called before a composition starts.
		/// </summary>
		void OnCompositionStarting();

		/// <summary>
		/// Called when a composition ends; <paramref name="compositionDiscarded"/> is true when its text was removed rather than committed.
		/// </summary>
		void OnCompositionEnding(bool compositionDiscarded);

		#endregion // Methods
	}
}
