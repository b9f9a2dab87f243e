/*
 * Request-level access to the document engine stored by the middleware: sessions opened for the
 * current user, with changes applied after the caller's block returns. The current user is
 * resolved once per request and cached in the context under KeyUser.
 */
using System;

using Microsoft.Owin;

using CaltaBex.Client;
using CaltaBex.Common;

namespace CaltaBex.Server {
	public static class OwinContextAppExtensions {
		public static IDocumentEngine GetDocumentStore(this IOwinContext ctx) {
			return ctx.Get<IDocumentEngine>(AppKeys.KeyDocumentStore);
		}

		public static T OpenDocumentSession<T>(this IOwinContext ctx, Func<IDocumentSession, T> block) {
			return OpenDocumentSession<IDocumentSession, T>(ctx, block);
		}

		public static void OpenDocumentSession(this IOwinContext ctx, Action<IDocumentSession> block) {
			// The action overload reuses the generic path by returning a dummy null result.
			OpenDocumentSession<IDocumentSession, object>(ctx, session => {
				block(session);
				return null;
			});
		}

		public static TR OpenDocumentSession<TSession, TR>(this IOwinContext ctx, Func<TSession, TR> evaluator) where TSession : IDocumentSession {
			if (ctx == null)
				throw new ArgumentNullException("ctx");
			if (evaluator == null)
				throw new ArgumentNullException("evaluator");

			var user = ctx.GetCurrentUser();
			var store = ctx.Get<IDocumentEngine>(AppKeys.KeyDocumentStore);
			using (var session = store.OpenSession<TSession>(user)) {
				var result = evaluator(session);
				// Changes are applied only when the evaluator returns normally; an exception skips
				// ApplyChanges and the session is just disposed.
				session.ApplyChanges();
				return result;
			}
		}

		public static IUser GetCurrentUser(this IOwinContext ctx) {
			var user = ctx.Get<IUser>(AppKeys.KeyUser);
			if (user != null)
				return user;
			user = DocumentStoreMiddleware.ResolveUser(ctx) ?? Users.Anonymous;
			ctx.Set(AppKeys.KeyUser, user);
			return user;
		}

		public static string GetAuthToken(this IOwinContext ctx) {
			if (ctx == null)
				throw new ArgumentNullException("ctx");
			if (ctx.Request == null || ctx.Request.Headers == null)
				return null;
			return ctx.Request.Headers[HttpHeaders.AuthToken];
		}
	}
}
