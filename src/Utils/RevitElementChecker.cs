/*
 * Confirms that an element id still names the same element by requiring a live element whose
 * UniqueId equals the stored one; an id held by another element, or by none, gives false.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.Utils;

public static class RevitElementChecker
{
    public static bool IsValid(this ElementId elementId, string uniqueId, Document document)
    {
        if (elementId == ElementId.InvalidElementId) return false;
        var element = document.GetElement(elementId);
        if (element is null) return false;
        if (uniqueId != element.UniqueId) return false;

        return true;
    }
}
