/*
 * Option sets for importing and exporting documents. Content and ACLs are on by default, while
 * zipping is off, and the export's Include and Exclude sets start as null until a caller assigns
 * them.
 */
using System.Collections.Generic;

namespace CaltaBex.Common {

    public sealed class ImportOptions {
        public ImportOptions() {
            ImportContent  = true;
            ImportAcl = true;
        }
        public bool Zip { get; set; }
        public SharingBehavior SharingBehavior { get; set; }
        public string BasePath { get; set; }
        public bool ImportContent { get; set; }
        public bool ImportAcl { get; set; }
    }

    public sealed class ExportOptions {
        public ExportOptions() {
            IncludeContent = true;
            IncludeAcl = true;
        }
        public HashSet<string> Include { get; set; }
        public HashSet<string> Exclude { get; set; }
        public bool Zip { get; set; }
        public bool IncludeContent { get; set; }
        public bool IncludeAcl { get; set; }
    }
}
