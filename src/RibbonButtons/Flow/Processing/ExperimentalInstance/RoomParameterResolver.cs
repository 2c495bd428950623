/*
 * Reads a schedule field from the room linked to a family instance: FromRoom or ToRoom for those
 * field types, and the plain room for any other type. A phase is chosen first, from the active
 * view's phase parameter or else the document's last phase. Each room lookup tries the
 * phase-specific accessor before the phase-less property, and exceptions are absorbed along the
 * way. The parameter is then read from that room, and a non-null converted result is flagged
 * read-only because its value belongs to the room and not to the scheduled element.
 */
namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    using System.Linq;
    using AlnoRex.RibbonButtons.Flow.FlowTable;
    using AlnoRex.Utils.Converters;
    using AlnoRex.Utils.Retrievers;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Resolves Room/FromRoom/ToRoom-sourced schedulable parameters by navigating the
    /// FamilyInstance's room relationship chain and then reading the parameter from the room.
    /// </summary>
    public sealed class RoomParameterResolver : IParameterValueResolver
    {
        public FieldSource Source => FieldSource.Room;

        public string ResolverName => nameof(RoomParameterResolver);

        public TableElementParameter Resolve(TableField field, Element element, Document document, Material material = null)
        {
            if (field == null || element == null || document == null || field.ParameterId == null)
            {
                return null;
            }

            FamilyInstance fi = element as FamilyInstance;
            // Elements that are not a FamilyInstance, such as walls or the rooms themselves, yield
            // null for every room field.
            if (fi == null)
            {
                return null;
            }

            Phase phase = ResolvePreferredPhase(document);
            Element roomElement = null;

            switch (field.FieldType)
            {
                case ScheduleFieldType.FromRoom:
                    roomElement = TryGetFromRoom(fi, phase);
                    break;
                case ScheduleFieldType.ToRoom:
                    roomElement = TryGetToRoom(fi, phase);
                    break;
                default:
                    // Room and any other room-context field
                    roomElement = TryGetRoom(fi, phase);
                    break;
            }

            if (roomElement == null)
            {
                return null;
            }

            // Resolve the parameter from the room element
            Parameter parameter = ParameterRetriever.IdToParameter(field.ParameterId, roomElement, document);
            if (parameter == null)
            {
                return null;
            }

            TableElementParameter result = ParameterConverter.ToTableParameter(parameter, document);
            if (result != null)
            {
                result.IsReadOnly = true;
            }

            return result;
        }

        /// <summary>
        /// Prefers the phase set on the active view. If that view has no valid phase, the last
        /// entry of document.Phases is used. For example, with phases Existing and New Construction
        /// it returns New Construction. It returns null when the phase list is empty.
        /// </summary>
        private static Phase ResolvePreferredPhase(Document document)
        {
            // 1. Try to resolve from the active view's VIEW_PHASE parameter.
            if (document?.ActiveView != null)
            {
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
            if (document != null)
            {
                if (document.Phases?.Size > 0)
                {
                    return document.Phases.Cast<Phase>().Last();
                }
            }

            return null;
        }

        private static Element TryGetRoom(FamilyInstance fi, Phase phase)
        {
            if (fi == null)
            {
                return null;
            }

            if (phase != null)
            {
                // If the phase-specific lookup throws, control falls through to the phase-less
                // property instead of returning null.
                try { return fi.get_Room(phase); }
                catch { /* ignore */ }
            }

            // The phase-less property is the last resort, and an exception here ends the lookup
            // with null.
            try { return fi.Room; }
            catch { return null; }
        }

        /// <summary>
        /// Follows the same two-step order as TryGetRoom but uses the FromRoom accessors, so a
        /// failed phase lookup still gets the phase-less FromRoom.
        /// </summary>
        private static Element TryGetFromRoom(FamilyInstance fi, Phase phase)
        {
            if (fi == null)
            {
                return null;
            }

            if (phase != null)
            {
                try { return fi.get_FromRoom(phase); }
                catch { /* ignore */ }
            }

            try { return fi.FromRoom; }
            catch { return null; }
        }

        /// <summary>
        /// Mirrors TryGetFromRoom with the ToRoom accessors. A null phase skips straight to the
        /// phase-less ToRoom property.
        /// </summary>
        private static Element TryGetToRoom(FamilyInstance fi, Phase phase)
        {
            if (fi == null)
            {
                return null;
            }

            if (phase != null)
            {
                try { return fi.get_ToRoom(phase); }
                catch { /* ignore */ }
            }

            try { return fi.ToRoom; }
            catch { return null; }
        }
    }
}
