/*
 * Lets callers try to read a parameter's invariant value, with the bool result reporting success.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Localization;

public interface IEnumLocalizationService
{
    bool TryGetInvariantValue(Parameter parameter, Document document, out string invariantValue);
}
