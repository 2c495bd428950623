/*
 * Identifies one exported schedule row, either by an element alone or by an element and material
 * pair, and converts that identity to and from two text keys. ToUniqueKey and ToElementKey write
 * the unique-id form and the numeric-id form, joining the two parts with a colon when a material
 * is present. TryParse reads the keys back, accepting a pair or a single element id depending on
 * the schedule mode.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    public sealed class FlowRowIdentity
    {
        private const char PairSeparator = ':';

        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public string ElementUniqueId { get; set; }
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public string MaterialUniqueId { get; set; }

        /// <summary>
        /// A material counts only when its id is set and positive, so a default or invalid material
        /// id keeps both keys in single-element form.
        /// </summary>
        public bool HasMaterial => MaterialElementId != null &&
                                   MaterialElementId != ElementId.InvalidElementId &&
                                   MaterialElementId.Value > 0;

        public string ToUniqueKey()
        {
            return HasMaterial
                ? ElementUniqueId + PairSeparator + MaterialUniqueId
                : ElementUniqueId ?? string.Empty;
        }

        /// <summary>
        /// For element 123 with material 456 this yields "123:456". Without a material it yields
        /// "123", or an empty string if ElementId is null.
        /// </summary>
        public string ToElementKey()
        {
            return HasMaterial
                ? $"{ElementId?.Value}{PairSeparator}{MaterialElementId?.Value}"
                : ElementId?.Value.ToString() ?? string.Empty;
        }

        public static FlowRowIdentity FromElement(Element element)
        {
            if (element == null)
                return new FlowRowIdentity();

            return new FlowRowIdentity
            {
                ElementUniqueId = element.UniqueId,
                ElementId = element.Id
            };
        }

        /// <summary>
        /// In takeoff mode a colon pair is tried first, and then the element key is tried as a
        /// plain id with no material. In other modes the element key must be a plain id. The
        /// non-takeoff branch assigns identity even when parsing fails, and then returns false.
        /// </summary>
        public static bool TryParse(FlowScheduleMode scheduleMode, string uniqueKey, string elementKey, out FlowRowIdentity identity)
        {
            identity = null;

            if (scheduleMode == FlowScheduleMode.MaterialTakeoff)
            {
                if (TryParsePair(uniqueKey, elementKey, out identity))
                    return true;

                ElementId legacyElementId = TryParseElementId(elementKey);
                if (legacyElementId == ElementId.InvalidElementId)
                    return false;

                identity = new FlowRowIdentity
                {
                    ElementUniqueId = uniqueKey ?? string.Empty,
                    ElementId = legacyElementId
                };
                return true;
            }

            identity = new FlowRowIdentity
            {
                ElementUniqueId = uniqueKey ?? string.Empty,
                ElementId = TryParseElementId(elementKey)
            };

            return identity.ElementId != ElementId.InvalidElementId;
        }

        private static bool TryParsePair(string uniqueKey, string elementKey, out FlowRowIdentity identity)
        {
            identity = null;

            // Splitting into at most two parts keeps any further colons in the second part, so
            // "a:b:c" gives "a" and "b:c".
            string[] uniqueParts = (uniqueKey ?? string.Empty).Split(new[] { PairSeparator }, 2);
            string[] elementParts = (elementKey ?? string.Empty).Split(new[] { PairSeparator }, 2);

            // Both keys need a colon; if either lacks one, the caller falls back to single-id
            // parsing.
            if (uniqueParts.Length != 2 || elementParts.Length != 2)
                return false;

            ElementId elementId = TryParseElementId(elementParts[0]);
            ElementId materialElementId = TryParseElementId(elementParts[1]);

            if (elementId == ElementId.InvalidElementId || materialElementId == ElementId.InvalidElementId)
                return false;

            identity = new FlowRowIdentity
            {
                ElementUniqueId = uniqueParts[0],
                ElementId = elementId,
                MaterialUniqueId = uniqueParts[1],
                MaterialElementId = materialElementId
            };

            return true;
        }

        /// <summary>
        /// Null, empty or non-numeric text gives InvalidElementId, which callers treat as failure.
        /// </summary>
        private static ElementId TryParseElementId(string value)
        {
            return long.TryParse(value, out long lng)
                ? new ElementId(lng)
                : ElementId.InvalidElementId;
        }
    }
}
