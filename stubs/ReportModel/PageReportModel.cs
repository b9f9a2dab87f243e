// Stand-in for the maker's page report model and its JSON serializer: plain classes and lists
// with the members the chart preview uses. ToRdlString writes the model as XML, one element per
// property and per list item; lengths are written in millimeters ("25.4mm").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GrapeCity.ActiveReports.Extensibility.Definition.Components;
using GrapeCity.ActiveReports.PageReportModel;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GrapeCity.Enterprise.Data.DataEngine.Expressions
{
    /// <summary>An expression or a constant, kept as its text ("=Fields!A.Value").</summary>
    [JsonConverter(typeof(ExpressionInfoConverter))]
    public sealed class ExpressionInfo
    {
        private readonly string _text;

        private ExpressionInfo(string text)
        {
            _text = text ?? string.Empty;
        }

        public static readonly ExpressionInfo EmptyString = new ExpressionInfo(string.Empty);

        public static ExpressionInfo FromString(string text)
        {
            return new ExpressionInfo(text);
        }

        public override string ToString()
        {
            return _text;
        }

        private sealed class ExpressionInfoConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(ExpressionInfo); }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { writer.WriteValue(value.ToString()); }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return reader.TokenType == JsonToken.Null ? null : FromString(Convert.ToString(reader.Value, CultureInfo.InvariantCulture));
            }
        }
    }
}

namespace GrapeCity.ActiveReports.Extensibility.Definition.Components
{
    public sealed class EmbeddedImage
    {
        public string Name { get; set; }
        public string MIMEType { get; set; }
        public string ImageData { get; set; }
    }
}

namespace GrapeCity.ActiveReports
{
    public sealed class PageReport : IDisposable
    {
        public PageReport()
        {
            Report = new PageReportModel.Report();
        }

        public PageReportModel.Report Report { get; private set; }

        /// <summary>
        /// ActiveReports writes RDL, with the report definition namespace and with Name as an
        /// attribute (&lt;Chart Name="Chart1"&gt;); this stub writes every public property, Name
        /// included, as a child element and uses no namespace, so its text won't match real RDL
        /// output.
        /// </summary>
        public string ToRdlString()
        {
            return RdlWriter.Write("Report", Report).ToString();
        }

        public void Dispose()
        {
        }
    }

    internal static class RdlWriter
    {
        public static XElement Write(string name, object value)
        {
            var element = new XElement(name);
            if (value == null)
                return element;
            if (value is string || value is Length || value is ExpressionInfo || value is bool || value.GetType().IsEnum || value.GetType().IsPrimitive)
            {
                element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                return element;
            }
            var list = value as IEnumerable;
            if (list != null)
            {
                foreach (var item in list)
                    element.Add(Write(item == null ? "Item" : item.GetType().Name, item));
                return element;
            }
            foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
                element.Add(Write(property.Name, property.GetValue(value)));
            return element;
        }
    }
}

namespace GrapeCity.ActiveReports.PageReportModel
{
    /// <summary>A length, kept in millimeters; read from "2in", "50.8mm", "5cm" or "144pt".</summary>
    [JsonConverter(typeof(LengthConverter))]
    public struct Length : IComparable<Length>
    {
        private readonly double _mm;

        private Length(double mm)
        {
            _mm = mm;
        }

        public static readonly Length Zero = new Length(0);

        public static Length Add(Length x, Length y)
        {
            return new Length(x._mm + y._mm);
        }

        public float ToMillimeters()
        {
            return (float)_mm;
        }

        public static Length Parse(string text)
        {
            var match = Regex.Match(text ?? string.Empty, @"^\s*([0-9.]+)\s*(in|mm|cm|pt)?\s*$");
            if (!match.Success)
                throw new FormatException("Not a length: " + text);
            var value = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (match.Groups[2].Value)
            {
                case "in": return new Length(value * 25.4);
                case "cm": return new Length(value * 10);
                case "pt": return new Length(value * 25.4 / 72);
                default: return new Length(value);
            }
        }

        public int CompareTo(Length other) { return _mm.CompareTo(other._mm); }
        public static bool operator >(Length x, Length y) { return x._mm > y._mm; }
        public static bool operator <(Length x, Length y) { return x._mm < y._mm; }

        public override string ToString()
        {
            return _mm.ToString("0.###", CultureInfo.InvariantCulture) + "mm";
        }

        private sealed class LengthConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(Length); }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { writer.WriteValue(value.ToString()); }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture));
            }
        }
    }

    public enum ChartType { Auto, Column, Bar, Line, Area, Pie, Scatter, Bubble, Stock, Candlestick }

    public abstract class ReportItem
    {
        public string Name { get; set; }
        public Length Left { get; set; }
        public Length Top { get; set; }
        public Length Width { get; set; }
        public Length Height { get; set; }
    }

    public sealed class Chart : ReportItem
    {
        public Chart()
        {
            SeriesGroupings = new List<SeriesGrouping>();
            CategoryGroupings = new List<CategoryGrouping>();
            ChartData = new List<ChartSeries>();
            ChartValueAxes = new List<ChartValueAxis>();
        }

        public string DataSetName { get; set; }
        public ChartType Type { get; set; }
        public string Subtype { get; set; }
        public List<SeriesGrouping> SeriesGroupings { get; private set; }
        public List<CategoryGrouping> CategoryGroupings { get; private set; }
        public List<ChartSeries> ChartData { get; private set; }
        public List<ChartValueAxis> ChartValueAxes { get; private set; }
    }

    public sealed class ChartValueAxis
    {
        public Axis Axis { get; set; }
    }

    public sealed class Axis
    {
        public string Name { get; set; }
    }

    public sealed class ChartSeries
    {
        public ChartSeries()
        {
            DataPoints = new List<DataPoint>();
        }

        public string PlotType { get; set; }
        public List<DataPoint> DataPoints { get; private set; }
        public string ValueAxisName { get; set; }
        public ChartType Type { get; set; }
        public string Subtype { get; set; }
    }

    public sealed class DataPoint
    {
        public DataPoint()
        {
            DataValues = new List<DataValue>();
        }

        public List<DataValue> DataValues { get; private set; }
        public object Marker { get; set; }
        public object Style { get; set; }
        public object DataLabel { get; set; }
    }

    public sealed class DataValue
    {
        public ExpressionInfo Value { get; set; }
    }

    public sealed class SeriesGrouping
    {
        public SeriesGrouping()
        {
            StaticSeries = new List<StaticMember>();
        }

        public List<StaticMember> StaticSeries { get; private set; }
    }

    public sealed class StaticMember
    {
        public ExpressionInfo Label { get; set; }
    }

    public sealed class CategoryGrouping
    {
        public DynamicCategoriesSeries DynamicCategories { get; set; }
    }

    public sealed class DynamicCategoriesSeries
    {
        public Grouping Grouping { get; set; }
        public ExpressionInfo Label { get; set; }
    }

    public sealed class Grouping
    {
        public Grouping()
        {
            GroupExpressions = new List<ExpressionInfo>();
        }

        public ExpressionInfo Label { get; set; }
        public string Name { get; set; }
        public List<ExpressionInfo> GroupExpressions { get; private set; }
    }

    public sealed class Report
    {
        public Report()
        {
            Body = new Body();
            DataSources = new List<DataSource>();
            DataSets = new List<DataSet>();
            EmbeddedImages = new List<EmbeddedImage>();
        }

        public Length PageWidth { get; set; }
        public Length PageHeight { get; set; }
        public Length Width { get; set; }
        public Body Body { get; private set; }
        public List<DataSource> DataSources { get; private set; }
        public List<DataSet> DataSets { get; private set; }
        public List<EmbeddedImage> EmbeddedImages { get; private set; }
        public string Code { get; set; }
        public string ThemeUri { get; set; }
    }

    public sealed class Body
    {
        public Body()
        {
            ReportItems = new List<ReportItem>();
        }

        public Length Height { get; set; }
        public List<ReportItem> ReportItems { get; private set; }
    }

    public sealed class DataSource
    {
        public string Name { get; set; }
        public ConnectionProperties ConnectionProperties { get; set; }
        public bool Transaction { get; set; }
    }

    public sealed class ConnectionProperties
    {
        public string ConnectString { get; set; }
        public bool IntegratedSecurity { get; set; }
        public string DataProvider { get; set; }
    }

    public sealed class DataSet
    {
        public DataSet()
        {
            Fields = new List<Field>();
        }

        public string Name { get; set; }
        public Query Query { get; set; }
        public List<Field> Fields { get; private set; }
    }

    public sealed class Query
    {
        public string CommandText { get; set; }
        public string DataSourceName { get; set; }
    }

    public sealed class Field
    {
        public Field(string name, string dataField, ExpressionInfo value)
        {
            Name = name;
            DataField = dataField;
            Value = value;
        }

        public string Name { get; private set; }
        public string DataField { get; private set; }
        public ExpressionInfo Value { get; private set; }
    }
}

namespace GrapeCity.ActiveReports.PageReportModel.Json
{
    public static class ReportJsonSerializer
    {
        public static JsonSerializer CreateSerializer()
        {
            var serializer = JsonSerializer.CreateDefault();
            serializer.Converters.Add(new StringEnumConverter());
            return serializer;
        }
    }
}
