using System;
using System.IO;
using Infragistics.Documents.Parsing;

namespace Infragistics.Documents.Parsing.Example
{
	/// <summary>
	/// Parses a T-SQL script and prints its syntax tree and its syntax errors.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Parses the file named on the command line, or standard input when there is none.
		/// </summary>
		private static int Main(string[] args)
		{
			string text = args.Length > 0 ? File.ReadAllText(args[0]) : Console.In.ReadToEnd();
			SyntaxTree tree = TSqlLanguage.Instance.Parse(text);

			Print(tree.RootNode, 0);
			foreach (SyntaxError error in tree.Errors)
			{
				int line = 1;
				int lineStart = 0;
				for (int i = 0; i < error.Start; i++)
				{
					if (text[i] == '\n')
					{
						line++;
						lineStart = i + 1;
					}
				}

				Console.WriteLine("({0},{1}): {2}", line, error.Start - lineStart + 1, error.Message);
			}

			return tree.Errors.Count == 0 ? 0 : 1;
		}

		private static void Print(SyntaxNode node, int depth)
		{
			Console.WriteLine("{0}{1}{2}{3}", new string(' ', depth * 2), node.Symbol.Name,
				node.Text != null ? " '" + node.Text + "'" : string.Empty,
				node.IsMissing ? " (missing)" : string.Empty);

			foreach (SyntaxNode child in node.Children)
				Print(child, depth + 1);
		}
	}
}
