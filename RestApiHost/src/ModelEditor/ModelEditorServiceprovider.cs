namespace ActiveReports.Server.RestApi.ModelEditor {
    using System;
    using ActiveReports.Server.RestApi.Data;
    using ActiveReports.Server.RestApi.Servicing;
    using ActiveReports.Server.Servicing;

    /// <summary>
    /// Provides an IModelEditorServiceProvider to locate other services in the catalog.
    /// </summary>
    class ModelEditorServiceprovider : IModelEditorServiceProvider {
        #region Constructors

        /// <summary>
        /// Every dependency is required: a provider that is constructed always exposes four
        /// non-null services, so the editor can use any property without a null check.
        /// </summary>
        public ModelEditorServiceprovider(
            IGeneratorFactory generatorFactory, 
            IRelationsDataSource relationsDataSource, 
            ISemanticModelDataSource semanticModelDataSource, 
            IEvaluationService evaluationService) {
            // The checks run before any property is assigned, so a missing service fails
            // construction and never leaves a partly filled provider.
            if (generatorFactory == null) {
                throw new ArgumentNullException("generatorFactory");
            }
            if (relationsDataSource == null) {
                throw new ArgumentNullException("relationsDataSource");
            }
            if (semanticModelDataSource == null) {
                throw new ArgumentNullException("semanticModelDataSource");
            }
            if (evaluationService == null) {
                throw new ArgumentNullException("evaluationService");
            }

            // The setters are private and only called here, so these values never change after
            // construction.
            this.GeneratorFactory = generatorFactory;
            this.EvaluationService = evaluationService;
            this.RelationsDataSource = relationsDataSource;
            this.SemanticModelDataSource = semanticModelDataSource;
        }

        #endregion

        #region Instance Properties

        /// <summary>
        /// Gets the IGeneratorFactory instance in the service catalog.
        /// </summary>
        public IGeneratorFactory GeneratorFactory { get; private set; }

        /// <summary>
        /// Gets the IEvaluationService instance in the service catalog.
        /// </summary>
        public IEvaluationService EvaluationService { get; private set; }
        /// <summary>
        /// Gets the IRelationsDataSource instance in the service catalog.
        /// </summary>
        public IRelationsDataSource RelationsDataSource { get; private set; }
        /// <summary>
        /// Gets the ISemanticModelDataSource instance in the service catalog.
        /// </summary>
        public ISemanticModelDataSource SemanticModelDataSource { get; private set; }

        #endregion
    }
}
