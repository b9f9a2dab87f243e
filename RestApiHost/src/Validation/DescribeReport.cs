using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ActiveReports.Server.Documents;
using CaltaBex.Common;

namespace ActiveReports.Server.Validation.Describe
{
    public static class ReportDescriber
    {
        /// <summary>
        /// The report document for a report definition: RDL gives an RDL report; its description
        /// and the shared data sets it names (SharedDataSetReference) are read from it.
        /// </summary>
        public static Report DescribeReport(this byte[] data, IDocumentSession session)
        {
            XElement root;
            using (var stream = new MemoryStream(data))
                root = XElement.Load(stream);
            if (root.Name.LocalName != "Report")
                throw new InvalidOperationException("Not a report definition");
            var sharedDataSets = root.Descendants().Where(e => e.Name.LocalName == "SharedDataSetReference").Select(e => e.Value.Trim()).Distinct().ToArray();
            return new Report
            {
                Type = ReportType.RdlReport,
                Name = (string)root.Elements().FirstOrDefault(e => e.Name.LocalName == "Name"),
                Description = (string)root.Elements().FirstOrDefault(e => e.Name.LocalName == "Description"),
                DataSetIds = sharedDataSets.Length > 0 ? sharedDataSets : null,
            };
        }
    }

    /// <summary>
    /// Writes a stored report's id and name into its definition, so the definition tells which
    /// document it is.
    /// </summary>
    public sealed class ReportPatcher
    {
        private readonly ReportType _type;
        private readonly byte[] _data;
        private readonly string _id;
        private readonly string _name;

        public ReportPatcher(ReportType type, byte[] data, string id, string name)
        {
            _type = type;
            _data = data;
            _id = id;
            _name = name;
        }

        public byte[] CommitChanges()
        {
            if (_type == ReportType.SectionReport)
                return _data;
            XElement root;
            using (var stream = new MemoryStream(_data))
                root = XElement.Load(stream);
            root.SetAttributeValue("Id", _id);
            root.SetAttributeValue("Name", _name);
            using (var output = new MemoryStream())
            {
                root.Save(output);
                return output.ToArray();
            }
        }
    }
}
