/*
 * Declares two attachment states, Regular and Temporary, as an enum.
 */
namespace CaltaBex.Documents {
    using Microsoft.Isam.Esent.Interop;
    using CaltaBex.Esent;

    enum AttachmentStatus { Regular, Temporary  };
}
