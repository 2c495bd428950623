/*
 * Defines where a field value can come from and the contract for resolvers that turn a table field
 * on a Revit element into a table parameter.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance;

public enum FieldSource
{
    Instance,
    Type,
    Room,
    Space,
    ProjectInfo,
    Material,
    Calculated,
    Combined,
    Formula,
    ViewBased,
    Unsupported
}

public interface IParameterValueResolver
{
    FieldSource Source { get; }
    string ResolverName { get; }
    
    /// <summary>
    /// Callers may omit material, and it then defaults to null.
    /// </summary>
    TableElementParameter Resolve(
        TableField field,
        Element element,
        Document document,
        Autodesk.Revit.DB.Material? material = null);
}
