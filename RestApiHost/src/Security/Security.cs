using System;
using System.Linq;
using CaltaBex.Common;
using Newtonsoft.Json;
using IServiceProvider = ActiveReports.Server.Servicing.IServiceProvider;

namespace ActiveReports.Server.Security
{
    /// <summary>
    /// The sign-in service: who a token belongs to.
    /// </summary>
    public interface ISecurityProvider
    {
        /// <summary>Null for a token it does not know.</summary>
        UserContext GetUserContext(string token);
        string GetCacheKeySalt(string token);
        UserContext GetAdminContext();
    }

    public interface IUserContextProvider
    {
        UserContext GetUserContext();
    }

    public sealed class UserContext
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string[] Roles { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public static class UserIdentificationImpl
    {
        /// <summary>
        /// The user the sign-in service knows for the token; anonymous when it knows none.
        /// </summary>
        public static IUser ResolveUser(string token, IDocumentEngine store, IServiceProvider services)
        {
            var security = services.Get<ISecurityProvider>();
            var context = security == null || string.IsNullOrEmpty(token) ? null : security.GetUserContext(token);
            if (context == null)
                return Users.Anonymous;
            return Users.Create(context.Name, context.Name, context.Email, context.Roles ?? new string[0]);
        }
    }
}
