/*
 * Splits a command line on spaces into tokens, keeping each double-quoted run together with its
 * quotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaltaBex.Shell
{
	internal static class CommandScanner
	{
		public static string[] Scan(string line)
		{
			return ScanImpl(line).Where(token => !string.IsNullOrEmpty(token)).ToArray();
		}

		private static IEnumerable<string> ScanImpl(string line)
		{
			if (String.IsNullOrWhiteSpace(line)) yield break;
			var token = "";
			for (var i = 0; i < line.Length; i++)
			{
				char ch = line[i];
				// Everything up to the closing quote, spaces included, joins the current token,
				// and an unclosed quote runs to the end of the line; for example a "b c" d gives
				// a, "b c" and d.
				if (ch == '"')
				{
					token += ch;
					while (++i < line.Length)
					{
						if (line[i] == '"')
						{
							token += line[i];
							break;
						}

						token += line[i];
					}
					continue;
				}

				if (ch == ' ')
				{
					if (token.Length > 0)
					{
						yield return token;
						token = "";
					}
					continue;
				}
				token += ch;
			}

			if (token.Length > 0)
			{
				yield return token;
			}
		}
	}
}
