/*
 * Holds the name of the HTTP header that carries an authentication token.
 */
namespace CaltaBex.Client
{
	public static class HttpHeaders
	{
		public const string AuthToken = "AuthToken";
	}
}
