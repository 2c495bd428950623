/*
 * Declares three mutable property bags with no behavior of their own. The first pairs an element's
 * id and unique id with its resolved schedule field values. The second carries a candidate element
 * with its descriptive strings, identity values, trace lines, four key strings and a matched flag.
 * The third records one field's row value, element value, match kind and score change.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing
{
    internal sealed class ElementComparable
    {
        public ElementId ElementId { get; set; }
        public string UniqueId { get; set; } = string.Empty;
        public List<ResolvedScheduleFieldValue> Fields { get; set; } = new();
    }

    internal sealed class CandidateElementInfo
    {
        /// <summary>
        /// Starts as null despite the non-nullable declaration, so it must be assigned before use.
        /// </summary>
        public Element Element { get; set; } = null!;
        public int ElementIdInteger { get; set; }
        /// <summary>
        /// These strings default to null, unlike FamilyAndType, which defaults to empty.
        /// </summary>
        public string UniqueId { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string FamilyAndType { get; set; } = string.Empty;
        public string Mark { get; set; }
        public string TypeMark { get; set; }
        public string FullComparableSignature { get; set; }
        public List<AlnoRex.RibbonButtons.Deliver.Models.IdentityFieldValue> IdentityFieldValues { get; set; } = new();
        public List<string> IdentityDisplayValues { get; set; } = new();
        public List<string> FullComparableKeyParts { get; set; } = new();
        public List<string> ResolutionTrace { get; set; } = new();
        public string CompositeKey { get; set; }
        public string SecondaryKey { get; set; }
        public string TertiaryKey { get; set; }
        public string WeakKey { get; set; }
        /// <summary>
        /// Defaults to false until something sets it.
        /// </summary>
        public bool IsMatched { get; set; }
    }

    internal sealed class DirectFieldMatchResult
    {
        public string FieldName { get; set; } = string.Empty;
        public int OrderIndex { get; set; }
        public int ScheduleFieldId { get; set; }
        /// <summary>
        /// Unlike ScheduleFieldId, this is a long.
        /// </summary>
        public long ParameterId { get; set; }
        public string RowValue { get; set; } = string.Empty;
        public string ElementValue { get; set; } = string.Empty;
        public string MatchKind { get; set; } = string.Empty;
        /// <summary>
        /// Signed, so a field comparison can lower a score as well as raise it.
        /// </summary>
        public int ScoreDelta { get; set; }
    }
}
