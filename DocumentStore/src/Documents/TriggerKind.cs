/*
 * Lists trigger points before and after each insert, delete, update and ACL update.
 */
namespace CaltaBex.Documents {
    using Newtonsoft.Json.Linq;
    using CaltaBex.Common;
    using CaltaBex.Server;

    public enum TriggerKind {
        BeforeInsert,
        AfterInsert,
        BeforeDelete,
        AfterDelete,
        BeforeUpdate,
        AfterUpdate,
        BeforeAclUpdate,
        AfterAclUpdate,
    }
}
