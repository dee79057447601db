using System;
using System.Windows;
using System.Windows.Data;

namespace Infragistics.Windows.Ime.Internal
{
	/// <summary>
	/// Calls back whenever the value of a dependency property changes on a given object, by binding to it.
	/// </summary>
	internal class PropertyValueTracker : DependencyObject
	{
		#region Constructor

		internal PropertyValueTracker(DependencyObject target, DependencyProperty property, Action callback)
		{
			this._callback = callback;

			BindingOperations.SetBinding(this, ValueProperty, new Binding { Source = target, Path = new PropertyPath(property), Mode = BindingMode.OneWay });

			// The first value that the binding transfers is not a change.
			this._isTracking = true;
		}

		#endregion // Constructor

		#region Value

		private static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(PropertyValueTracker), new PropertyMetadata(null, OnValueChanged));

		private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var tracker = (PropertyValueTracker)d;
			if (tracker._isTracking)
			{
				tracker._callback();
			}
		}

		#endregion // Value

		#region Members

		private readonly Action _callback;
		private bool _isTracking = false;

		#endregion // Members
	}
}
