/*
 * Maps a table field to the FieldSource that decides how its value is read. The checks run in a
 * fixed order. A missing or invalid parameter id gives Unsupported, and a virtual field gives
 * Calculated. Next, the schedule field type decides. Only for field types the switch does not list
 * do the field's ParameterSource, or a type-parameter test on the sample element, pick Material,
 * Type or Instance.
 */
using System;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    /// <summary>
    /// Classifies a schedule field to the native retrieval strategy that must execute.
    /// </summary>
    public sealed class FieldSourceDetector
    {
        /// <summary>
        /// Field types without a named enum member are matched through these cast constants. The
        /// switch maps the first to Combined and the other two to ViewBased.
        /// </summary>
        private const ScheduleFieldType CombinedFieldType = (ScheduleFieldType)20;
        private const ScheduleFieldType FirstExtraViewBasedFieldType = (ScheduleFieldType)26;
        private const ScheduleFieldType SecondExtraViewBasedFieldType = (ScheduleFieldType)27;

        /// <summary>
        /// Detects the deterministic source family for a field.
        /// </summary>
        /// <param name="field">Schedule field.</param>
        /// <param name="sampleElement">Sample element used for Type fallback detection.</param>
        /// <param name="document">Revit document.</param>
        /// <returns>Resolved field source.</returns>
        public FieldSource Detect(TableField field, Element sampleElement, Document document)
        {
            if (field == null || field.ParameterId == null || field.ParameterId == ElementId.InvalidElementId)
            {
                return FieldSource.Unsupported;
            }

            // Virtual module fields (Mark/Count/Coordinates): no retrieval.
            if (field.IsVirtualField)
            {
                return FieldSource.Calculated;
            }

            // A listed field type wins over ParameterSource, so a Room field whose ParameterSource
            // is Type still maps to Room.
            switch (field.FieldType)
            {
                case ScheduleFieldType.ProjectInfo:
                    return FieldSource.ProjectInfo;

                case ScheduleFieldType.Room:
                case ScheduleFieldType.FromRoom:
                case ScheduleFieldType.ToRoom:
                    return FieldSource.Room;

                case ScheduleFieldType.Space:
                    return FieldSource.Space;

                case ScheduleFieldType.Material:
                case ScheduleFieldType.MaterialQuantity:
                    return FieldSource.Material;

                case CombinedFieldType:
                    return FieldSource.Combined;

                case ScheduleFieldType.Formula:
                    return FieldSource.Formula;

                case ScheduleFieldType.ViewBased:
                case ScheduleFieldType.RevitLinkInstance:
                case ScheduleFieldType.RevitLinkType:
                case FirstExtraViewBasedFieldType:
                case SecondExtraViewBasedFieldType:
                    return FieldSource.ViewBased;

                case ScheduleFieldType.Percentage:
                    return FieldSource.Calculated;

                default:
                    // PairComputed fields go to the material resolver, like material fields.
                    if (field.ParameterSource == FlowParameterSource.Material ||
                        field.ParameterSource == FlowParameterSource.PairComputed)
                    {
                        return FieldSource.Material;
                    }

                    if (field.ParameterSource == FlowParameterSource.Type)
                    {
                        return FieldSource.Type;
                    }

                    // This element test runs last, and only when ParameterSource did not decide.
                    // Without a sample element the field falls to Instance.
                    if (sampleElement != null && ParameterTypeChecker.IsType(field.ParameterId, sampleElement))
                    {
                        return FieldSource.Type;
                    }

                    return FieldSource.Instance;
            }
        }
    }
}
