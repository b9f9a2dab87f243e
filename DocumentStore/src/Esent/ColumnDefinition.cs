/*
 * Describes one table column: its name and type are fixed when constructed, while size and
 * behaviour flags such as autoincrement, versioning, multi-value, tagged and escrow updating are
 * set afterwards through properties.
 */
namespace CaltaBex.Esent {
    internal struct ColumnDefinition {
        public ColumnDefinition(string name, ColumnType type) : this() {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public ColumnType Type { get; private set; }
        public bool IsAutoincrement { get; set; }
        public bool IsAutoVersioned { get; set; }
        public bool IsNotNull { get; set; }
        public bool IsVersion { get; set; }
        public int MaxSize { get; set; }
        public bool IsMultiValued { get; set; }
        public bool IsTagged { get; set; }
        public bool AcceptEscrowUpdate { get; set; }
    }
}
