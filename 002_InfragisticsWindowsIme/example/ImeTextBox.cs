/*
 * Adapts a WPF TextBox to IImeEditor so that an ImeEditorHelper can drive IME composition in it.
 * The helper is created with the box and disposed when the box unloads. Edits are made through the
 * TextBox selection, by selecting a range and replacing SelectedText, with offsets as character
 * indices into Text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Infragistics.Windows.Ime.Example
{
	/// <summary>
	/// A text box that takes its IME text through an <see cref="ImeEditorHelper"/>.
	/// </summary>
	internal class ImeTextBox : TextBox, IImeEditor
	{
		#region Constructor

		internal ImeTextBox()
		{
			this._imeEditorHelper = new ImeEditorHelper(this);
			this.Unloaded += this.OnUnloaded;
		}

		#endregion // Constructor

		#region IImeEditor

		public ImeMessageHookMode ImeMessageHookMode
		{
			get { return ImeMessageHookMode.ImeMessageHookModeAutomaticOnKeyboardFocus; }
		}

		public UIElement EditorElement
		{
			get { return this; }
		}

		public ImeEditorHelperState ImeEditorHelperState
		{
			get { return this._imeEditorHelperState; }
		}

		public string DebugId
		{
			get { return "ImeTextBox"; }
		}

		public Rect PreferredCompositionWindowRect
		{
			// The caret is passed as a zero-width range, so the composition window is placed at
			// the caret's character rectangle.
			get { return this.GetCandidateWindowExclusionRect(this.CaretIndex, this.CaretIndex); }
		}

		/// <summary>
		/// Unites the rectangles of the two character indices in the box's coordinates, maps them
		/// to the root visual, then applies the device transform. With no HwndSource or an empty
		/// rectangle it returns a zero Rect.
		/// </summary>
		public Rect GetCandidateWindowExclusionRect(int startOffset, int endOffset)
		{
			var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
			var rect = this.GetRectFromCharacterIndex(startOffset);
			rect.Union(this.GetRectFromCharacterIndex(endOffset));
			if (hwndSource == null || rect.IsEmpty)
			{
				return new Rect();
			}

			// The imm32 calls take the window's client coordinates in device pixels.
			rect = this.TransformToAncestor(hwndSource.RootVisual).TransformBounds(rect);
			return Rect.Transform(rect, hwndSource.CompositionTarget.TransformToDevice);
		}

		/// <summary>
		/// Selecting a zero-length range and assigning SelectedText inserts at offset. Then either
		/// the new text is selected or the caret moves past it: offset 3 with 'ab' gives a
		/// selection of 3 to 5 or a caret at 5.
		/// </summary>
		public void InsertText(int offset, string text, bool selectInsertedText, ImeClauseAdornmentStyle adornmentStyle)
		{
			// A text box draws no clause adornments: the clauses are only inserted.
			this.Select(offset, 0);
			this.SelectedText = text;
			if (selectInsertedText)
			{
				this.Select(offset, text.Length);
			}
			else
			{
				this.Select(offset + text.Length, 0);
			}
		}

		/// <summary>
		/// Replacing the selected range with an empty string deletes it and leaves the caret at
		/// offset.
		/// </summary>
		public void DeleteRange(int offset, int length)
		{
			this.Select(offset, length);
			this.SelectedText = string.Empty;
		}

		public void SetSelection(int offset, int length)
		{
			this.Select(offset, length);
		}

		public void OnCompositionStarting()
		{
		}

		public void OnCompositionEnding(bool compositionDiscarded)
		{
		}

		#endregion // IImeEditor

		#region Methods

		/// <summary>
		/// The handler removes itself first, so a later unload of the same box does not dispose the
		/// helper a second time.
		/// </summary>
		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			this.Unloaded -= this.OnUnloaded;
			this._imeEditorHelper.Dispose();
		}

		#endregion // Methods

		#region Members

		/// <summary>
		/// One state object per box, handed to the helper through the ImeEditorHelperState
		/// property.
		/// </summary>
		private readonly ImeEditorHelperState _imeEditorHelperState = new ImeEditorHelperState();
		private readonly ImeEditorHelper _imeEditorHelper;

		#endregion // Members
	}
}
