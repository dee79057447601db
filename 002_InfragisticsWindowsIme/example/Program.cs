/*
 * Starts a WPF application whose only window holds a multi-line, wrapping ImeTextBox, which takes
 * keyboard focus once the window has loaded.
 */
using System;
using System.Windows;

namespace Infragistics.Windows.Ime.Example
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			var textBox = new ImeTextBox();
			textBox.AcceptsReturn = true;
			textBox.TextWrapping = TextWrapping.Wrap;
			textBox.FontSize = 20;

			var window = new Window();
			window.Title = "IME editor";
			window.Width = 480;
			window.Height = 320;
			window.Content = textBox;
			window.Loaded += delegate { textBox.Focus(); };

			new Application().Run(window);
		}
	}
}
