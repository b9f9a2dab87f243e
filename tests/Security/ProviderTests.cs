/*
 * Exercises the membership and role providers through ASP.NET's static Membership and Roles APIs,
 * while StorageProgram runs the program they store users in. xUnit shares one StorageProgram
 * across every test in the class, so all tests see the same stored users. Each test therefore
 * builds names with Unique so that runs do not collide. One test also opens the document store
 * directly to read and overwrite stored password hashes.
 */
using System;
using System.Configuration.Provider;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Security;
using ActiveReports.Server.RestApi;
using ActiveReports.Server.Security;
using CaltaBex.Linq;
using Xunit;

namespace Tests.Security
{
    /// <summary>The program on the port that the tests' App.config names for "storage".</summary>
    public sealed class StorageProgram : IDisposable
    {
        /// <summary>
        /// A fresh temporary data folder, deleted together with its contents in Dispose.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "providers-" + Guid.NewGuid().ToString("N"));
        readonly IDisposable _program;

        public StorageProgram()
        {
            // A fixed port rather than a free one, so that it matches the port the providers are
            // configured for.
            _program = Program.Start(new[] { "--port", "42019", "--data", _folder });
        }

        public void Dispose()
        {
            _program.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    public sealed class ProviderTests : IClassFixture<StorageProgram>
    {
        /// <summary>
        /// Adds the first eight hex digits of a new Guid, so "ann" becomes "ann" followed by eight
        /// hex characters.
        /// </summary>
        static string Unique(string name)
        {
            return name + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        static string Create(string name, string password = "pass1")
        {
            MembershipCreateStatus status;
            Membership.CreateUser(name, password, name + "@example.com", null, null, true, out status);
            Assert.Equal(MembershipCreateStatus.Success, status);
            return name;
        }

        [Fact]
        public void CreateUserRefusesATakenNameOrEmail()
        {
            var name = Create(Unique("ann"));
            MembershipCreateStatus status;
            // The upper-case form of a taken name is refused, so names are matched without regard
            // to case.
            Assert.Null(Membership.CreateUser(name.ToUpperInvariant(), "pass1", "other@example.com", null, null, true, out status));
            Assert.Equal(MembershipCreateStatus.DuplicateUserName, status);
            Assert.Null(Membership.CreateUser(Unique("bob"), "pass1", name + "@example.com", null, null, true, out status));
            Assert.Equal(MembershipCreateStatus.DuplicateEmail, status);
        }

        [Fact]
        public void ValidationLocksOutAfterTooManyFailuresUntilUnlocked()
        {
            var name = Create(Unique("val"));
            Assert.True(Membership.ValidateUser(name, "pass1"));
            Assert.False(Membership.ValidateUser("nobody" + name, "pass1"));
            // Four wrong passwords in a row lock the user out. After that even the right password
            // fails.
            for (var i = 0; i < 4; i++)
                Assert.False(Membership.ValidateUser(name, "wrong"));
            Assert.True(Membership.GetUser(name).IsLockedOut);
            Assert.False(Membership.ValidateUser(name, "pass1"));

            Assert.True(Membership.Provider.UnlockUser(name));
            // Once the user is unlocked, a single wrong try does not lock them out again.
            Assert.False(Membership.ValidateUser(name, "wrong"));
            Assert.True(Membership.ValidateUser(name, "pass1"));
            Assert.False(Membership.GetUser(name).IsLockedOut);
        }

        [Fact]
        public void PasswordsAreChangedAndReset()
        {
            var name = Create(Unique("pw"));
            Assert.False(Membership.Provider.ChangePassword(name, "wrong", "pass2"));
            Assert.True(Membership.Provider.ChangePassword(name, "pass1", "pass2"));
            Assert.True(Membership.ValidateUser(name, "pass2"));
            // Returns the new password, which then validates while the previous one no longer
            // does.
            var reset = Membership.Provider.ResetPassword(name, null);
            Assert.True(Membership.ValidateUser(name, reset));
            Assert.False(Membership.ValidateUser(name, "pass2"));
            // Resetting the password of an unknown user throws.
            Assert.Throws<MembershipPasswordException>(() => Membership.Provider.ResetPassword("nobody" + name, null));

            // Hashes are salted, so the same password is kept differently; an older unsalted hash
            // still validates.
            var users = new CaltaBex.Client.DocumentSession(null, "http://127.0.0.1:42019/docs", CaltaBex.Common.Users.LocalAdmin.Name).GetCollection<ActiveReports.Server.Documents.User>();
            // Reads the single stored user document with the given name.
            Func<string, CaltaBex.Common.IDocumentEnvelope<ActiveReports.Server.Documents.User>> stored = n => users.Find(u => u.Name == n).Single();
            var twin = Create(Unique("pw"));
            // Two users created with the same password store different hashes.
            Assert.NotEqual(stored(Create(Unique("pw"))).Value.Password, stored(twin).Value.Password);
            var old = stored(twin);
            // Overwrites twin's hash with an unsalted base64 HMACSHA1 of "old1". ValidateUser must
            // still accept "old1".
            old.Value.Password = Convert.ToBase64String(new System.Security.Cryptography.HMACSHA1(Encoding.UTF8.GetBytes("YOUR-HMAC-KEY")).ComputeHash(Encoding.UTF8.GetBytes("old1")));
            users.Update(old.Id, old.Value, null, null, false);
            Assert.True(Membership.ValidateUser(twin, "old1"));
        }

        [Fact]
        public void UsersAreFoundByNameKeyAndEmailWithPaging()
        {
            var prefix = Unique("find");
            MembershipCreateStatus status;
            var created = Membership.CreateUser(prefix + "a", "pass1", prefix + "a@example.com", null, null, true, out status);
            Create(prefix + "b");
            Create(prefix + "c");

            Assert.Equal(prefix + "a", Membership.GetUser(created.ProviderUserKey).UserName);
            Assert.Equal(created.ProviderUserKey.ToString(), Membership.GetUser(prefix + "a").ProviderUserKey.ToString());
            Assert.Equal(prefix + "b", Membership.GetUserNameByEmail(prefix + "b@example.com"));

            int total;
            // With '%' as the wildcard, the name pattern matches all three users. Page index 1
            // with page size 2 holds only the third, while total still counts 3.
            var page = Membership.FindUsersByName(prefix + "%", 1, 2, out total);
            Assert.Equal(3, total);
            Assert.Single(page);
            Assert.Equal(new[] { prefix + "c" }, Membership.FindUsersByEmail(prefix + "c@%", 0, 10, out total).Cast<MembershipUser>().Select(u => u.UserName));
            Assert.Equal(1, total);
            Assert.Contains(prefix + "b", Membership.GetAllUsers().Cast<MembershipUser>().Select(u => u.UserName));
        }

        [Fact]
        public void UsersAreUpdatedAndDeleted()
        {
            var name = Create(Unique("upd"));
            var user = Membership.GetUser(name);
            user.Email = "new" + name + "@example.com";
            user.Comment = "note";
            Membership.UpdateUser(user);
            Assert.Equal(new[] { user.Email, "note" }, new[] { Membership.GetUser(name).Email, Membership.GetUser(name).Comment });

            Assert.True(Membership.DeleteUser(name));
            Assert.Null(Membership.GetUser(name));
            // Deleting a user that is already gone returns false instead of throwing.
            Assert.False(Membership.DeleteUser(name));
        }

        [Fact]
        public void UserDataIsKeptByKey()
        {
            var provider = (IExtensibleMembershipProvider)Membership.Provider;
            var ann = Create(Unique("data"));
            var bob = Create(Unique("data"));
            var key = Unique("theme");
            // Data is kept per user and key. The same key holds separate values for ann and bob.
            provider.UpdateUserData(ann, key, Encoding.UTF8.GetBytes("dark"));
            provider.UpdateUserData(bob, key, Encoding.UTF8.GetBytes("light"));
            provider.UpdateUserData(bob, "other", new byte[] { 1 });

            Assert.Equal("dark", Encoding.UTF8.GetString(provider.GetUserData(ann, key)));
            // A key set only for bob reads as null for ann.
            Assert.Null(provider.GetUserData(ann, "other"));
            Assert.Equal(new[] { key, "other" }.OrderBy(k => k, StringComparer.Ordinal), provider.FindUserDataByName(bob).Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(new[] { ann, bob }.OrderBy(n => n), provider.FindUserDataByKey(key).Keys.OrderBy(n => n));

            // Writing null removes the key from the user's data.
            provider.UpdateUserData(bob, "other", null);
            Assert.Equal(new[] { key }, provider.FindUserDataByName(bob).Keys);
            // Writing data for an unknown user throws.
            Assert.Throws<ProviderException>(() => provider.UpdateUserData("nobody" + ann, key, new byte[0]));
        }

        [Fact]
        public void RolesHoldUsers()
        {
            var editors = Unique("Editors");
            var readers = Unique("Readers");
            var ann = Create(Unique("role"));
            var bob = Create(Unique("role"));
            Roles.CreateRole(editors);
            Roles.CreateRole(readers);
            // Creating a role that already exists throws.
            Assert.Throws<ProviderException>(() => Roles.CreateRole(editors));
            Assert.True(Roles.RoleExists(editors));
            Assert.Contains(readers, Roles.GetAllRoles());

            Roles.AddUsersToRoles(new[] { ann, bob }, new[] { editors });
            Roles.AddUserToRole(ann, readers);
            Assert.True(Roles.IsUserInRole(ann, readers));
            Assert.False(Roles.IsUserInRole(bob, readers));
            Assert.Equal(new[] { editors, readers }, Roles.GetRolesForUser(ann));
            Assert.Equal(new[] { ann, bob }.OrderBy(n => n), Roles.GetUsersInRole(editors).OrderBy(n => n));
            // The pattern is bob's name with '%' inserted after six characters. It matches bob,
            // since '%' may match nothing, and not ann.
            Assert.Equal(new[] { bob }, Roles.FindUsersInRole(editors, bob.Substring(0, 6) + "%" + bob.Substring(6)));

            Roles.RemoveUserFromRole(ann, editors);
            Assert.Equal(new[] { bob }, Roles.GetUsersInRole(editors));
            // The role still holds bob, so deleting it with throwOnPopulatedRole true throws.
            // Passing false deletes it.
            Assert.Throws<ProviderException>(() => Roles.DeleteRole(editors, true));
            Assert.True(Roles.DeleteRole(editors, false));
            Assert.False(Roles.RoleExists(editors));
            Assert.DoesNotContain(editors, Roles.GetAllRoles());
        }
    }
}
