/*
 * Defines the stored role and system-value records. An attribute names each record class's
 * collection, and a role holds a name, a type and a list of per-collection permissions. A system
 * value pairs a SysValue key with text and a comment.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace CaltaBex.Common {

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DocumentCollectionAttribute : Attribute {
        public DocumentCollectionAttribute(string name) {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The operations a role may do on one collection; "$root" stands for every collection.
    /// </summary>
    public sealed class Permission {
        public Permission(string @object, Operations ops) {
            Object = @object;
            Ops = ops;
        }

        public string Object { get; private set; }
        public Operations Ops { get; private set; }
    }

    [DocumentCollection("$roles")]
    public sealed class Role {
        public const string UserRolePrefix = "$user_";

        public Role(string name, params Permission[] permissions) {
            Name = name;
            // A null list becomes empty, so IsRoot can enumerate Permissions without a null check.
            Permissions = permissions ?? new Permission[0];
        }

        /// <summary>
        /// JSON reading uses this constructor so the stored Id is kept; Type is set afterwards
        /// through its public setter.
        /// </summary>
        [JsonConstructor]
        public Role(int id, string name, Permission[] permissions) : this(name, permissions) {
            Id = id;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public RoleType Type { get; set; }
        public Permission[] Permissions { get; private set; }

        public bool IsRoot() {
            // True when any permission names "$root", the entry that covers every collection.
            return Permissions.Any(p => p.Object == "$root");
        }
    }

    [DocumentCollection("$sysdata")]
    public sealed class SystemData {
        /// <summary>
        /// The constructor parameter and the property both carry sys_id, so JSON written from Key
        /// is read back into key.
        /// </summary>
        public SystemData([JsonProperty("sys_id")] SysValue key, string value, string comment) {
            Key = key;
            Value = value;
            Comment = comment;
        }

        [JsonProperty("sys_id")]
        public SysValue Key { get; private set; }
        public string Value { get; private set; }
        public string Comment { get; private set; }
    }
}
