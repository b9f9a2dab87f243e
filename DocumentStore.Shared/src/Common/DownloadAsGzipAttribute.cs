/*
 * Marker attribute with no members; it carries meaning only through its presence on a type.
 */
using System;

namespace CaltaBex.Common {

    public sealed class DownloadAsGzipAttribute : Attribute {
    }

}
