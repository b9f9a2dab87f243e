// Stand-in for the report server's sign-in service, which is not part of this program: it knows
// no user token, so every token belongs to nobody (the anonymous user).
using ActiveReports.Server.Security;
using CaltaBex.Common;

namespace SignIn
{
    public sealed class SignInService : ISecurityProvider
    {
        public UserContext GetUserContext(string token)
        {
            return null;
        }

        public string GetCacheKeySalt(string token)
        {
            return null;
        }

        public UserContext GetAdminContext()
        {
            return new UserContext { Name = Users.LocalAdmin.Name, Roles = new[] { "Administrator" } };
        }
    }
}
