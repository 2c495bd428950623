/*
 * Turns a Revit parameter's stored integer into a culture-independent label for a few recognised
 * kinds, tried in a fixed order: Yes/No, the parameter matched by IsFunctionParameter, the IFC
 * export toggles, then workset references. The shared Default instance serves callers that need no
 * setup. A false result with a null label means the parameter is none of these kinds, or is null.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Converters;
using Autodesk.Revit.DB;
using System;

namespace AlnoRex.Utils.Localization;

public sealed class InvariantEnumLocalizationService : IEnumLocalizationService
{
    public static InvariantEnumLocalizationService Default { get; } = new();

    public bool TryGetInvariantValue(Parameter parameter, Document document, out string invariantValue)
    {
        invariantValue = null;
        if (parameter is null) return false;

        // Yes/No
        if (parameter.IsYesNo())
        {
            invariantValue = parameter.AsInteger() != 0 ? "Yes" : "No";
            return true;
        }

        // Function
        if (parameter.IsFunctionParameter())
        {
            int key = parameter.AsInteger();
            // An integer with no WallFunction name, such as 99, falls back to its digits, "99".
            invariantValue = Enum.GetName(typeof(WallFunction), key) ?? key.ToString();
            return true;
        }

        // IFC toggle scalar values must come from one invariant source used by
        // both the canonical FlowTable payload and the display refresh path.
        if (parameter.IsIfcToggleParameter())
        {
            invariantValue = IfcToggleValueConverter.ToInvariantLabel(parameter.AsInteger());
            return true;
        }

        // Workset
        if (parameter.GetFlowParameterValueKind(document) == FlowParameterValueKind.WorksetReference)
        {
            invariantValue = parameter.AsInteger().ToString();
            return true;
        }

        return false;
    }
}
