using System;

namespace CaltaBex.Common {

    /// <summary>
    /// Access rights; an access list entry keeps them in 8 bits. The parts of the store name the
    /// same right in different words, so those words are aliases of one value.
    /// </summary>
    [Flags]
    public enum Operations {
        // Each value's usual name comes last: the runtime writes a value with the name declared last.
        None = 0,
        Get = 1, Select = Get, Read = Get,
        Insert = 2, CreateNew = Insert, Create = Insert,
        Write = 4, Modify = Write, Replace = Write, Update = Write,
        Remove = 8, Delete = Remove,
        AdminEdit = 16, RoleManagement = AdminEdit, SetAcl = AdminEdit, ChangeOwner = AdminEdit, RoleCreate = AdminEdit, Manage = AdminEdit,
        SetStatus = 32,
        Query = 64,
        Owner = Read | Create | Update | Delete,
        Root = Owner | Manage | SetStatus | Query, All = Root,
    }

    public enum RoleType {
        Regular = 0, Normal = Regular,
        /// <summary>The role of one user, named Role.UserRolePrefix plus the user's key.</summary>
        UserRoleName = 1, Personal = UserRoleName, UserDefined = UserRoleName, Custom = UserRoleName, User = UserRoleName,
        Group = 2,
    }

    [Flags]
    public enum DocumentStatus {
        NotSet = 0, Active = NotSet, Committed = NotSet, None = NotSet,
        Expires = 1, Temporary = Expires,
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
