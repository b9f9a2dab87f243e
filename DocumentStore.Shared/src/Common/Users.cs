namespace CaltaBex.Common {

    public static class Users {
        /// <summary>
        /// The administrator of the machine the store runs on; its name is the token that a
        /// request from that machine presents.
        /// </summary>
        public static readonly IUser LocalAdmin = Create("$local_admin", "$local_admin", null, new[] { "Administrator" });

        public static readonly IUser Anonymous = Create("$anonymous", "$anonymous", null, new[] { "Anonymous" });

        public static IUser Create(string name, string key, string email, string[] roles) {
            return new User(name, key, email, roles);
        }

        private sealed class User : IUser {
            public User(string name, string key, string email, string[] roles) {
                Name = name;
                Key = key;
                Email = email;
                Roles = roles ?? new string[0];
            }

            public string Name { get; private set; }
            public string Key { get; private set; }
            public string Email { get; private set; }
            public string[] Roles { get; private set; }
        }
    }
}
