namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    using AlnoRex.RibbonButtons.Flow.FlowTable;
    using AlnoRex.Utils.Converters;
    using AlnoRex.Utils.Retrievers;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Resolves schedulable type parameters from the element's type (or the element itself when it
    /// is a type).
    /// </summary>
    public sealed class TypeParameterResolver : IParameterValueResolver
    {
        public FieldSource Source => FieldSource.Type;

        public string ResolverName => nameof(TypeParameterResolver);

        /// <summary>
        /// Returns null when the field, the element, its type or the parameter is missing.
        /// </summary>
        public TableElementParameter Resolve(TableField field, Element element, Document document, Material material = null)
        {
            if (field == null || element == null || field.ParameterId == null)
            {
                return null;
            }

            ElementType type = element as ElementType ?? InstanceToTypeConverter.ToType(element);
            if (type == null)
            {
                return null;
            }

            Parameter parameter = ParameterRetriever.IdToParameter(field.ParameterId, type, document);
            if (parameter == null)
            {
                return null;
            }

            return ParameterConverter.ToTableParameter(parameter, document);
        }
    }
}
