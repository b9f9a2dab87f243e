/*
 * Decides which roles a user may see. UserInfo.Create condenses an IUser into a case-insensitive
 * role set and a root flag. RoleFilter.Compile turns a comma-separated selector into one
 * (UserInfo, Role) predicate that is true when any piece matches.
 */
using System.Collections.Generic;
using CaltaBex.Common;
using System.Linq;
using System;
using Newtonsoft.Json.Serialization;
namespace CaltaBex.Server {

  internal struct UserInfo {
    public readonly bool IsRoot;
    public readonly HashSet<string> Roles; // including Everyone

    public UserInfo(bool isRoot, HashSet<string> roles) {
      IsRoot = isRoot;
      // A null set becomes an empty one with the default case-sensitive comparer, unlike the set
      // Create builds.
      Roles = roles ?? new HashSet<string>(); 
    }
    public static UserInfo Create(IUser user, IEnumerable<Role> allRoles) {
      var userRoles = new HashSet<string>(user.Roles ?? Enumerable.Empty<string>(), StringComparer.InvariantCultureIgnoreCase);
      // Everyone is added unless Everyone or Anonymous is already held, so {"Anonymous"} stays as
      // is, while null roles become {"Everyone"}.
      if(!userRoles.Contains("Everyone") && !userRoles.Contains("Anonymous"))
        userRoles.Add("Everyone");
      // Root when any role in allRoles whose name the user holds, ignoring case, reports IsRoot.
      bool isRoot = allRoles.Where(role => userRoles.Contains(role.Name)).Any(r => r.IsRoot());
      return new UserInfo(isRoot, userRoles); 
    }
  }

  // Filtering logic:
  // Role filter text (constant) is split by comma, and each piece is compiled into function (UserInfo, Role) => bool. 
  // Final filter is the '||' of these function pieces (Any )
  static class RoleFilter {

    public static Func<UserInfo, Role, bool> Compile(string selector) {
      var parts = selector.Split(',');
      var filters = parts.Select(s => new { s, ts = s.Trim() })
                         .Where(a => a.ts.Length > 0)
                         .Select(a => CompileOne(a.ts));
      // This resolves to the local Any below, which ORs the pieces rather than returning LINQ's
      // bool. The query stays lazy, so each call recompiles the parts. A blank selector matches
      // nothing.
      var finalFilter = filters.Any();
      return finalFilter; 
    }

    static Func<UserInfo, Role, bool> CompileOne(string selector) {
      if(string.Equals(selector, "all", StringComparison.OrdinalIgnoreCase))
        return (_, __) => true;
      if(string.Equals(selector, "users", StringComparison.OrdinalIgnoreCase))
        return (_, r) => r.Type == RoleType.User;
      if(string.Equals(selector, "groups", StringComparison.OrdinalIgnoreCase))
        return (_, r) => r.Type == RoleType.Group;
      if(string.Equals(selector, "roles", StringComparison.OrdinalIgnoreCase))
        return (_, r) => r.Type == RoleType.Normal;
      if(string.Equals(selector, "myroles", StringComparison.OrdinalIgnoreCase))
        return (user, r) => r.Type == RoleType.Normal && (user.IsRoot || user.Roles.Contains(r.Name));
      if(string.Equals(selector, "everyone", StringComparison.OrdinalIgnoreCase))
        return (_, r) => r.Type == RoleType.Normal && string.Equals(r.Name, "Everyone", StringComparison.OrdinalIgnoreCase);
      // Unrecognised words match no role.
      return (_, __) => false;
    }

    static Func<UserInfo, Role, bool>  Any(this IEnumerable<Func<UserInfo, Role, bool>> filters) {
      return (user, role) => filters.Any(f => f(user, role));
    }
  }//class
}
