/*
 * Collects the port, engine, auth provider, extensions and error handler through chained With
 * calls. Start then builds the OWIN pipeline in order: error handling, the store middleware, the
 * /docs API, then the extensions. Errors from anything later in the pipeline are unwrapped and the
 * partial response is dropped. The result is a JSON body with a status code chosen by exception
 * type.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;
using Owin.Routing;
using CaltaBex.Common;

namespace CaltaBex.Server {
	/// <summary>
	/// Hosts the document store on a port: the documents API under /docs, then the application's
	/// own extensions. An exception becomes a status code and an {Error, Type} body, unless the
	/// error handler has answered it.
	/// </summary>
	public sealed class ServerBuilder {
		int _port;
		IDocumentEngine _store;
		Func<IAppBuilder, IAppBuilder> _appExtensions = app => app;
		Func<IDocumentEngine, string, IUser> _authProvider;
		/// <summary>
		/// By default no error is handled here, so every error gets the standard JSON answer.
		/// </summary>
		Func<IOwinContext, Exception, bool> _errorHandler = (ctx, e) => false;

		public static ServerBuilder New() {
			return new ServerBuilder();
		}

		public ServerBuilder WithPort(int port) {
			_port = port;
			return this;
		}

		public ServerBuilder WithDocumentStore(IDocumentEngine store) {
			_store = store;
			return this;
		}

		public ServerBuilder WithAppExtensions(Func<IAppBuilder, IAppBuilder> appExtensions) {
			_appExtensions = appExtensions;
			return this;
		}

		public ServerBuilder WithAuthProvider(Func<IDocumentEngine, string, IUser> authProvider) {
			_authProvider = authProvider;
			return this;
		}

		/// <summary>The handler returns true when it has written the response for the exception.</summary>
		public ServerBuilder WithErrorHandler(Func<IOwinContext, Exception, bool> errorHandler) {
			_errorHandler = errorHandler;
			return this;
		}

		public IDisposable Start() {
			if (_store == null)
				throw new InvalidOperationException("The document store is not set");
			// The + host listens on every host name; disposing the returned object stops the
			// server.
			return WebApp.Start(string.Format("http://+:{0}/", _port), app => {
				// Registered first so that it wraps all later middleware, including the
				// extensions.
				app.Use(HandleErrors);
				app.UseDocumentStore(_store, _authProvider);
				app.Map(new PathString("/docs"), docs => docs.UseDocumentsApi());
				_appExtensions(app);
			});
		}

		async Task HandleErrors(IOwinContext ctx, Func<Task> next) {
			Exception error;
			try {
				await next();
				return;
			}
			catch (Exception e) {
				error = e;
			}
			// Wrappers are peeled off: a TargetInvocationException around an AggregateException
			// around a DocumentNotFoundException gives 404.
			while ((error is AggregateException || error is TargetInvocationException) && error.InnerException != null)
				error = error.InnerException;
			// Anything written before the failure is dropped when the body can seek; the headers
			// are cleared in every case.
			if (ctx.Response.Body.CanSeek)
				ctx.Response.Body.SetLength(0);
			ctx.Response.Headers.Clear();
			if (_errorHandler(ctx, error))
				return;
			ctx.Response.StatusCode = StatusCodeOf(error);
			await ctx.WriteJson(new { Error = error.Message, Type = error.GetType().Name });
		}

		static int StatusCodeOf(Exception error) {
			// Order matters: AccessDeniedException and DocumentNotFoundException are also
			// CaltaBexExceptions, so they must be tested before the 400 group, while
			// InformationException falls into that group.
			if (error is DocumentNotFoundException || error is FileNotFoundException)
				return 404;
			if (error is AccessDeniedException || error is UnauthorizedAccessException)
				return 403;
			if (error is ConcurrencyException)
				return 409;
			if (error is ArgumentException || error is FormatException || error is JsonException || error is NotSupportedException
				|| error is InvalidOperationException || error is CaltaBexException || error is UnsupportedMediaTypeException)
				return 400;
			return 500;
		}
	}
}
