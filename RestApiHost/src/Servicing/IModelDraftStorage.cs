using ActiveReports.DataModel.SemanticModeling;
using ActiveReports.Server.Documents;
using CaltaBex.Common;

namespace ActiveReports.Server.RestApi.Servicing
{
    /// <summary>
    /// The semantic models users are editing, kept as drafts until saved.
    /// </summary>
    public interface IModelDraftStorage
    {
        SemanticModel GetSemanticModel(string modelId, IDocumentSession session);
        IDocumentEnvelope<ModelDraft> GetModelDraft(string modelId, IDocumentSession session);
        IDocumentEnvelope<Model> GetModel(string modelId, IDocumentSession session);
        void RemoveModelDraft(string modelId, IDocumentSession session);
        void RemoveModelDrafts(string modelId);
    }
}
