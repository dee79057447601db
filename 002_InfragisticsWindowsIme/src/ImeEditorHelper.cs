/*
 * Connects a WPF editor element to the Win32 Input Method Manager so that IME composition text is
 * drawn inside the editor itself. StartProcessingImeMessages suspends WPF's input method for the
 * element, creates a private input context for the window, and registers WndProc through
 * HwndSourceHelper. WndProc routes composition and character messages to ProcessWmImeComposition
 * and ProcessWmImeChar. These read the strings, caret and clause data and pass them to
 * ProcessCompositionAndResultStrings, which deletes the previously shown composition and inserts
 * the new text through IImeEditor. The composition start offset and length fields are shared by
 * all these calls and reset by CompleteComposition; StopProcessingImeMessages and Dispose undo the
 * setup.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using System.Windows.Interop;
using System.Security;
using System.Windows;

namespace Infragistics.Windows.Ime
{
	internal class ImeEditorHelper
	{
		/// <summary>
		/// Runs once, before the first instance is created, so debug output is switched on for
		/// every helper.
		/// </summary>
		static ImeEditorHelper()
		{
			ImeDebugHelpers.SetImeDebugOn();
		}

		internal ImeEditorHelper(IImeEditor imeEditor)
		{
			// Every other member dereferences ImeEditor, so a null editor is rejected here.
			CoreUtilities.ValidateNotNull(imeEditor, "imeEditor");

			this.ImeEditor = imeEditor;

			this.SetInputMethodProperties();

			// Focus wiring happens only in automatic mode and only when the editor object itself
			// is a UIElement; otherwise nothing in this class starts or stops message processing,
			// and the host has to call those methods.
			if (imeEditor.ImeMessageHookMode == ImeMessageHookMode.ImeMessageHookModeAutomaticOnKeyboardFocus && imeEditor is UIElement)
			{
				// Watches IsKeyboardFocused on EditorElement, which may be a different element
				// from the editor object, and stops processing when it turns false; the field
				// keeps the tracker for the helper's lifetime.
				this._isKeyBoardFocusedTracker = new Internal.PropertyValueTracker(this.ImeEditor.EditorElement, UIElement.IsKeyboardFocusedProperty, OnImeEditorElementIsKeyboardFocusedChanged);

				((UIElement)imeEditor).GotKeyboardFocus += this.OnImeEditorElementGotKeyboardFocus;
				((UIElement)imeEditor).LostKeyboardFocus += this.OnImeEditorElementLostKeyboardFocus;
				((UIElement)imeEditor).GotFocus += this.OnImeEditorElementGotFocus;
				((UIElement)imeEditor).LostFocus += this.OnImeEditorElementLostFocus;
			}
		}

		/// <summary>
		/// -1 means no composition has started, and the property below then falls back to the live
		/// selection start.
		/// </summary>
		private int _compositionStartOffset = -1;
		private int CompositionStartOffset
		{
			get
			{
				// Example: with no composition and the caret at 5 this returns 5; once a
				// composition starts at 5 it stays 5 even while the selection moves inside the
				// composed text.
				return this._compositionStartOffset == -1 ? this.ImeEditor.SelectionStart : this._compositionStartOffset;
			}
		}

		[SecuritySafeCritical]
		internal void CompleteComposition(bool compositionDiscarded = false)
		{
			// GetInputContext creates and associates a context if none exists yet, so completing
			// can set up a context as a side effect.
			var inputContext = this.GetInputContext();
			if (inputContext != IntPtr.Zero)
			{
				// Asks the IME to finalize its own pending composition string.
				ImeNativeWindowMethods.ImmNotifyIME(inputContext, NI_COMPOSITIONSTR, CPS_COMPLETE, 0);
			}
			// Resetting the offset and length makes later ClearCompositionInEditor calls delete
			// nothing, so the text already shown stays in the editor as committed text.
			this._compositionStartOffset = -1;
			this._compositionLength = 0;

			// Setting this to false also clears CurrentCompositionClauses in the state object
			// before listeners are notified.
			this.ImeEditor.ImeEditorHelperState.IsInComposition = false;

			this.ImeEditor.OnCompositionEnding(compositionDiscarded);
		}

		[SecuritySafeCritical]
		public void PositionCandidateWindow()
		{
			if (this.IsInputContextValid)
			{
				ImeNativeWindowMethods.CANDIDATEFORM candidateForm;

				candidateForm = new ImeNativeWindowMethods.CANDIDATEFORM();

				// Legacy IMEs get an all-zero CFS_DEFAULT form, leaving candidate placement to the
				// IME.
				if (this.GetIsLegacyChineseIME())
				{
					candidateForm.dwIndex = 0;
					candidateForm.dwStyle = CFS_DEFAULT;
					candidateForm.rcArea.left = 0;
					candidateForm.rcArea.right = 0;
					candidateForm.rcArea.top = 0;
					candidateForm.rcArea.bottom = 0;
					candidateForm.ptCurrentPos = new ImeNativeWindowMethods.POINT(0, 0);
				}
				else
				{
					// The exclusion rect spans the composed text; for example a start of 10 and a
					// length of 3 asks for characters 10 to 13.
					Rect rect = this.ImeEditor.GetCandidateWindowExclusionRect(this.CompositionStartOffset, this.CompositionStartOffset + this._compositionLength);

					candidateForm.dwIndex = 0;
					candidateForm.dwStyle = CFS_EXCLUDE;
					// Convert.ToInt32 on a double rounds to the nearest integer with ties going to
					// the even value, so 12.5 becomes 12 and 13.5 becomes 14.
					candidateForm.rcArea.left = Convert.ToInt32(rect.Left);
					candidateForm.rcArea.right = Convert.ToInt32(rect.Right);
					candidateForm.rcArea.top = Convert.ToInt32(rect.Top);
					candidateForm.rcArea.bottom = Convert.ToInt32(rect.Bottom);
					candidateForm.ptCurrentPos = new ImeNativeWindowMethods.POINT(Convert.ToInt32(rect.Left), Convert.ToInt32(rect.Top));
					ImeDebugHelpers.WriteImeDebugMessage("====       Setting CandidateWindowPosition rect: " + rect.ToString() + "'", this.ImeEditor.DebugId);
				}

				// A failed call is only logged; processing carries on with the IME's own
				// placement.
				if (!ImeNativeWindowMethods.ImmSetCandidateWindow(this.GetInputContext(), ref candidateForm))
				{
					ImeDebugHelpers.WriteImeDebugMessage("XXXX       ImmSetCandidateWindow FAILED!! ", this.ImeEditor.DebugId);
				}
			}
		}

		/// <summary>
		/// Places the composition window in the editor's preferred rect; returns false when no
		/// input context can be obtained or the call fails.
		/// </summary>
		[SecuritySafeCritical]
		private bool PositionCompositionWindow()
		{
			var compositionForm = new ImeNativeWindowMethods.COMPOSITIONFORM();

			compositionForm.dwStyle = CFS_RECT;
			var rect = this.ImeEditor.PreferredCompositionWindowRect;
			compositionForm.rcArea = ImeNativeWindowMethods.RECT.FromRectangle(rect);
			compositionForm.ptCurrentPos = new ImeNativeWindowMethods.POINT((int)rect.Left, (int)rect.Top);
			// IsInputContextValid runs first and creates the context if needed, so the native call
			// never receives a zero handle.
			return this.IsInputContextValid && ImeNativeWindowMethods.ImmSetCompositionWindow(this.GetInputContext(), ref compositionForm);
		}

		/// <summary>
		/// Tears down in a fixed order: unhook focus events, remove the composed text, end the
		/// composition, remove the message hook, restore the window's previous context, and reset
		/// shared state.
		/// </summary>
		internal void Dispose()
		{
			if (this.ImeEditor.ImeMessageHookMode == ImeMessageHookMode.ImeMessageHookModeAutomaticOnKeyboardFocus && this.ImeEditor is UIElement)
			{
				((UIElement)this.ImeEditor).GotKeyboardFocus -= this.OnImeEditorElementGotKeyboardFocus;
				((UIElement)this.ImeEditor).LostKeyboardFocus -= this.OnImeEditorElementLostKeyboardFocus;
				((UIElement)this.ImeEditor).GotFocus -= this.OnImeEditorElementGotFocus;
				((UIElement)this.ImeEditor).LostFocus -= this.OnImeEditorElementLostFocus;
			}

			// Must run before CompleteComposition, which resets the offset and length and would
			// turn this delete into a no-op.
			this.ClearCompositionInEditor();
			this.CompleteComposition(false);
			this.StopProcessingImeMessages();
			this.ClearInputContext();

			// ResetState changes the fields directly, so no PropertyChanged events are raised
			// here.
			this.ImeEditor.ImeEditorHelperState.ResetState();
		}

		/// <summary>
		/// Joins the result string and the composition string; a null array becomes an empty string
		/// through the String(char[]) constructor. Example: "ab" and "cd" give "abcd" with
		/// resultLength 2; two empty or null inputs give null.
		/// </summary>
		private String GetCombinedResultAndCompositionString(char[] resultChars, char[] compositionChars, out int resultLength)
		{
			String resultString = new String(resultChars);
			String compositionstring = new String(compositionChars);

			resultLength = resultString.Length;
			var combinedstring = default(string);
			if (String.IsNullOrEmpty(resultString))
			{
				combinedstring = compositionstring;
			}
			else if ( String.IsNullOrEmpty(compositionstring) )
			{
				combinedstring = resultString;
			}
			else
			{
				combinedstring = resultString + compositionstring;
			}

			if (!String.IsNullOrEmpty(combinedstring) && combinedstring.Length >= 1)
			{
				return combinedstring;
			}
			return null;
		}

		[SecuritySafeCritical]
		private IntPtr GetHwnd()
		{
			var hwndSource = this.GetHwndSource();
			// Zero when the element is not currently shown inside an HwndSource.
			return hwndSource != null ? hwndSource.Handle : IntPtr.Zero;
		}

		[SecuritySafeCritical]
		private HwndSource GetHwndSource()
		{
			// The as cast yields null for presentation sources that are not HwndSource or when the
			// element has no source.
			return PresentationSource.FromVisual(this.ImeEditor.EditorElement) as HwndSource;
		}

		[SecuritySafeCritical]
		private IntPtr GetInputContext()
		{
			// Created lazily and reused until ClearInputContext; the window's previous context is
			// saved so it can be put back later.
			if (this._inputContext == IntPtr.Zero)
			{
				this._inputContext = ImeNativeWindowMethods.ImmCreateContext();
				this._previousInputContext = ImeNativeWindowMethods.ImmAssociateContext(this.GetHwnd(), this._inputContext);

				ImeDebugHelpers.WriteImeDebugMessage("====       Creating and associating InputContext", this.ImeEditor.DebugId);
			}
			return this._inputContext;
		}

		[SecuritySafeCritical]
		private bool GetIsLegacyChineseIME()
		{
			// Reads the property flags of the IME behind the current thread's keyboard layout. It
			// is queried on each call, so a layout switch is picked up at once.
			var language = ImeNativeWindowMethods.ImmGetProperty(new System.Runtime.InteropServices.HandleRef(this, ImeNativeWindowMethods.GetKeyboardLayout(0)), IGP_PROPERTY);
			// True when the IME does not draw at the caret or uses a special UI. Example: flags
			// with AT_CARET set and SPECIAL_UI clear give false.
			return (language & IME_PROP_AT_CARET) == 0 || (language & IME_PROP_SPECIAL_UI) != 0;
		}

		private void ImeEditorElement_LostFocus(object sender, RoutedEventArgs e)
		{
			ImeDebugHelpers.WriteImeDebugMessage("====   OnLostFocus", this.ImeEditor.DebugId);
		}

		[SecuritySafeCritical]
		private void InitializeTsfThreadManager()
		{
			// Once creation has failed, the avoid flag stops every later attempt.
			if (!this._avoidTsfThreadManager)
			{
				if (this._tsfThreadManager == null)
				{
					ImeNativeWindowMethods.TF_CreateThreadMgr(out this._tsfThreadManager);
					if (this._tsfThreadManager == null)
					{
						// A null manager after creation marks TSF as unavailable for the rest of
						// the helper's life.
						this._avoidTsfThreadManager = true;
						return;
					}
				}
				// Passes a null document manager to SetFocus, so no TSF document holds focus while
				// this helper handles IME input.
				this._tsfThreadManager.SetFocus(IntPtr.Zero);
			}
		}

		private void OnCurrentInputLanguageChanging(object sender, InputLanguageEventArgs e)
		{
			ImeDebugHelpers.WriteImeDebugMessage("&&&&&&&  >>>>>  InputLanguage Changing from '" + e.PreviousLanguage.Name + "' to '" + e.NewLanguage.Name + "' !!!", this.ImeEditor.DebugId);
		}

		private void OnCurrentInputLanguageChanged(object sender, InputLanguageEventArgs e)
		{
			ImeDebugHelpers.WriteImeDebugMessage("&&&&&&&  >>>>>  InputLanguage Changed from '" + e.PreviousLanguage.Name + "' to '" + e.NewLanguage.Name + "' !!!", this.ImeEditor.DebugId);
		}

		private void OnImeEditorElementGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			ImeDebugHelpers.WriteImeDebugMessage("====   OnGotKeyboardFocus", this.ImeEditor.DebugId);

			// Gaining keyboard focus starts processing; losing it is handled by the
			// IsKeyboardFocused tracker, not by the handler below, which only logs.
			this.StartProcessingImeMessages();
		}

		private void OnImeEditorElementLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			ImeDebugHelpers.WriteImeDebugMessage("====   OnLostKeyboardFocus", this.ImeEditor.DebugId);
		}

		private void OnImeEditorElementIsKeyboardFocusedChanged()
		{
			// Only the transition to unfocused acts; becoming focused is covered by the
			// GotKeyboardFocus handler.
			if (this.ImeEditor.EditorElement.IsKeyboardFocused == false)
			{
				this.StopProcessingImeMessages();
			}
		}

		private void OnImeEditorElementGotFocus(object sender, RoutedEventArgs e)
		{
			ImeDebugHelpers.WriteImeDebugMessage("====   OnGotFocus", this.ImeEditor.DebugId);
		}

		private void OnImeEditorElementLostFocus(object sender, RoutedEventArgs e)
		{
			ImeDebugHelpers.WriteImeDebugMessage("====   OnLostFocus", this.ImeEditor.DebugId);
		}

		/// <summary>
		/// Replaces the composed text shown in the editor with the IME's latest result and
		/// composition strings, applies clause styles, moves the caret, and ends the composition
		/// when the IME has finished.
		/// </summary>
		private void ProcessCompositionAndResultStrings(char[] resultChars, char[] compositionChars, int caretOffset, int deltaStart, int[] clauseOffsets, byte[] clauseCharsAttributes)
		{
			// A call made while another is still running returns at once; the flag is cleared in
			// finally even if the editor throws.
			if (this._imeMessageBeingProcessed)
			{
				return;
			}

			this._imeMessageBeingProcessed = true;

			bool compositionWasReset = false;

			try
			{
				// Determine the combined string
				int resultLength;
				String combinedstring = this.GetCombinedResultAndCompositionString(resultChars, compositionChars, out resultLength);
				// Null means both strings are empty: an active composition is removed from the
				// editor and ended as discarded, otherwise the composition is simply completed.
				if (combinedstring == null)
				{
					if (this.ImeEditor.ImeEditorHelperState.IsInComposition)
					{
						this.ClearCompositionInEditor();

						this.CompleteComposition(true);
					}
					else
					{
						this.CompleteComposition(false);
					}
					return;
				}

				// Resolve caret offset
				this.ResolveCaretOffset(caretOffset, clauseCharsAttributes, combinedstring.Length);
				bool compositionEnding = false;
				// At the start of a composition the insertion point is fixed at the current
				// selection start, and all later text is placed relative to it.
				if (!this.ImeEditor.ImeEditorHelperState.IsInComposition)
				{
					// Handle composition start
					this.ImeEditor.OnCompositionStarting();

					this.ImeEditor.ImeEditorHelperState.IsInComposition = true;

					this._compositionStartOffset = this.ImeEditor.SelectionStart;
				}
				else if (resultChars != null)
				{
					// Result and composition together mean the IME committed part of the text and
					// kept composing. Example: an old composition of length 3 at offset 4, result
					// "AB" and composition "c": 3 characters are deleted at 4, "AB" is inserted at
					// 4, the start moves to 6, and only "c" is laid out below.
					if (compositionChars != null)
					{
						// Commit the result string and start a new composition right after it.
						ImeDebugHelpers.WriteImeDebugMessage("====       ProcessCompositionAndResultStrings: About to clear composition in editor (start: '" + this.CompositionStartOffset + "', length: '" + this._compositionLength + "'", this.ImeEditor.DebugId);
						this.ClearCompositionInEditor();
						// Prevents the delete below; the length still holds the old value and
						// would otherwise remove the freshly committed result text.
						compositionWasReset = true;

						string resultStr = new String(resultChars);

						this.ImeEditor.InsertText(this.CompositionStartOffset, resultStr, false, ImeClauseAdornmentStyle.None);
						this.ImeEditor.OnCompositionEnding(false);
						this.ImeEditor.OnCompositionStarting();
						this._compositionStartOffset += resultStr.Length;

						// Clearing this keeps the whitespace check further down from treating this
						// call as a result-only message.
						resultChars = null;

						combinedstring = new String(compositionChars);
						// The caret is resolved again against the composition alone, since the
						// result text now sits before the start offset.
						this.ResolveCaretOffset(caretOffset, clauseCharsAttributes, combinedstring.Length);
					}
					else
					{
						ImeDebugHelpers.WriteImeDebugMessage("====       ProcessCompositionAndResultStrings: Composition is ending!!  ('" + (resultChars == null) + "," + (compositionChars == null) + ", combinedstring: " + combinedstring + "'", this.ImeEditor.DebugId);
						// A result with no composition while composing: the result is inserted
						// below as plain text and the composition is then completed.
						compositionEnding = true;
					}
				}

				if (!compositionWasReset)
				{
					ImeDebugHelpers.WriteImeDebugMessage("====       ProcessCompositionAndResultStrings: About to clear composition in editor (start: '" + this.CompositionStartOffset + "', length: '" + this._compositionLength + "'", this.ImeEditor.DebugId);
					// Removes the previously shown composition so the new text replaces it instead
					// of being appended.
					this.ClearCompositionInEditor();
				}

				// Clear any previous composition clauses.
				this.ImeEditor.ImeEditorHelperState.CurrentCompositionClauses = null;

				// Insert the composition string if it was specified 
				if (clauseOffsets != null && clauseCharsAttributes != null)
				{
					int curClauseStartInIMEResult = 0;
					int curClauseIMECaretPos = this.CompositionStartOffset;

					String resultCompositionStr = new String(compositionChars);
					// The clause offsets end with an extra end offset, so n offsets describe n - 1
					// clauses; for example {0,2,5} gives clauses [0,2) and [2,5).
					var displayedClauses = new ImeClauseInfo[clauseOffsets.Length - 1];

					// Declared outside the loop, so a clause whose attribute matches none of the
					// first four cases keeps the previous clause's style, or None for the first
					// clause.
					var clauseStyle = ImeClauseAdornmentStyle.None;

					for (var clauseIndex = 0; clauseIndex < clauseOffsets.Length - 1; clauseIndex++)
					{
						// For each clause, translate the IME style into our adornment style
						switch (clauseCharsAttributes[clauseOffsets[clauseIndex]])
						{
							case ATTR_INPUT:
								clauseStyle = ImeClauseAdornmentStyle.DottedLine;
								break;
							case ATTR_TARGET_CONVERTED:
								clauseStyle = ImeClauseAdornmentStyle.SolidThickLine;
								break;
							case ATTR_CONVERTED:
								clauseStyle = ImeClauseAdornmentStyle.SolidLine;
								break;
							case ATTR_TARGET_NOTCONVERTED:
								clauseStyle = ImeClauseAdornmentStyle.SolidLine;
								break;
							case ATTR_INPUT_ERROR:
								break;
							case ATTR_FIXEDCONVERTED:
								break;
						}

						// The style is read from the attribute of the clause's first character;
						// the length comes from consecutive offsets, for example 5 - 2 = 3.
						int curClauseLen = clauseOffsets[clauseIndex + 1] - clauseOffsets[clauseIndex];
						var resultClauseString = resultCompositionStr.Substring(curClauseStartInIMEResult, curClauseLen);

						// Clauses are inserted one after another from the start offset, each with
						// its own adornment style.
						this.ImeEditor.InsertText(curClauseIMECaretPos, resultClauseString, false, clauseStyle);

						displayedClauses[clauseIndex] = new ImeClauseInfo(resultClauseString, clauseStyle, curClauseIMECaretPos, curClauseLen);

						curClauseStartInIMEResult += curClauseLen;
						curClauseIMECaretPos += curClauseLen;
					}
					this._compositionLength = resultCompositionStr.Length;

					// The resolved caret is relative to the composition start; for example a start
					// of 6 plus 2 puts the caret at 8.
					var absoluteCaretOffset = this.CompositionStartOffset + this._caretOffsetResolved;
					this.ImeEditor.SetSelection(absoluteCaretOffset, 0);
					ImeDebugHelpers.WriteImeDebugMessage("====       ProcessCompositionAndResultStrings: Set caret offset.  CompStart: '" + this.CompositionStartOffset + "', caretOffsetResolved: '" + this._caretOffsetResolved + "'", this.ImeEditor.DebugId);

					// Published after all text is inserted, so listeners see clauses that match
					// the editor content.
					this.ImeEditor.ImeEditorHelperState.CurrentCompositionClauses = displayedClauses;
				}
				else if (combinedstring.Length > 0)
				{
					// Without clause data the whole combined string is inserted as one unstyled
					// run.
					this.ImeEditor.InsertText(this.CompositionStartOffset, combinedstring, false, ImeClauseAdornmentStyle.None);
					this._compositionLength = combinedstring.Length;

					var absoluteCaretOffset = this.CompositionStartOffset + this._caretOffsetResolved;
					this.ImeEditor.SetSelection(absoluteCaretOffset, 0);

					// A whitespace-only result with no composition ends the composition right
					// away.
					if (combinedstring.Trim().Length == 0 )
					{
						if (resultChars != null && compositionChars == null)
						{
							compositionEnding = true;
						}
					}

					ImeDebugHelpers.WriteImeDebugMessage("====       ProcessCompositionAndResultStrings: Set caret offset to '" + absoluteCaretOffset + "'", this.ImeEditor.DebugId);
				}
				else if (this.ImeEditor.ImeEditorHelperState.IsInComposition)
				{
					compositionEnding = true;
					ImeDebugHelpers.WriteImeDebugMessage("====       ProcessCompositionAndResultStrings: Composition is ending!!  ('" + (resultChars == null) + "," + (compositionChars == null) + ", combinedstring: " + combinedstring + "'", this.ImeEditor.DebugId);
				}
				else
				{
					ImeDebugHelpers.WriteImeDebugMessage("====       ProcessCompositionAndResultStrings: NO COMPOSITION STRINGS OR CLAUSES!", this.ImeEditor.DebugId);
				}

				if (compositionEnding)
				{
					// CompleteComposition resets the offset and length, so the text just inserted
					// stays as committed text.
					this.CompleteComposition();
				}
			}
			finally
			{
				this._imeMessageBeingProcessed = false;
			}
		}

		[SecuritySafeCritical]
		private bool ProcessWmImeChar(IntPtr wParam, IntPtr lParam)
		{
			// Returning false here leaves the message unhandled, so WndProc reports it as not
			// handled.
			if (this._imeMessageBeingProcessed)
			{
				return false;
			}

			this._imeMessageBeingProcessed = true;

			try
			{
				int resultLength;
				// The character code comes from wParam, truncated to one UTF-16 unit by the char
				// cast.
				string resultString = this.GetCombinedResultAndCompositionString(null, new char[] { (char)(int)wParam }, out resultLength);

				if (resultString == null)
				{
					this.CompleteComposition();
				}
				else
				{
					this._caretOffsetResolved = 1;

					// Outside a composition the start offset is -1, so each character goes at the
					// live selection start. Example: caret at 3, the character lands at 3, the
					// caret moves to 4, and the next character lands at 4.
					int insertOffset = this.CompositionStartOffset;
					this.ImeEditor.InsertText(insertOffset, resultString, false, ImeClauseAdornmentStyle.None);
					this.ImeEditor.SetSelection(insertOffset + this._caretOffsetResolved, 0);
				}
			}
			finally
			{
				this._imeMessageBeingProcessed = false;
			}

			// If this is the legacy chinese IME, then position the composition window.
			if (this.GetIsLegacyChineseIME())
			{
				// Legacy IMEs draw their own composition window, so it is moved to the editor's
				// preferred rect after each character.
				PositionCompositionWindow();
			}

			return true;
		}

		[SecuritySafeCritical]
		private bool ProcessWmImeComposition(IntPtr wParam, IntPtr lParam)
		{
			var imc = this.GetInputContext();

			int bufferLength;
			int deltaStart = 0;
			int caretOffset = 0;
			int[] clauseOffsets = null;
			byte[] clauseCharsAttributes = null;

			char[] resultChars = null;
			char[] compositionChars = null;

			// Runs before the legacy check, so the candidate window is repositioned for every IME.
			PositionCandidateWindow();

			// Returning false lets legacy IMEs keep default handling of the message.
			if (this.GetIsLegacyChineseIME())
				return false;

			// We need an input context to read the composition strings.
			if (!IsInputContextValid)
			{
				return false;
			}

			// lParam bits say which parts of the composition changed; only those parts are read.
			if ((lParam.ToInt64() & GCS_RESULTSTR) != 0)
			{
				// A query with a null buffer returns the size in bytes; dividing by 2 gives UTF-16
				// characters, so 6 bytes mean 3 characters.
				int resultLength = ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_RESULTSTR, IntPtr.Zero, 0);
				if (resultLength > 0)
				{
					resultChars = new char[resultLength / Marshal.SizeOf(typeof(short))];
					ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_RESULTSTR, resultChars, resultLength);
				}
			}

			if ((lParam.ToInt64() & GCS_COMPSTR) != 0)
			{
				// Get the composition string.
				var compositionLength = ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_COMPSTR, IntPtr.Zero, 0);
				if (compositionLength > 0)
				{
					compositionChars = new char[compositionLength / Marshal.SizeOf(typeof(short))];
					ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_COMPSTR, compositionChars, compositionLength);

					if ((lParam.ToInt64() & GCS_CURSORPOS) != 0)
					{
						// For the cursor position the return value itself is the caret index
						// within the composition string.
						caretOffset = ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_CURSORPOS, IntPtr.Zero, 0);
					}

					if ((lParam.ToInt64() & GCS_DELTASTART) != 0)
					{
						deltaStart = ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_DELTASTART, IntPtr.Zero, 0);
					}

					if ((lParam.ToInt64() & GCS_COMPCLAUSE) != 0)
					{
						// requests back the clause information about our composition string
						bufferLength = ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_COMPCLAUSE, IntPtr.Zero, 0);
						if (bufferLength > 0)
						{
							// The clause buffer is sized in bytes, so 12 bytes give 3 offsets,
							// which describe 2 clauses.
							clauseOffsets = new int[bufferLength / Marshal.SizeOf(typeof(int))];
							ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_COMPCLAUSE, clauseOffsets, bufferLength);
						}
					}

					// Get the attribute for each character in the composition string.
					if ((lParam.ToInt64() & GCS_COMPATTR) != 0)
					{
						bufferLength = ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_COMPATTR, IntPtr.Zero, 0);
						if (bufferLength > 0)
						{
							// One attribute byte per composition character.
							clauseCharsAttributes = new byte[bufferLength / Marshal.SizeOf(typeof(byte))];
							ImeNativeWindowMethods.ImmGetCompositionString(imc, GCS_COMPATTR, clauseCharsAttributes, bufferLength);
						}
					}
				}
			}

			StringBuilder clauseDebug = new StringBuilder();
			if (clauseOffsets != null)
			{
				foreach (int clauseOffset in clauseOffsets)
				{
					clauseDebug.Append(clauseOffset);
					clauseDebug.Append(",");
				}
			}

			StringBuilder attribsDebug = new StringBuilder();
			if (clauseCharsAttributes != null)
			{
				foreach (byte attrib in clauseCharsAttributes)
				{
					attribsDebug.Append(attrib);
					attribsDebug.Append(",");
				}
			}

			// new String(null) yields an empty string, so missing parts log as empty.
			ImeDebugHelpers.WriteImeDebugMessage("====       ProcessWM_IME_COMPOSITION: about to call ProcessCompositionAndResultStrings result: '" + new String(resultChars) + "', composition: '" + new String(compositionChars) + "', clauseInfo: '" + clauseDebug.ToString() + "', attribs: '" + attribsDebug.ToString() + "'", this.ImeEditor.DebugId);
			this.ProcessCompositionAndResultStrings(resultChars, compositionChars, caretOffset, deltaStart, clauseOffsets, clauseCharsAttributes);
			
			// Reports handled even when no strings were read, so the message does not reach
			// default processing.
			return true;
		}

		[SecuritySafeCritical]
		internal void StartProcessingImeMessages()
		{
			ImeDebugHelpers.WriteImeDebugMessage("====   In StartProcessingImeMessages", this.ImeEditor.DebugId);

			// Does nothing when hooking is unavailable or processing is already active, so
			// repeated focus events never register the element twice.
			if (this.HwndSourceHelper != null && !this._imeMessageProcessingActive)
			{
				// Suspends WPF's input method again in case it was re-enabled since construction.
				this.SetInputMethodProperties();

				// Force the creation of the IME Context
				this.GetInputContext();

				// From here on the element's window messages reach WndProc.
				this.HwndSourceHelper.AddElement(this.ImeEditor.EditorElement);
				ImeDebugHelpers.WriteImeDebugMessage("====       Added Message Hook", this.ImeEditor.DebugId);

				this._imeMessageProcessingActive = true;

				// The TSF manager is created on the first start only; later starts just clear its
				// focus again unless TSF was marked unavailable.
				if (this._tsfThreadManager == null)
				{
					this.InitializeTsfThreadManager();
				}
				else
				{
					if (!this._avoidTsfThreadManager)
					{
						this._tsfThreadManager.SetFocus(IntPtr.Zero);
					}
				}

				// Places the candidate window for the current caret before any composition starts.
				this.PositionCandidateWindow();
			}
		}

		[SecuritySafeCritical]
		internal void StopProcessingImeMessages()
		{
			ImeDebugHelpers.WriteImeDebugMessage("====   In StopProcessingImeMessages", this.ImeEditor.DebugId);

			if (this.HwndSourceHelper != null && this._imeMessageProcessingActive)
			{
				// Completes while still hooked, so messages the IME sends in response can still
				// reach WndProc.
				this.CompleteComposition();

				this.HwndSourceHelper.RemoveElement(this.ImeEditor.EditorElement);
				this._imeMessageProcessingActive = false;

				ImeDebugHelpers.WriteImeDebugMessage("====       Removed Message Hook", this.ImeEditor.DebugId);

				// The context is destroyed last; the next start creates a new one.
				this.ClearInputContext();
			}
		}

		private void ClearCompositionInEditor()
		{
			// Deletes only when a composition has started and shown at least one character.
			if (-1 != this._compositionStartOffset && 0 < this._compositionLength)
			{
				this.ImeEditor.DeleteRange(this.CompositionStartOffset, this._compositionLength);
			}
		}

		[SecuritySafeCritical]
		private void ClearInputContext()
		{
			if (this._inputContext != IntPtr.Zero)
			{
				// Gives the window back its previous context before ours is destroyed.
				ImeNativeWindowMethods.ImmAssociateContext(this.GetHwnd(), this._previousInputContext);
				ImeNativeWindowMethods.ImmDestroyContext(this._inputContext);
				this._inputContext = IntPtr.Zero;
				this._previousInputContext = IntPtr.Zero;
				ImeDebugHelpers.WriteImeDebugMessage("====       Cleared InputContext", this.ImeEditor.DebugId);
			}
		}

		/// <summary>
		/// Sets _caretOffsetResolved: without attribute data it is the end of the text; otherwise
		/// the IME's caret is kept only when the character at or before it is input or converted
		/// text.
		/// </summary>
		private void ResolveCaretOffset(int caretOffset, byte[] clauseCharsAttributes, int compositionLength)
		{
			if (null == clauseCharsAttributes)
			{
				// If we don't have attributes, we must be showing the combined result in a single clause,
				// so move the caret to the end of the edit region
				this._caretOffsetResolved = compositionLength;
			}
			else
			{
				// 0xff matches none of the attribute constants, so an out-of-range position counts
				// as having no attribute.
				byte attributeAtCaret = 0xff, attributeBeforeCaret = 0xff;
				// A caret at the very end, equal to the attribute count, reads only the character
				// before it. Example: attributes {0,0,2} with caret 3 read 2 before the caret, so
				// the caret stays at 3.
				if ((0 <= caretOffset) && (caretOffset < clauseCharsAttributes.Length))
				{
					attributeAtCaret = clauseCharsAttributes[caretOffset];
				}
				if ((0 < caretOffset) && ((caretOffset - 1) < clauseCharsAttributes.Length))
				{
					attributeBeforeCaret = clauseCharsAttributes[caretOffset - 1];
				}

				// If neither the character at the caret nor the one before it has an input or conversion attribute,
				// place the caret at the end of the edit region. Otherwise keep the caret offset reported by the IME.
				if ((ATTR_INPUT != attributeAtCaret) && (ATTR_TARGET_CONVERTED != attributeAtCaret) && (ATTR_CONVERTED != attributeAtCaret) && (ATTR_TARGET_NOTCONVERTED != attributeAtCaret) &&
					(ATTR_INPUT != attributeBeforeCaret) && (ATTR_TARGET_CONVERTED != attributeBeforeCaret) && (ATTR_CONVERTED != attributeBeforeCaret) && (ATTR_TARGET_NOTCONVERTED != attributeBeforeCaret))
				{
					this._caretOffsetResolved = compositionLength;
				}
				else
				{
					this._caretOffsetResolved = caretOffset;
				}
			}
			ImeDebugHelpers.WriteImeDebugMessage("====       ResolveCaretOffset: '" + this._caretOffsetResolved + "'", this.ImeEditor.DebugId);
		}

		/// <summary>
		/// Always returns zero; the handled flag alone decides whether the message goes on to
		/// default processing.
		/// </summary>
		[SecuritySafeCritical]
		private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			handled = false;

			string winMessageString = ImeDebugHelpers.GetWinMessageAsString(hwnd, message, wParam, lParam);

			switch (message)
			{
				case WM_INPUTLANGCHANGE:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					break;
				case WM_IME_STARTCOMPOSITION:
				case WM_IME_ENDCOMPOSITION:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					this.PositionCandidateWindow();
					// Legacy IMEs keep default start and end handling so their own windows still
					// appear.
					if (!this.GetIsLegacyChineseIME())
						handled = true;
					break;
				case WM_IME_SETCONTEXT:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);

					unchecked
					{
						// Clears the highest bit of lParam and keeps all the other bits.
						uint rawlParam = (uint)(int)lParam.ToInt64();
						rawlParam &= 0x7FFFFFFF;
						lParam = new IntPtr((int)rawlParam);
					}

					// The adjusted message goes to ImmIsUIMessage with no UI window, and default
					// processing is skipped.
					ImeNativeWindowMethods.ImmIsUIMessage(IntPtr.Zero, message, wParam, lParam);
					handled = true;
					break;
				case WM_IME_NOTIFY:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					// Repositions only when the IME reports that its candidate list is opening.
					if (wParam.ToInt64() == IMN_OPENCANDIDATE)
						this.PositionCandidateWindow();
					break;
				case WM_IME_COMPOSITION:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					handled = this.ProcessWmImeComposition(wParam, lParam);
					break;
				case WM_IME_COMPOSITIONFULL:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					break;
				case WM_IME_CHAR:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					handled = this.ProcessWmImeChar(wParam, lParam);
					break;
				case WM_IME_SELECT:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					break;
				case WM_IME_CONTROL:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					break;
				case WM_IME_KEYDOWN:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					break;
				case WM_IME_KEYUP:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					break;
				case WM_KEYDOWN:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					this.PositionCandidateWindow();
					break;
				case WM_KEYUP:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					break;
				case WM_LBUTTONDOWN:
					// A mouse click completes the composition but is not marked handled, so the
					// click still reaches the element.
					this.CompleteComposition();
					break;
				case WM_KILLFOCUS:
					ImeDebugHelpers.WriteImeDebugMessage(winMessageString, this.ImeEditor.DebugId);
					break;
			}
			return IntPtr.Zero;
		}

		private void SetInputMethodProperties()
		{
			// Suspending WPF's input method leaves IME input to this helper's message hook.
			InputMethod.SetIsInputMethodSuspended(this.ImeEditor.EditorElement, true);
		}

		#region Singular Properties

		/// <summary>
		/// Reentrancy guard shared by ProcessCompositionAndResultStrings and ProcessWmImeChar.
		/// </summary>
		private bool _imeMessageBeingProcessed = false;
		private Internal.PropertyValueTracker _isKeyBoardFocusedTracker = null;

		private HwndSourceHelper HwndSourceHelper
		{
			get
			{
				// Created on first use; a SecurityException sets the avoid flag, after which this
				// returns null for good and start and stop do nothing.
				if (this._hwndSourceHelper == null && !this._avoidHwndSourceHelper)
				{
					try
					{
						this._hwndSourceHelper = new HwndSourceHelper(this.WndProc);
					}
					catch (System.Security.SecurityException)
					{
						this._avoidHwndSourceHelper = true;
						return null;
					}
				}
				return this._hwndSourceHelper;
			}
		}

		private IImeEditor ImeEditor { get; set; }

		private ImeEditorHelperState ImeState { get { return this.ImeEditor.ImeEditorHelperState; } }

		/// <summary>
		/// Reading this creates and associates a context if none exists.
		/// </summary>
		private bool IsInputContextValid { get { return IntPtr.Zero != this.GetInputContext(); } }

		private HwndSourceHelper _hwndSourceHelper = null;
		private IntPtr _inputContext = IntPtr.Zero;
		/// <summary>
		/// The window's context from before ours was associated, restored by ClearInputContext.
		/// </summary>
		private IntPtr _previousInputContext = IntPtr.Zero;
		/// <summary>
		/// Number of characters of composed text currently shown in the editor from the start
		/// offset.
		/// </summary>
		private int _compositionLength = 0;
		/// <summary>
		/// Caret position relative to the composition start, set by ResolveCaretOffset or
		/// ProcessWmImeChar.
		/// </summary>
		private int _caretOffsetResolved = 0;

		private bool _avoidHwndSourceHelper = false;
		private bool _avoidTsfThreadManager = false;
		/// <summary>
		/// True between a successful start and the matching stop.
		/// </summary>
		private bool _imeMessageProcessingActive = false;

		[SecurityCritical]
		private ImeNativeWindowMethods.ITfThreadMgr _tsfThreadManager = null;

		#endregion

		#region Constants

		/// <summary>
		/// Window message identifiers that WndProc handles or logs.
		/// </summary>
		private const int WM_KILLFOCUS = 0x0008;
		private const int WM_INPUTLANGCHANGE = 0x0051;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_KEYUP = 0x0101;
		private const int WM_IME_STARTCOMPOSITION = 0x010D;
		private const int WM_IME_ENDCOMPOSITION = 0x010E;
		private const int WM_IME_COMPOSITION = 0x010F;
		private const int WM_LBUTTONDOWN = 0x0201;
		private const int WM_IME_SETCONTEXT = 0x0281;
		private const int WM_IME_NOTIFY = 0x0282;
		private const int WM_IME_CONTROL = 0x0283;
		private const int WM_IME_COMPOSITIONFULL = 0x0284;
		private const int WM_IME_SELECT = 0x0285;
		private const int WM_IME_CHAR = 0x0286;
		private const int WM_IME_KEYDOWN = 0x0290;
		private const int WM_IME_KEYUP = 0x0291;

		private const int IMN_OPENCANDIDATE = 0x0005;

		private const int NI_COMPOSITIONSTR = 0x0015;
		private const int CPS_COMPLETE = 0x0001;

		private const int IGP_PROPERTY = 0x0004;
		private const int IME_PROP_AT_CARET = 0x00010000;
		private const int IME_PROP_SPECIAL_UI = 0x00020000;

		private const int CFS_DEFAULT = 0x0000;
		private const int CFS_RECT = 0x0001;
		private const int CFS_EXCLUDE = 0x0080;

		/// <summary>
		/// Selector flags; WM_IME_COMPOSITION carries them as bits in lParam and
		/// ImmGetCompositionString takes them as the part to read.
		/// </summary>
		private const int GCS_COMPSTR = 0x0008;
		private const int GCS_COMPATTR = 0x0010;
		private const int GCS_COMPCLAUSE = 0x0020;
		private const int GCS_CURSORPOS = 0x0080;
		private const int GCS_DELTASTART = 0x0100;
		private const int GCS_RESULTSTR = 0x0800;

		/// <summary>
		/// Per-character attribute values from the composition attribute buffer, mapped to
		/// adornment styles.
		/// </summary>
		private const byte ATTR_INPUT = 0x00;
		private const byte ATTR_TARGET_CONVERTED = 0x01;
		private const byte ATTR_CONVERTED = 0x02;
		private const byte ATTR_TARGET_NOTCONVERTED = 0x03;
		private const byte ATTR_INPUT_ERROR = 0x04;
		private const byte ATTR_FIXEDCONVERTED = 0x05;

		#endregion
	}
}
