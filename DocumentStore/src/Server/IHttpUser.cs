/*
 * A user that also carries request headers, with multiple values per name, plus client and server
 * IPs.
 */
namespace CaltaBex.Server {
    using System.Collections.Generic;
    using CaltaBex.Common;

    public interface IHttpUser : IUser {
        IDictionary<string, string[]> Headers { get; }
        string ClientIp { get; }
        string ServerIp { get; }
    }
}
