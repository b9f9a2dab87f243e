namespace CaltaBex.Esent {
    using System.Data.Common;
    using Microsoft.Isam.Esent.Interop;
    using CaltaBex.Server;
}
