/*
 * Holds an index's name, key columns and option flags, which InteropConversion turns into an ESENT
 * key string and creation bits.
 */
namespace CaltaBex.Esent {
	struct IndexDefinition {
		/// <summary>
		/// Chaining to this() zeroes the struct so its auto-properties can be assigned here.
		/// </summary>
		public IndexDefinition(string name, params string[] columns) : this() {
			Name = name;
			Columns = columns;
		}

		public string Name { get; private set; }
		public string[] Columns { get; private set; }

		public bool IsUnique { get; set; }
		public bool IsPrimary { get; set; }
		public bool RejectNullColumns { get; set; }
		public bool IgnoreRecordsWithNullKey { get; set; }
		public bool IgnoreRecordsWithNullColumn { get; set; }
		public bool IgnoreRecordsWhereFirstColumnIsNull { get; set; }
	}
}
