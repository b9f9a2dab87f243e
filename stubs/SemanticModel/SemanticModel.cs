// Stand-in for the maker's semantic model library: a model with custom properties and data
// sources, loaded from and written to a plain XML form of its own:
// <SemanticModel><CustomProperty Name="" Value=""/><DataSource Name="" Provider="" ConnectionString=""/></SemanticModel>
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ActiveReports.DataModel.SemanticModeling
{
    public sealed class CustomProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public sealed class CustomPropertyCollection : List<CustomProperty>
    {
        public CustomProperty Find(string name)
        {
            return this.FirstOrDefault(p => p.Name == name);
        }
    }

    public sealed class DataSource
    {
        public string Name { get; set; }
        public string Provider { get; set; }
        public string ConnectionString { get; set; }
    }

    public sealed class DataSourceView
    {
        public DataSourceView()
        {
            DataSources = new List<DataSource>();
        }

        public List<DataSource> DataSources { get; private set; }
    }

    public sealed class SemanticModel
    {
        public SemanticModel()
        {
            CustomProperties = new CustomPropertyCollection();
            DataSourceView = new DataSourceView();
        }

        public CustomPropertyCollection CustomProperties { get; private set; }
        public DataSourceView DataSourceView { get; private set; }

        public byte[] Serialize()
        {
            var xml = new XElement("SemanticModel",
                CustomProperties.Select(p => new XElement("CustomProperty", new XAttribute("Name", p.Name), new XAttribute("Value", p.Value ?? string.Empty))),
                DataSourceView.DataSources.Select(d => new XElement("DataSource", new XAttribute("Name", d.Name ?? string.Empty),
                    new XAttribute("Provider", d.Provider ?? string.Empty), new XAttribute("ConnectionString", d.ConnectionString ?? string.Empty))));
            return Encoding.UTF8.GetBytes(xml.ToString());
        }
    }
}

namespace ActiveReports.DataModel.SemanticModeling.Definition
{
    public sealed class SemanticModelDefinition
    {
        public SemanticModel Model { get; private set; }

        public void Load(Stream stream)
        {
            var xml = XElement.Load(stream);
            Model = new SemanticModel();
            Model.CustomProperties.AddRange(xml.Elements("CustomProperty").Select(e => new CustomProperty { Name = (string)e.Attribute("Name"), Value = (string)e.Attribute("Value") }));
            Model.DataSourceView.DataSources.AddRange(xml.Elements("DataSource").Select(e => new DataSource
            {
                Name = (string)e.Attribute("Name"), Provider = (string)e.Attribute("Provider"), ConnectionString = (string)e.Attribute("ConnectionString"),
            }));
        }
    }
}
