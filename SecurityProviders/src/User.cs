using System;
using System.Collections.Generic;

namespace ActiveReports.Server.Documents
{
    /// <summary>
    /// A user the membership provider keeps, with the names of the roles given to it.
    /// </summary>
    public class User
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Comment { get; set; }
        public bool IsApproved { get; set; }
        public bool IsLockedOut { get; set; }
        public DateTime LastLockedOutTime { get; set; }
        public DateTime LastLoginTime { get; set; }
        public DateTime FailedPasswordAttemptWindowStart { get; set; }
        public int FailedPasswordAttempts { get; set; }
        public Dictionary<string, byte[]> UserData { get; set; }
        public string[] Roles { get; set; }
    }
}

namespace ActiveReports.Server.Security
{
    /// <summary>
    /// A membership provider that also keeps named data for each user.
    /// </summary>
    public interface IExtensibleMembershipProvider
    {
        byte[] GetUserData(string username, string key);
        IDictionary<string, byte[]> FindUserDataByName(string username);
        IDictionary<string, byte[]> FindUserDataByKey(string key);
        void UpdateUserData(string username, string key, byte[] data);
    }
}
