// Stand-in for the report server's sign-in service, which is not part of this program: it knows
// only the tokens it issued itself, and any other token belongs to nobody (the anonymous user).
using System;
using System.Collections.Concurrent;
using ActiveReports.Server.Security;
using CaltaBex.Common;

namespace SignIn
{
    public sealed class SignInService : ISecurityProvider
    {
        private readonly ConcurrentDictionary<string, UserContext> _tokens = new ConcurrentDictionary<string, UserContext>();

        public string IssueToken(string name, params string[] roles)
        {
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = new UserContext { Name = name, Roles = roles };
            return token;
        }

        public UserContext GetUserContext(string token)
        {
            UserContext context;
            return token != null && _tokens.TryGetValue(token, out context) ? context : null;
        }

        public string GetCacheKeySalt(string token)
        {
            var context = GetUserContext(token);
            return context == null ? null : context.Name;
        }

        public UserContext GetAdminContext()
        {
            return new UserContext { Name = Users.LocalAdmin.Name, Roles = new[] { "Administrator" } };
        }
    }
}
