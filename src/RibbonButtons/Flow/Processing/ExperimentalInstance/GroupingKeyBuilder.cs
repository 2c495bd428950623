namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using AlnoRex.Utils.Converters;
    using AlnoRex.Utils.Retrievers;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Builds a grouping key suitable for reconstructing a Revit schedule's
    /// visible rows. For each element, a key is formed by concatenating the
    /// invariant string representations of enabled grouping fields in
    /// schedule order. Two elements with the same key collapse into a single
    /// visible row, just as Revit does for schedule grouping/sorting.
    /// </summary>
    public sealed class GroupingKeyBuilder
    {
        /// <summary>
        /// Elements whose keys are equal, compared ordinally, end up in the same visible row, so
        /// the fragments must not depend on the current culture.
        /// </summary>
        public string Build(Element element, IList<ScheduleField> groupingFields, Document document)
        {
            // If there are no grouping fields, every element gets the empty key, which puts all
            // elements into one row.
            if (element == null || groupingFields == null || groupingFields.Count == 0)
            {
                return string.Empty;
            }

            IEnumerable<string> fragments = groupingFields.Select(field =>
                ResolveInvariantGroupingValue(element, field, document));
            // Fragments are joined with "|", so a field value that itself holds "|" can give two
            // different value lists the same key. For example, "a|b" + "c" and "a" + "b|c" both
            // give "a|b|c".
            return string.Join("|", fragments);
        }

        /// <summary>
        /// Resolves the schedule field's value as an invariant string, honoring
        /// the field's storage type so two displayed values that differ only in
        /// formatting still produce distinct grouping fragments.
        /// </summary>
        private static string ResolveInvariantGroupingValue(Element element, ScheduleField field, Document document)
        {
            // When the field has no parameter id, the result is an empty fragment rather than a
            // skipped one. This keeps every key at the same number of fragments.
            if (element == null || field == null || field.ParameterId == null || field.ParameterId == ElementId.InvalidElementId)
            {
                return string.Empty;
            }

            // Resolve value based on field type
            Parameter parameter = ResolveParameter(element, field, document);
            if (parameter == null)
            {
                return string.Empty;
            }

            switch (parameter.StorageType)
            {
                case StorageType.Integer:
                    // The parameter's StorageType decides the formatting. The "R" round-trip
                    // format keeps the full double, so 1.0 and 1.0000001 stay in separate groups
                    // even where the display would round them to the same text.
                    return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    ElementId eid = parameter.AsElementId();
                    // An unset ElementId becomes an empty fragment, so it groups together with a
                    // missing parameter.
                    return (eid != null && eid != ElementId.InvalidElementId)
                        ? eid.Value.ToString(CultureInfo.InvariantCulture)
                        : string.Empty;
                case StorageType.String:
                    return parameter.AsString() ?? string.Empty;
                default:
                    return parameter.AsValueString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Resolves a Parameter from an element and field, handling Instance, Type, ProjectInfo, and Room field types.
        /// </summary>
        private static Parameter ResolveParameter(Element element, ScheduleField field, Document document)
        {
            ElementId parameterId = field.ParameterId;

            // ProjectInfo field — resolve from document.ProjectInformation
            if (field.FieldType == ScheduleFieldType.ProjectInfo)
            {
                // The value is read from the project information, which is the same for every
                // element, so this fragment never splits rows.
                return ParameterRetriever.IdToParameter(parameterId, document?.ProjectInformation, document);
            }

            // Room-sourced fields — must resolve FromRoom/ToRoom/Room first
            if (field.FieldType == ScheduleFieldType.Room ||
                field.FieldType == ScheduleFieldType.FromRoom ||
                field.FieldType == ScheduleFieldType.ToRoom)
            {
                // The room element can be null, for example for an element that is not a
                // FamilyInstance. The retriever receives it as it is.
                Element roomElement = ResolveRoomElement(element, field, document);
                return ParameterRetriever.IdToParameter(parameterId, roomElement, document);
            }

            // Try to get the parameter directly from the element first
            Parameter parameter = ParameterRetriever.IdToParameter(parameterId, element, field.FieldType, document);
            if (parameter != null)
            {
                return parameter;
            }

            // Fallback: get the parameter from the element type
            Element elementType = element is ElementType ? element : InstanceToTypeConverter.ToType(element);
            return ParameterRetriever.IdToParameter(parameterId, elementType, field.FieldType, document);
        }

        /// <summary>
        /// Resolves the target element (Room, FromRoom, ToRoom) from a FamilyInstance.
        /// </summary>
        private static Element ResolveRoomElement(Element element, ScheduleField field, Document document)
        {
            FamilyInstance fi = element as FamilyInstance;
            if (fi == null)
            {
                return null;
            }

            // The room lookup uses the phase of the active view, or otherwise the last phase. This
            // mirrors RoomParameterResolver, so the two should be changed together.
            Phase phase = ResolvePreferredPhase(document);

            if (field.FieldType == ScheduleFieldType.FromRoom)
            {
                if (phase != null)
                {
                    // If the phased lookup throws, the code falls back to the property without a
                    // phase, which uses the element's own phase.
                    try { return fi.get_FromRoom(phase); }
                    catch { /* ignore and fallback */ }
                }
                try { return fi.FromRoom; }
                catch { return null; }
            }
            else if (field.FieldType == ScheduleFieldType.ToRoom)
            {
                if (phase != null)
                {
                    try { return fi.get_ToRoom(phase); }
                    catch { /* ignore and fallback */ }
                }
                try { return fi.ToRoom; }
                catch { return null; }
            }
            else
            {
                if (phase != null)
                {
                    try { return fi.get_Room(phase); }
                    catch { /* ignore and fallback */ }
                }
                try { return fi.Room; }
                catch { return null; }
            }
        }

        /// <summary>
        /// Resolves the preferred Phase for Room resolution.
        /// Useful for matching the context of a Revit schedule view.
        /// </summary>
        private static Phase ResolvePreferredPhase(Document document)
        {
            // 1. Try to resolve from the active view's VIEW_PHASE parameter.
            if (document?.ActiveView != null)
            {
                // If the active view has no VIEW_PHASE parameter, the id is treated as invalid and
                // the code falls through to the document's phases.
                ElementId viewPhaseId = document.ActiveView.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() ?? ElementId.InvalidElementId;
                if (viewPhaseId != ElementId.InvalidElementId)
                {
                    Phase p = document.GetElement(viewPhaseId) as Phase;
                    if (p != null)
                    {
                        return p;
                    }
                }
            }

            // 2. Fallback to the latest (last) phase in the document.
            if (document?.Phases?.Size > 0)
            {
                // Phases are in document order, so Last() returns the latest phase.
                return document.Phases.Cast<Phase>().Last();
            }

            return null;
        }
    }
}
