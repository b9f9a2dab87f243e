/*
 * Runs an interactive console loop over a document engine: each line is split by CommandScanner
 * and handed to an evaluator, which returns false to stop. Built-in commands are checked first,
 * then caller-supplied handlers keyed by lower-case name, then collection commands of the form
 * name.count or name.find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

// ReSharper disable once CheckNamespace
namespace CaltaBex.Shell
{
	public static class ReplExtension
	{
		public static void Repl(this IDocumentEngine store, IDictionary<string, CommandHandler> commands = null)
		{
			Repl(cmd =>
			{
				var args = cmd.Skip(1).ToArray();
				switch (cmd[0].ToLowerInvariant())
				{
					case "exit":
					case "quit":
					case "q":
						return false;
					case "ls":
						using (var session = store.OpenSession(Users.LocalAdmin))
						{
							session.GetCollections().ToList().ForEach(Console.WriteLine);
						}
						return true;
				}
				CommandHandler handler;
				if (commands != null && commands.TryGetValue(cmd[0].ToLowerInvariant(), out handler))
				{
					handler(args);
					return true;
				}

				// collection
				var segments = cmd[0].Split('.')
					.Where(s => !String.IsNullOrEmpty(s))
					.ToArray();
				// A first token without a dot, such as Users, is ignored; Users.find gives
				// collection users and command find.
				if (segments.Length <= 1)
				{
					return true;
				}
				var collName = segments[0].ToLowerInvariant();
				switch (segments[1].ToLowerInvariant())
				{
					case "count":
						using (var session = store.OpenSession(Users.LocalAdmin))
						{
							Console.WriteLine(session.GetCollection(collName).Count);
						}
						return true;

					case "find":
						// The first argument, if given, is parsed as a JSON query object; with no
						// argument the query is null.
						var query = args.Length == 0 ? null : JObject.Parse(args[0]);
						using (var session = store.OpenSession(Users.LocalAdmin))
						{
							session.GetCollection(collName).Find(query).ToList()
								.ForEach(d => Console.WriteLine(d.ToJObject()));
						}
						return true;
				}
				return true;
			});
		}

		private static void Repl(Func<string[], Boolean> eval)
		{
			while (true)
			{
				Console.Write(">>> ");
				var cmd = (Console.ReadLine() ?? String.Empty).Trim();
				if (cmd.Length == 0) continue;

				var tokens = CommandScanner.Scan(cmd);
				// An exception from any command is printed, and the loop goes on reading lines.
				try
				{
					if (eval(tokens) == false) break;
				}
				catch (Exception e)
				{
					Console.WriteLine("error: {0}", e.Message);
				}
			}
		}
	}
}
