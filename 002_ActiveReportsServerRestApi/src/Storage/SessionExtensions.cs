using ActiveReports.Server.Documents;
using CaltaBex.Common;

namespace ActiveReports.Server.Storage
{
    public static class SessionExtensions
    {
        public static IDocumentCollection<ModelDraft> ModelDrafts(this IDocumentSession session)
        {
            return session.GetCollection<ModelDraft>();
        }
    }
}
