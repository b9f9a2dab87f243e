/*
 * Splits a command line into tokens on spaces, keeping double-quoted text, quotes included, as one
 * token even when it contains spaces.
 */
using System.Collections.Generic;
using System.Linq;

namespace CaltaBex.Shell {
	internal static class CommandScanner {
		public static string[] Scan(string line) {
			return ScanImpl(line).Where(token => !string.IsNullOrEmpty(token)).ToArray();
		}
		
		static IEnumerable<string> ScanImpl(string line) {
			if (string.IsNullOrWhiteSpace(line))
				yield break;

			var buf = "";
			var charIdx = 0;
			while (charIdx < line.Length) {
				var c = line[charIdx];
				if (c == '"') {
					buf += c;
					charIdx++;
					// An unclosed quote swallows the rest of the line into the current token; for
					// example, find "a b gives find and "a b.
					while (charIdx < line.Length) {
						if (line[charIdx] == '"') {
							buf += line[charIdx];
							break;
						}
						buf += line[charIdx];
						charIdx++;
					}
				} else if (c == ' ') {
					if (buf.Length > 0) {
						yield return buf;
						buf = "";
					}
				} else buf += c;
				charIdx++;
			}

			if (buf.Length > 0) {
				yield return buf;
			}
		}
	}
}
