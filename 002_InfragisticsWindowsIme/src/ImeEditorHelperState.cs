/*
 * Holds the composition flag and current clause list that ImeEditorHelper writes, and announces
 * each change through PropertyChanged so display code can redraw the composed text. Ending a
 * composition clears the clauses first, so listeners get the clause change before the
 * IsInComposition change; ResetState clears both fields without raising any event.
 */
using System.ComponentModel;

namespace Infragistics.Windows.Ime
{
	internal class ImeEditorHelperState : INotifyPropertyChanged
	{
		#region Properties

		internal ImeClauseInfo[] CurrentCompositionClauses
		{
			get { return this._currentImeClauses; }
			// Raises PropertyChanged on every assignment, even when the same array or null is set
			// again.
			set
			{
				this._currentImeClauses = value;
				ImeDebugHelpers.WriteImeDebugMessage("^^^^   \u3000\u3000\u3000\u3000ImeState.CurrentCompositionClauses set to '" + ImeClauseInfo.ArrayToString(value) + "'", null);

				// Notify others that the underlying comp display data has updated.
				this.RaisePropertyChanged("CurrentCompositionClauses");
			}
		}

		internal bool IsInComposition
		{
			get { return this._isInComposition; }
			set
			{
				// Assigning the current value again does nothing and raises no event.
				if (this._isInComposition == value) return;

				this._isInComposition = value;
				ImeDebugHelpers.WriteImeDebugMessage("^^^^   \u3000\u3000\u3000\u3000ImeState.IsInComposition set to '" + value.ToString() + "'", null);

				// Clear the clauses before others are notified that the composition ended.
				if (!value)
				{
					this.CurrentCompositionClauses = null;
				}

				// Notify that we're in composition mode
				this.RaisePropertyChanged("IsInComposition");
			}
		}

		#endregion // Properties
		
		#region Members
		private bool _isInComposition = false;
		private ImeClauseInfo[] _currentImeClauses = null;
		#endregion // Members

		#region Methods

		/// <summary>
		/// Sets the fields directly, bypassing the setters, so no listener learns of the reset.
		/// </summary>
		internal void ResetState()
		{
			this._isInComposition = false;
			this._currentImeClauses = null;
		}

		#endregion // Methods

		#region OnPropertyChanged
		private void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		#region PropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion 
	}


}
