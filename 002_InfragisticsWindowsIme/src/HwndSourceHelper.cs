/*
 * Keeps one window hook attached to whichever HwndSource presents each added element. It hooks the
 * current source, if any, and on each source change it moves the hook from the old source to the
 * new one. RemoveElement removes both the source-changed handler and the hook.
 */
using System.Windows;
using System.Windows.Interop;

namespace Infragistics.Windows.Ime
{
	/// <summary>
	/// Hooks a window procedure into the <see cref="HwndSource"/> that presents an element, and follows the element to a new one.
	/// </summary>
	internal class HwndSourceHelper
	{
		#region Constructor

		internal HwndSourceHelper(HwndSourceHook hook)
		{
			this._hook = hook;
		}

		#endregion // Constructor

		#region Methods

		internal void AddElement(UIElement element)
		{
			PresentationSource.AddSourceChangedHandler(element, this.OnSourceChanged);
			// FromVisual gives no HwndSource until the element is in a window. In that case
			// nothing is hooked until the source-changed handler runs.
			this.AddHook(PresentationSource.FromVisual(element));
		}

		internal void RemoveElement(UIElement element)
		{
			PresentationSource.RemoveSourceChangedHandler(element, this.OnSourceChanged);
			this.RemoveHook(PresentationSource.FromVisual(element));
		}

		private void AddHook(PresentationSource source)
		{
			var hwndSource = source as HwndSource;
			if (hwndSource != null)
			{
				hwndSource.AddHook(this._hook);
			}
		}

		private void RemoveHook(PresentationSource source)
		{
			var hwndSource = source as HwndSource;
			if (hwndSource != null)
			{
				hwndSource.RemoveHook(this._hook);
			}
		}

		/// <summary>
		/// Either source may be null or not an HwndSource, as when the element leaves or enters a
		/// window. That side is skipped.
		/// </summary>
		private void OnSourceChanged(object sender, SourceChangedEventArgs e)
		{
			this.RemoveHook(e.OldSource);
			this.AddHook(e.NewSource);
		}

		#endregion // Methods

		#region Members

		private readonly HwndSourceHook _hook;

		#endregion // Members
	}
}
