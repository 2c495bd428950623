/*
 * Reads one schedule field's value directly from the given element and returns it to the table as
 * a TableElementParameter under the Instance field source. It does not fall back to the element's
 * type and catches no exceptions, so a failure in the retriever or converter reaches the caller.
 */
namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    using AlnoRex.RibbonButtons.Flow.FlowTable;
    using AlnoRex.Utils.Converters;
    using AlnoRex.Utils.Retrievers;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Resolves schedulable instance parameters directly from the model element.
    /// </summary>
    public sealed class InstanceParameterResolver : IParameterValueResolver
    {
        public FieldSource Source => FieldSource.Instance;

        public string ResolverName => nameof(InstanceParameterResolver);

        public TableElementParameter Resolve(TableField field, Element element, Document document, Material material = null)
        {
            if (field == null || element == null || field.ParameterId == null)
            {
                return null;
            }

            // The field type is passed along with the id. A null from the retriever turns into a
            // null result, so the field gets no value for this element.
            Parameter parameter = ParameterRetriever.IdToParameter(field.ParameterId, element, field.FieldType, document);
            if (parameter == null)
            {
                return null;
            }

            return ParameterConverter.ToTableParameter(parameter, document);
        }
    }
}
