using System;
using System.Web.Security;

// Creates a user, validates it, adds it to a role and lists the role's users, through
// ASP.NET's Membership and Roles with the providers named in App.config.
internal static class Program
{
    private static void Main(string[] args)
    {
        var name = args.Length > 0 ? args[0] : "ann";
        MembershipCreateStatus status;
        Membership.CreateUser(name, "secret1", name + "@example.com", null, null, true, out status);
        Console.WriteLine("create {0}: {1}", name, status);
        Console.WriteLine("validate: {0}", Membership.ValidateUser(name, "secret1"));
        if (!Roles.RoleExists("Editors"))
            Roles.CreateRole("Editors");
        Roles.AddUserToRole(name, "Editors");
        Console.WriteLine("Editors: {0}", string.Join(", ", Roles.GetUsersInRole("Editors")));
    }
}
