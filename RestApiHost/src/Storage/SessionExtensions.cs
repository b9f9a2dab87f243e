/*
 * Extension helpers over the document session. They expose typed collections and a flattened role
 * list, load a versioned document for the request, check that a report's shared data sets exist,
 * pick an unused name, and map a report type to its rendering engine. Role and tag lists, and the
 * name search, scan the whole collection each time they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Remoting.Runner;
using CaltaBex.Common;
using CaltaBex.Server;
using Microsoft.Owin;

namespace ActiveReports.Server.Storage
{
    /// <summary>A role as the store keeps it, with its type as a number.</summary>
    public sealed class StoredRole
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// This holds the numeric value of the role's type enum, cast in Roles.
        /// </summary>
        public int Type { get; set; }
    }

    public static class SessionExtensions
    {
        public static IDocumentCollection<ModelDraft> ModelDrafts(this IDocumentSession session)
        {
            return session.GetCollection<ModelDraft>();
        }

        public static IDocumentCollection<Report> Reports(this IDocumentSession session)
        {
            return session.GetCollection<Report>();
        }

        public static IEnumerable<StoredRole> Roles(this IDocumentSession session)
        {
            // Every stored role is scanned and projected, and the enum type is converted to its
            // number.
            return session.GetCollection<Role>().Scan().Select(r => new StoredRole { Id = r.Value.Id, Name = r.Value.Name, Type = (int)r.Value.Type });
        }

        public static IEnumerable<DocumentTag> DocumentTags(this IDocumentSession session)
        {
            return session.GetCollection<DocumentTag>().Scan().Select(t => t.Value);
        }

        /// <summary>The document of the id as the request's user may read it; null when there is none.</summary>
        public static T GetDocument<T>(this IOwinContext ctx, string id)
        {
            // The id may carry a version; it is split into the document id and version that Load
            // needs.
            var version = Tools.ParseVersion(id, false);
            return ctx.OpenDocumentSession(session => session.Load<T>(version.DocumentId, version.Version));
        }

        /// <summary>Fails when the user may not read a data set the report reads.</summary>
        public static void CheckDataSetsAccess(this IDocumentSession session, Report report)
        {
            // A null DataSetIds is treated as empty, so a report with no shared data sets passes.
            // The first id that is not found throws, with that id and the collection name.
            foreach (var id in report.DataSetIds ?? new string[0])
            {
                if (session.GetCollection<SharedDataSet>().Get(id) == null)
                    throw new DocumentNotFoundException(Conventions.GetCollectionName<SharedDataSet>(), id);
            }
        }

        /// <summary>The prefix with the first number no document of the collection has as its Name: "report1", "report2"...</summary>
        public static string GetUniqueName(this IDocumentSession session, string collection, string prefix)
        {
            // Names are compared ignoring case. With "Report1" and "report2" stored and the prefix
            // "report", the loop skips 1 and 2 and returns "report3".
            var names = new HashSet<string>(session.GetCollection(collection).Scan().Select(d => (string)d.Value["Name"]), StringComparer.OrdinalIgnoreCase);
            var number = 1;
            while (names.Contains(prefix + number))
                number++;
            return prefix + number;
        }

        public static ReportEngineType ToRendererType(this ReportType type)
        {
            // Only SectionReport maps to Classic; every other report type maps to NetCore.
            return type == ReportType.SectionReport ? ReportEngineType.Classic : ReportEngineType.NetCore;
        }
    }

    public static class ArsDocumentCollections
    {
        public static IDocumentCollection<SharedDataSource> SharedDataSources(IDocumentSession session)
        {
            return session.GetCollection<SharedDataSource>();
        }
    }

    public static class DocumentTagsHelpers
    {
        public static IEnumerable<IDocumentEnvelope<Tag>> GetUserTags(IDocumentSession session, Newtonsoft.Json.Linq.JObject selector)
        {
            return session.GetCollection<Tag>().Find(selector);
        }
    }
}
