// Stand-in for the maker's data engine definitions and snapshot serializer: a data definition
// keeps whatever members its JSON has, and the serializer is Json.NET's.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GrapeCity.Enterprise.Data.DataEngine.Def
{
    public sealed class Report
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Members { get; set; }
    }

    public enum SortDirection
    {
        Ascending,
        Descending,
    }
}

namespace GrapeCity.ActiveReports.Persistence
{
    public static class SnapshotSerializer
    {
        public static JsonSerializer CreateSerializer(bool dataSetOnly)
        {
            return JsonSerializer.CreateDefault();
        }
    }
}
