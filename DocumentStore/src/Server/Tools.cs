/*
 * Parses an id string with an optional trailing numeric version into a DocumentVersion holding the
 * id and a nullable version.
 */
namespace CaltaBex.Server {
    using System;
    using System.Globalization;
    using Common;

    public static class Tools {
        public class DocumentVersion {
            public DocumentVersion(DocumentId documentId, int? version) {
                this.DocumentId = documentId;
                this.Version = version;
            }

            public DocumentId DocumentId { get; private set; }
            public int? Version { get; private set; }
        }

        public static DocumentVersion ParseVersion(this string idrev, bool lastVersion = false) {
            int? version = null;
            DocumentId id;
            // Splits at the last dot: "a.b.3" gives id "a.b" and version 3, while "a.x" gives id
            // "a" and no version. With lastVersion the suffix is still cut, but the version stays
            // null.
            int sep = (idrev ?? string.Empty).LastIndexOf('.');
            if (sep < 0) {
                id = idrev;
            } else {
                string versionString = idrev.Substring(sep + 1);
                id = idrev.Substring(0, sep);

				int parsedRevision;
                if (!lastVersion && int.TryParse(versionString, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedRevision)) {
					version = parsedRevision;
				}
            }
			return new DocumentVersion(id, version);
        }
    }
}
