/*
 * Resolves an element's type by its type id in its own document, returning null when the lookup
 * throws or finds no ElementType.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Converters
{
    public static class InstanceToTypeConverter
    {
        public static ElementType ToType(this Element elementInstance)
        {
            try
            {
                return elementInstance.Document.GetElement(elementInstance.GetTypeId()) as ElementType;
            }
            catch
            {
                return null;
            }
        }
    }
}
