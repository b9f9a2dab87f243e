/*
 * Enumerates handler hooks: before ZIP or JSON export, and before or after import.
 */
using CaltaBex.Common;
using CaltaBex.Server;

namespace CaltaBex.Documents {
  public enum ExportHandlerKind {
    BeforeExportToZip,
    BeforeExportToJson,
  }

  public enum HandlerKind {
    BeforeImport,
    AfterImport,
  }
}
