/*
 * Reads a schedule field from the document's ProjectInformation element, so the result is the same
 * for every row and the passed element is never consulted. Any exception during lookup or
 * conversion becomes null.
 */
namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    using AlnoRex.RibbonButtons.Flow.FlowTable;
    using AlnoRex.Utils.Converters;
    using AlnoRex.Utils.Retrievers;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Resolves ProjectInfo-sourced schedulable parameters from the document's ProjectInformation element.
    /// </summary>
    public sealed class ProjectInfoParameterResolver : IParameterValueResolver
    {
        public FieldSource Source => FieldSource.ProjectInfo;

        public string ResolverName => nameof(ProjectInfoParameterResolver);

        public TableElementParameter Resolve(TableField field, Element element, Document document, Material material = null)
        {
            // Unlike the other resolvers, element is not checked here and may be null, because the
            // value comes from the document rather than from the row's element.
            if (field == null || document == null || field.ParameterId == null)
            {
                return null;
            }

            try
            {
                ProjectInfo projectInfo = document.ProjectInformation;
                if (projectInfo == null)
                {
                    return null;
                }

                Parameter parameter = ParameterRetriever.IdToParameter(field.ParameterId, projectInfo, document);
                if (parameter == null)
                {
                    return null;
                }

                return ParameterConverter.ToTableParameter(parameter, document);
            }
            catch
            {
                return null;
            }
        }
    }
}
