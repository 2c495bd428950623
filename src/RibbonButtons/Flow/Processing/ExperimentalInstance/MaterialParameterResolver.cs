/*
 * Reads a schedule field from a material instead of from the element itself. A material passed in
 * by the caller is used first. Otherwise the element's first non-paint material id is looked up in
 * the document. Any exception while reading or converting the parameter is caught and becomes
 * null, so a failing field yields no value instead of stopping the caller.
 */
namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    using System.Linq;
    using AlnoRex.RibbonButtons.Flow.FlowTable;
    using AlnoRex.Utils.Converters;
    using AlnoRex.Utils.Retrievers;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Resolves Material-sourced schedulable parameters from the element's assigned material.
    /// </summary>
    public sealed class MaterialParameterResolver : IParameterValueResolver
    {
        public FieldSource Source => FieldSource.Material;

        public string ResolverName => nameof(MaterialParameterResolver);

        public TableElementParameter Resolve(TableField field, Element element, Document document, Material material = null)
        {
            if (field == null || element == null || field.ParameterId == null)
            {
                return null;
            }

            // A caller-supplied material takes priority, so the element's own materials are only
            // consulted when material is null.
            Material effectiveMaterial = material ?? GetPrimaryMaterial(element, document);
            if (effectiveMaterial == null)
            {
                return null;
            }

            try
            {
                Parameter parameter = ParameterRetriever.IdToParameter(field.ParameterId, effectiveMaterial, document);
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

        private Material GetPrimaryMaterial(Element element, Document document)
        {
            // Without a document the material id cannot be turned into a Material element, so null
            // is returned even if the element has materials.
            if (element == null || document == null)
            {
                return null;
            }

            try
            {
                // Paint materials are excluded. The "first" material follows the order of the
                // returned collection.
                var materialIds = element.GetMaterialIds(returnPaintMaterials: false);
                if (materialIds != null && materialIds.Count > 0)
                {
                    // Only the first id is used, so any further materials on the element are
                    // ignored by this fallback.
                    ElementId firstMaterialId = materialIds.First();
                    return document.GetElement(firstMaterialId) as Material;
                }
            }
            catch
            {
                // Element doesn't support material assignment.
            }

            return null;
        }
    }
}
