/*
 * Helpers for the REST API handlers. They parse JSON selectors and request bodies from the OWIN
 * request, read typed values, wait for journal-tracked jobs and fetch their cached results, and
 * run document-session work with admin rights. For asynchronous jobs, WaitForJobFinish turns
 * journal status notifications into a task that yields a RequestInfo. WaitWithTimeout can put a
 * time limit on that task, and GetRequestResult then checks the RequestInfo and loads the cache
 * item. GetJobResult reads the journal once instead of waiting. Parse and conversion failures are
 * rethrown as InvalidRequestException or RestArgumentException, so callers report them as client
 * errors.
 */
namespace ActiveReports.Server.RestApi.Extensions
	{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Security.Cryptography;
	using System.ServiceModel;
	using System.Threading.Tasks;
	using ActiveReports.Server.Documents;
	using ActiveReports.Server.Journal;
	using ActiveReports.Server.RestApi.Handlers;
	using ActiveReports.Server.RestApi.Resources;
	using ActiveReports.Server.Storage;
	using Newtonsoft.Json.Linq;
	using CaltaBex;
	using CaltaBex.Common;
	using Microsoft.Owin;
	using CaltaBex.Server;
	using ActiveReports.Server.Remoting.Controller;
	using ActiveReports.Server.Remoting.Runner;
	using Owin.Routing;

	using Security;
	using System.Xml.Linq;
	using CaltaBex.Linq;

	internal static class Extensions
		{
		/// <summary>
		/// A missing or empty query parameter gives an empty JObject, which IsEmptySelector treats
		/// as empty. Any parse failure becomes an InvalidRequestException that carries the parser's
		/// message.
		/// </summary>
		internal static JObject ReadJObjectFromQuery( this IOwinContext ctx, string name )
			{
			try
				{
				var jStr = ctx.Request.Query[ name ];

				return string.IsNullOrEmpty( jStr ) ? new JObject() : JObject.Parse( jStr );
				}
			catch ( Exception e )
				{
				throw new InvalidRequestException( e.Message );
				}
			}

		/// <summary>
		/// The result has the shape {"$and": [first, second]}, so a document must match both
		/// selectors.
		/// </summary>
		internal static JObject AndSelector( this JObject firstSelector, JObject secondSelector )
			{
			return new JObject
				{
				[ "$and" ] = new JArray( firstSelector, secondSelector )
				};
			}

		/// <summary>
		/// DeepEquals is compared against a fresh object, so only {} counts as empty; for example,
		/// {"$and": []} does not.
		/// </summary>
		internal static bool IsEmptySelector( this JObject jObj )
			{
			return JToken.DeepEquals( jObj, new JObject() );
			}

		/// <summary>
		/// A body that fails to deserialize into T is reported as InvalidRequestException rather
		/// than a server error.
		/// </summary>
		public static T ReadObject<T>( this IOwinContext ctx )
			{
			try
				{
				return ctx.ReadJObject().ToObject<T>();
				}
			catch ( Exception e )
				{
				throw new InvalidRequestException( e.Message );
				}
			}

		/// <summary>
		/// An empty value is treated the same as a missing key. For example, "?take=" returns
		/// defval instead of trying to convert an empty string.
		/// </summary>
		public static T Get<T>( this IReadableStringCollection collection, string key, T defval )
			{
			var value = collection.Get( key );
			if ( !string.IsNullOrEmpty( value ) )
				return value.ToType<T>();
			return defval;
			}

		/// <summary>
		/// The property name is matched ordinally, ignoring case, and an absent property returns
		/// defVal. Only FormatException is translated into a RestArgumentException for that
		/// property.
		/// </summary>
		public static T GetValueIgnoreCase<T>( this JObject obj, string name, T defVal = default( T ) )
			{
			try
				{
				return obj.GetValue( name, StringComparison.OrdinalIgnoreCase )
						.IfNotNull( val => val.ToObject<T>(), defVal );
				}
			catch ( FormatException )
				{
				throw new RestArgumentException( name, string.Format( "Invalid value for property \"{0}\"", name ) );
				}
			}

		/// <summary>
		/// GetValue returns the value, and its Parent is the JProperty, so removing the parent
		/// deletes the whole name/value pair. Nothing happens when the property is absent.
		/// </summary>
		public static void RemoveIgnoreCase( this JObject obj, string name )
			{
			obj.GetValue( name, StringComparison.OrdinalIgnoreCase ).IfNotNull( val =>
			{
			val.Parent.Remove();
			} );
			}

		public static bool IsNullOrEmpty( this Array array )
			{
			return array == null || array.Length == 0;
			}

		public static bool IsNullOrEmpty( this string str )
			{
			return string.IsNullOrEmpty( str );
			}

		public static bool IsNullOrWhiteSpace( this string str )
			{
			return string.IsNullOrWhiteSpace( str );
			}

		public static bool EqualsIgnoreCase( this string str1, string str2 )
			{
			return string.Equals( str1, str2, StringComparison.OrdinalIgnoreCase );
			}

		public static Task<RequestInfo> WaitForJobFinish( this IJournalWatcher journalWatcher,
				IControllerService controller, Guid requestId )
			{
			if ( journalWatcher == null )
				throw new ArgumentNullException( "journalWatcher" );
			if ( controller == null )
				throw new ArgumentNullException( "controller" );

			// The task stays pending until the watcher callback reports a terminal status.
			var tcs = new TaskCompletionSource<RequestInfo>();

			var watchHandle = journalWatcher.WatchJournalEntryStatus( requestId, status =>
			{
				// Accepted and InProgress leave the task pending. Done, Cancelled and Error each
				// complete it with a RequestInfo.
				switch ( status )
					{
					case JournalEntryStatus.Accepted:
					case JournalEntryStatus.InProgress:
						//wait...
						break;
					case JournalEntryStatus.Done:
					// If the query returns a different result type, the cast gives null, so
					// PrimaryUrl stays null and GetRequestResult later rejects it.
					var primaryUri = controller.SelectJournalEntries( new JournalEntryUriQuery { Id = requestId } ) as JournalEntryQueryValueResult<string>;
					tcs.SetResult( new RequestInfo { State = status, PrimaryUrl = primaryUri.IfNotNull( x => x.Value ), RequestId = requestId.ToString() } );
					break;
					case JournalEntryStatus.Cancelled:
					tcs.SetResult( new RequestInfo { State = status, RequestId = requestId.ToString() } );
					break;
					case JournalEntryStatus.Error:
					// The exception detail is looked up the same way. A null detail leaves
					// Exception null, but State still records Error.
					var details = controller.SelectJournalEntries( new JournalEntryDetailsQuery { Id = requestId } ) as JournalEntryQueryValueResult<ExceptionDetail>;
					tcs.SetResult( new RequestInfo { State = status, Exception = details.IfNotNull( x => x.Value ), RequestId = requestId.ToString() } );
					break;
					default:
					throw new ArgumentOutOfRangeException();
					}
			} );
			// When the watcher gives no handle, the task completes at once with an empty RequestId
			// and the default State.
			if ( watchHandle == null )
				tcs.SetResult( new RequestInfo { RequestId = string.Empty } );

			// Once a result exists, the continuation disposes the watch subscription to stop
			// further notifications, then passes the RequestInfo through.
			return tcs.Task.ContinueWith( t =>
			{
			if ( watchHandle != null )
				watchHandle.Dispose();
			return t.Result;
			} );
			}

		internal struct ResultWithTimeout<T>
			{
			public T Value { get; private set; }
			public bool IsTimeout { get; private set; }

			public ResultWithTimeout( T value, bool isTimeout )
				: this()
				{
				Value = value;
				IsTimeout = isTimeout;
				}
			}

		/// <summary>
		/// The task races a delay. For example, with a 30 s timeout and a job that finishes in 5 s,
		/// the result is (info, false). On timeout, the original task keeps running, its result is
		/// ignored, and Value is default(T).
		/// </summary>
		public static async Task<ResultWithTimeout<T>> WaitWithTimeout<T>( this Task<T> t, TimeSpan timeout )
			{
			var winner = await Task.WhenAny( t, Task.Delay( timeout ) );

			if ( winner == t )
				return new ResultWithTimeout<T>( t.Result, false );
			return new ResultWithTimeout<T>( default( T ), true );
			}

		internal struct RequestInfo
			{
			public string RequestId { get; set; }
			public string PrimaryUrl { get; set; }
			public JournalEntryStatus State { get; set; }
			public ExceptionDetail Exception { get; set; }
			}

		internal struct UserInfo
			{
			public string UserContext;
			public string TenantCode;
			}

		/// <summary>
		/// Without an ISecurityProvider service, both fields stay null. TenantCode comes from the
		/// cache key salt for the request's token.
		/// </summary>
		public static UserInfo GetUserInfo( this IOwinContext ctx )
			{
			string token = ctx.GetAuthToken();
			var security = ctx.GetService<ISecurityProvider>();
			if ( security == null )
				return new UserInfo();

			var context = security.GetUserContext( token );

			return new UserInfo
				{
				UserContext = context != null ? context.Serialize() : null,
		       TenantCode = security.GetCacheKeySalt( token )
				};
			}

		/// <summary>
		/// Returns nothing; a missing document throws DocumentNotFoundException with the collection
		/// name and id.
		/// </summary>
		public static void IsDocumentExists<T>( this IOwinContext ctx, string id ) where T : Document
			{
			var exists = ctx.OpenDocumentSession( session => session.Get<T>( new DocumentId( id ) ) != null );
			if ( !exists )
				throw new DocumentNotFoundException( Conventions.GetCollectionName<T>(), id );
			}

		internal static Report GetCurrentReport( this IOwinContext ctx, string reportId )
			{
			// The reportId may carry a version; ParseVersion splits it so Load gets both the
			// document id and the version.
			Tools.DocumentVersion reportIdVersion = reportId.ParseVersion(false);
			return ctx.OpenDocumentSession( session => session.Load<Report>( reportIdVersion.DocumentId, reportIdVersion.Version ) );
			}

		/// <summary>
		/// When the status is not Done, the method returns early and Data stays null. For Error,
		/// Data is null and Error holds the detail message. A Done job must have a non-empty result
		/// URL and a cache item, which is read as text, and the cache stream is disposed afterward.
		/// </summary>
		internal static JobResultInfo GetJobResult( this IControllerService controller, Guid requestId, IJournal journal )
			{
			var info = new JobResultInfo();
			var jobStatus = journal.Select( new Implementation.JournalEntryStatusQuery( requestId ) );
			info.Status = jobStatus;
			if ( jobStatus == JournalEntryStatus.Error )
				{
				var error = journal.Select( new Implementation.JournalEntryDetailsQuery( requestId ) );
				info.Error = error != null ? error.Message : null;
				}

			if ( jobStatus != JournalEntryStatus.Done ) return info;

			string resultUrl = journal.Select( new Implementation.JournalEntryUriQuery( requestId ) );

			if ( string.IsNullOrEmpty( resultUrl ) )
				throw new Exception( SR.ResultCacheUrlEmpty );

			using ( var itemFromCache = RestApiTools.GetItemFromCache( controller, resultUrl ) )
				{
				if ( itemFromCache == null )
					throw new Exception( SR.ResultCacheEmpty );

				using ( var streamReader = new StreamReader( itemFromCache ) )
					info.Data = streamReader.ReadToEnd();
				}

			return info;
			}

		/// <summary>
		/// The checks run in order: exception detail, then Cancelled, then any other status that is
		/// not Done, then an empty URL, then a missing cache item.
		/// </summary>
		internal static CacheValue GetRequestResult( this RequestInfo info, IControllerService controller )
			{
			if ( info.Exception != null )
				throw new FaultException<ExceptionDetail>( info.Exception );

			if ( info.State == JournalEntryStatus.Cancelled )
				throw new Exception( SR.RequestWasCancelled );

			if ( info.State != JournalEntryStatus.Done )
				throw new Exception( SR.RequestJobWasNotAccomplished );

			if ( string.IsNullOrEmpty( info.PrimaryUrl ) )
				throw new Exception( SR.ResultCacheUrlEmpty );

			var result = RestApiTools.GetCacheItem( controller, info.PrimaryUrl );
			if ( result == null )
				throw new Exception( SR.ResultCacheEmpty );

			return result;
			}

		internal static T RunAsAdmin<T>( this IDocumentSession session, Func<IDocumentSession, T> getter )
			{
			// Admins run the getter on their own session. Other users get a temporary LocalAdmin
			// impersonation session, which is disposed after the getter returns.
			if ( session.GetCurrentUser().IsAdmin() )
				return getter( session );
			using ( var superSession = session.Impersonate( Users.LocalAdmin ) )
				return getter( superSession );
			}

		internal static void RunAsAdmin( this IDocumentSession session, Action<IDocumentSession> action )
			{
			if ( session.GetCurrentUser().IsAdmin() )
				action( session );
			else
				using ( var superSession = session.Impersonate( Users.LocalAdmin ) )
					action( superSession );
			}
		internal static int GetCurrentUserRoleId( this IDocumentSession session )
			{
			var userRole = session.GetCurrentUser().UserRole();
			// The Custom role whose name matches the user's role, ignoring case, is looked up as
			// admin. First throws if no such role exists.
			return session.RunAsAdmin( superSession => superSession.Roles().First( r => r.Type == (int)RoleType.Custom && string.Equals( r.Name, userRole, StringComparison.OrdinalIgnoreCase ) ).Id );
			}

		/// <summary>
		/// Empty input gives an empty list. Duplicates are removed and the order comes from the
		/// HashSet. For example, [[1,2,3],[2,3,4],[3,2]] gives {2,3}.
		/// </summary>
		internal static IEnumerable<T> IntersectAll<T>( this IEnumerable<IEnumerable<T>> lists )
			{
			var enumerable = lists as IEnumerable<T>[] ?? lists.ToArray();
			if ( !enumerable.Any() ) return new List<T>();

			var hash = new HashSet<T>( enumerable.First() );
			foreach ( var list in enumerable.Skip( 1 ) )
				hash.IntersectWith( list );
			return hash.ToList();
			}

		internal static DocumentId[] ToDocumentIds( this IEnumerable<string> tagIds )
			{
			// Each string is converted through DocumentId's explicit conversion.
			return tagIds.IfNotNull( a => a.Select( id => ( DocumentId )id ).ToArray() );
			}


		/// <summary>
		/// Entries with UserRoleId -1 apply to every role; other entries apply only to the given
		/// role. Tags from all matching entries are flattened, so they may repeat.
		/// </summary>
		internal static DocumentId[] GetDocumentTags( this IDocumentSession session, DocumentId docId, int currentUserRoleId )
			{
			var docTags = session.DocumentTags();
			return docTags
					.Where( dt => dt.DocumentId == docId && ( dt.UserRoleId == -1 || dt.UserRoleId == currentUserRoleId ) )
					.SelectMany( dt => dt.Tags )
					.ToArray();
			}

		/// <summary>
		/// True while the job has not yet reached a terminal status.
		/// </summary>
		internal static bool JobIsAccepted( this JobResultInfo jobResult )
			{
			return jobResult.Status == JournalEntryStatus.Accepted ||
					 jobResult.Status == JournalEntryStatus.InProgress;
			}
		/// <summary>
		/// Blank segments are dropped, so " a, ,b" gives [a, b] and an empty string gives an empty
		/// array.
		/// </summary>
		internal static DocumentId[] GetDocumentIds( this string ids )
			{
			return ids.Split( ',' )
					.Select( s => new { Orig = s, Trimmed = s.Trim() } )
					.Where( a => a.Trimmed.Length > 0 ).Select( a => ( DocumentId )a.Trimmed )
					.ToArray();
			}

		/// <summary>
		/// Unlike the string overload, a null or empty array throws. An array containing only blank
		/// entries still gives an empty result.
		/// </summary>
		internal static DocumentId[] GetDocumentIds( this string[] ids )
			{
			if ( ids == null || ids.Length == 0 )
				throw new InvalidRequestException( "Id must be specified" );

			return ids.Select( id => id.Trim() ).Where( id => id.Length > 0 )
					.Select( id => new DocumentId( id ) ).ToArray();
			}
		}
	}
