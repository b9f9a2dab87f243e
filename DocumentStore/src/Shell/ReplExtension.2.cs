/*
 * Interactive console loop over a document engine: each line is tokenized, then dispatched to
 * built-ins, caller-supplied handlers, or collection.count and collection.find forms. Each store
 * operation opens its own session as the local admin. Exceptions are printed and the loop
 * continues; only exit, quit or q end it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using CaltaBex.Common;

namespace CaltaBex.Shell {
	public static class ReplExtension {
		public static void Repl(this IDocumentEngine store, IDictionary<string, CommandHandler> commands = null) {
			Repl(cmd => {
				var args = cmd.Skip(1).ToArray();
				// Built-ins are matched first, so a handler registered as ls or q is never
				// reached.
				switch (cmd[0].ToLowerInvariant()) {
					case "exit":
					case "quit":
					case "q": {
						return false;
					}
					case "ls": {
						using (var session = store.OpenSession(Users.LocalAdmin)) {
							session.GetCollections().ToList().ForEach(Console.WriteLine);
						}
					}; return true;
				}
				CommandHandler commandHandler;
				if (commands != null && commands.TryGetValue(cmd[0].ToLowerInvariant(), out commandHandler)) {
					commandHandler(args);
					return true;
				}
				var parts = cmd[0]
					.Split(new[] { '.' })
					.Where(s => !string.IsNullOrEmpty(s))
					.ToArray();
				// A first token such as users.count splits into collection users and command
				// count; unknown commands and tokens without a dot do nothing and keep the loop
				// running.
				if (parts.Length > 1) {
					var collectionName = parts[0].ToLowerInvariant();
					var commandName = parts[1].ToLowerInvariant();
					switch (commandName) {
						case "count": {
							using (var session = store.OpenSession(Users.LocalAdmin)) {
								var result = session.GetCollection(collectionName).Count;
								Console.WriteLine(result);
							}
							return true;
						}
						case "find": {
							// The optional first argument is parsed as a JSON filter; without it
							// Find receives null.
							var filter = args.Length > 0 
								? JObject.Parse(args[0]) 
								: null;
							using (var session = store.OpenSession(Users.LocalAdmin)) {
								session.GetCollection(collectionName)
									.Find(filter)
									.ToList()
									.ForEach(d => Console.WriteLine(DocumentEnvelope.ToJObject(d)));
							}
						}; return true;
					}
				}
				return true;
			});
		}

		static void Repl(Func<string[], bool> eval) {
			while (true) {
				Console.Write(">>> ");
				var line = (Console.ReadLine() ?? string.Empty).Trim();
				if (line.Length == 0)
					continue;
				var cmd = CommandScanner.Scan(line);
				try {
					if (!eval(cmd))
						break;
				} catch (Exception ex) {
					Console.WriteLine("error: {0}", ex.Message);
				}
			}
		}
	}
}
