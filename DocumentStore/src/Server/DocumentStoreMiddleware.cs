/*
 * OWIN middleware that puts the document engine, an auth callback and an optional token resolver
 * into each request's context, plus user resolution that reads them back. ResolveUser turns the
 * request's auth token into an IUser and wraps it with the request headers and IP addresses. Both
 * Use methods must be registered ahead of anything that resolves a user.
 */
using System;
using System.Collections.Generic;

using Microsoft.Owin;

using Owin;

using CaltaBex.Client;
using CaltaBex.Common;

namespace CaltaBex.Server {
	public static class DocumentStoreMiddleware {
		public static IAppBuilder UseDocumentStore(this IAppBuilder app, IDocumentEngine db, Func<IDocumentEngine, string, IUser> auth) {
			return app.Use(async (ctx, next) => {
				ctx.Set(AppKeys.KeyDocumentStore, db);
				ctx.Set(AppKeys.KeyAuthProvider, auth);
				await next();
			});
		}

		public static IAppBuilder UseTokenResolve(this IAppBuilder app, Func<IOwinContext, string> tokenResolve) {
			return app.Use(async (ctx, next) => {
				ctx.Set(AppKeys.KeyTokenResolver, tokenResolve);
				await next();
			});
		}

		internal static IUser ResolveUser(this IOwinContext ctx) {
			return new HttpUser(ResolveUserImpl(ctx), ctx);
		}

		static IUser ResolveUserImpl(this IOwinContext ctx) {
			var db = ctx.Get<IDocumentEngine>(AppKeys.KeyDocumentStore);
			var tokenResolver = ctx.Get<Func<IOwinContext, string>>(AppKeys.KeyTokenResolver);
			// The auth-token header wins; the registered resolver is consulted only when the
			// header is absent, and a missing resolver yields null.
			var authToken = ctx.Request.Headers[HttpHeaders.AuthToken] ?? tokenResolver.IfNotNull(tr => tr(ctx));

			if (string.Equals(authToken, Users.LocalAdmin.Name, StringComparison.InvariantCultureIgnoreCase)) {
				// The local-admin token is honoured only when the remote and local IP addresses
				// are identical strings; otherwise resolution falls through to the anonymous and
				// provider checks.
				var isAdmin = string.Equals(ctx.Request.RemoteIpAddress, ctx.Request.LocalIpAddress, StringComparison.Ordinal);
				if (isAdmin)
					return Users.LocalAdmin;
			}
			if (string.Equals(authToken, Users.Anonymous.Name, StringComparison.InvariantCultureIgnoreCase))
				return Users.Anonymous;
			var getUser = ctx.Get<Func<IDocumentEngine, string, IUser>>(AppKeys.KeyAuthProvider);
			if (getUser != null)
				return getUser(db, authToken) ?? Users.Anonymous;
			return Users.Anonymous;
		}

		sealed class HttpUser : IHttpUser, IUser {
			public HttpUser(IUser user, IOwinContext context) {
				User = user;
				Headers = context.Request.Headers;
				ClientIp = context.Request.RemoteIpAddress;
				ServerIp = context.Request.LocalIpAddress;
			}

			IUser User { get; set; }

			public string Name {
				get { return User.Name; }
			}

			public string Key {
				get { return User.Key; }
			}

			public string Email {
				get { return User.Email; }
			}

			public string[] Roles {
				get { return User.Roles; }
			}

			public IDictionary<string, string[]> Headers { get; private set; }
			public string ClientIp { get; private set; }
			public string ServerIp { get; private set; }
		}
	}
}
