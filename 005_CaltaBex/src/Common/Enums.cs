using System;

namespace CaltaBex.Common {

    /// <summary>
    /// Access rights; an access list entry keeps them in 8 bits. The parts of the store name the
    /// same right in different words, so those words are aliases of one value.
    /// </summary>
    [Flags]
    public enum Operations {
        None = 0,
        Read = 1, Get = Read, Select = Read,
        Create = 2, Insert = Create, CreateNew = Create,
        Update = 4, Write = Update, Modify = Update, Replace = Update,
        Delete = 8, Remove = Delete,
        Manage = 16, AdminEdit = Manage, RoleManagement = Manage, SetAcl = Manage, ChangeOwner = Manage, RoleCreate = Manage,
        SetStatus = 32,
        Query = 64,
        Owner = Read | Create | Update | Delete,
        All = Owner | Manage | SetStatus | Query, Root = All,
    }

    public enum RoleType {
        Normal = 0, Regular = Normal,
        /// <summary>The role of one user, named Role.UserRolePrefix plus the user's key.</summary>
        User = 1, UserRoleName = User, Personal = User, UserDefined = User, Custom = User,
        Group = 2,
    }

    [Flags]
    public enum DocumentStatus {
        None = 0, NotSet = None, Active = None, Committed = None,
        Temporary = 1, Expires = Temporary,
    }

    public enum SysValue {
        DbVersion = 0,
        Maintenance = 1,
    }

    /// <summary>
    /// What an import does with the Everyone role: None leaves the access lists as exported.
    /// </summary>
    public enum SharingBehavior {
        None = 0,
        Replace = 1,
        Append = 2,
    }
}
