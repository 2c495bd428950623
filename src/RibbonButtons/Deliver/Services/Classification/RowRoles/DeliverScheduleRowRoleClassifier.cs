/*
 * Defines the records used while assigning roles to schedule rows. They describe non-data rows
 * expected at a grouping level, fields of the original schedule, grouping levels, fields of a
 * temporary schedule, and the rows read from that temporary schedule. OriginalFieldCatalog and
 * TempScheduleFieldMap resolve a Revit ScheduleField to one of their entries through fallback
 * chains of keys, ids and names. The first entry in list order wins each lookup.
 * TempScheduleFieldMap uses only fields that were visible in the original schedule and were not
 * injected helpers when it matches visible rows. The ToDebugString methods format each record as
 * key=value text and print "-" for an id that was never set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services.Classification.RowRoles
{
    /// <summary>
    /// An immutable record of a non-data row role expected at a grouping level. It carries the data
    /// row that gives it context and a reason text. The constructor only assigns values and accepts
    /// any of them, including null.
    /// </summary>
    internal sealed class ExpectedNonData
    {
        public ExpectedNonData(
            DLVRExportSnapshotRowKind role,
            int level,
            DLVRExportSnapshotRow contextDataRow,
            string reason)
        {
            Role = role;
            Level = level;
            ContextDataRow = contextDataRow;
            Reason = reason;
        }

        public DLVRExportSnapshotRowKind Role { get; }
        public int Level { get; }
        public DLVRExportSnapshotRow ContextDataRow { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// A field of the original schedule, with its column position, the identity keys used for
    /// lookups, and flags for where the field came from.
    /// </summary>
    internal sealed class VisibleFieldReference
    {
        public int VisibleColumnIndex { get; set; }
        public int DefinitionFieldIndex { get; set; }
        public string FieldKey { get; set; } = string.Empty;
        public string ParameterKey { get; set; } = string.Empty;
        public string NameKey { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public string ColumnHeading { get; set; } = string.Empty;
        /// <summary>
        /// long.MinValue marks a parameter id that was never set. The lookups and the debug strings
        /// treat it as "no id".
        /// </summary>
        public long ParameterIdValue { get; set; } = long.MinValue;
        public ScheduleFieldId? FieldId { get; set; }
        /// <summary>
        /// The two flags are independent. When both are false, the debug text reports
        /// UnknownOriginalField. When both are true, the visible flag wins because ToDebugString
        /// checks it first.
        /// </summary>
        public bool WasVisibleInOriginalSchedule { get; set; }
        public bool WasHiddenInOriginalSchedule { get; set; }
        public bool IsFamilyAndTypeHelper { get; set; }

        public string ToDebugString()
        {
            string origin = WasVisibleInOriginalSchedule ? "OriginalVisibleField" : WasHiddenInOriginalSchedule ? "OriginalHiddenField" : "UnknownOriginalField";
            return "fieldOrderIndex=" + DefinitionFieldIndex + ",fieldId=" + (FieldId != null ? FieldId.IntegerValue.ToString() : "-") + ",pid=" + (ParameterIdValue == long.MinValue ? "-" : ParameterIdValue.ToString()) + ",name='" + FieldName + "',heading='" + ColumnHeading + "',originalVisibleCol=" + VisibleColumnIndex + ",origin=" + origin + ",familyType=" + IsFamilyAndTypeHelper + ",key='" + FieldKey + "'";
        }
    }

    /// <summary>
    /// AllFields is the list that FindOriginalField searches. VisibleFields is only exposed by this
    /// class.
    /// </summary>
    internal sealed class OriginalFieldCatalog
    {
        public List<VisibleFieldReference> AllFields { get; } = new List<VisibleFieldReference>();
        public List<VisibleFieldReference> VisibleFields { get; } = new List<VisibleFieldReference>();

        /// <summary>
        /// Tries three keys in turn: the field key, then the parameter key, then the name key, all
        /// compared case-insensitively. Each step returns the first entry in AllFields order, so
        /// duplicate keys resolve to the earliest entry. Returns null for a null field or when no
        /// step matches.
        /// </summary>
        public VisibleFieldReference? FindOriginalField(ScheduleField field)
        {
            if (field == null)
            {
                return null;
            }

            string fieldKey = DLVRScheduleFieldIdentityService.BuildFieldKey(field);
            string parameterKey = DLVRScheduleFieldIdentityService.BuildParameterKey(field);
            string nameKey = DLVRScheduleFieldIdentityService.BuildNameKey(field);

            VisibleFieldReference? byKey = AllFields.FirstOrDefault(f =>
                string.Equals(
                    f.FieldKey,
                    fieldKey,
                    StringComparison.OrdinalIgnoreCase));
            if (byKey != null)
            {
                return byKey;
            }

            // A blank parameter key is skipped, because otherwise it would match any entry whose
            // ParameterKey is also blank.
            if (!string.IsNullOrWhiteSpace(parameterKey))
            {
                VisibleFieldReference? byParam = AllFields.FirstOrDefault(f =>
                    string.Equals(
                        f.ParameterKey,
                        parameterKey,
                        StringComparison.OrdinalIgnoreCase));
                if (byParam != null)
                {
                    return byParam;
                }
            }

            return AllFields.FirstOrDefault(f =>
                string.Equals(
                    f.NameKey,
                    nameKey,
                    StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// One grouping level of the schedule: the field it groups by, where that field sits in the
    /// original and temporary schedules, and its sort order and header, footer and blank-line
    /// options.
    /// </summary>
    internal sealed class GroupingLevelSetting
    {
        public int OrderIndex { get; set; }
        public ScheduleFieldId? FieldId { get; set; }
        public string FieldKey { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public string ColumnHeading { get; set; } = string.Empty;
        public long ParameterIdValue { get; set; } = long.MinValue;
        /// <summary>
        /// Both column indices stay at -1 until they are assigned.
        /// </summary>
        public int VisibleColumnIndex { get; set; } = -1;
        public int TempColumnIndex { get; set; } = -1;
        public string SortOrder { get; set; } = string.Empty;
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }

        public string ToDebugString()
        {
            return "#" + OrderIndex
                + ":sortGroupFieldId=" + (FieldId != null ? FieldId.IntegerValue.ToString() : "-")
                + ",pid=" + (ParameterIdValue == long.MinValue ? "-" : ParameterIdValue.ToString())
                + ",key='" + FieldKey + "',name='" + FieldName + "',heading='" + ColumnHeading + "',visibleCol=" + VisibleColumnIndex + ",tempCol=" + TempColumnIndex + ",sort=" + SortOrder + ",header=" + ShowHeader + ",footer=" + ShowFooter + ",blank=" + ShowBlankLine;
        }
    }

    /// <summary>
    /// A field of the temporary schedule, together with where it came from: visible or hidden in
    /// the original schedule, or injected as a helper.
    /// </summary>
    internal sealed class TempScheduleFieldReference
    {
        public int FieldOrderIndex { get; set; }
        public int TempColumnIndex { get; set; }
        public ScheduleFieldId? FieldId { get; set; }
        public string FieldKey { get; set; } = string.Empty;
        public string ParameterKey { get; set; } = string.Empty;
        public string NameKey { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public string ColumnHeading { get; set; } = string.Empty;
        public long ParameterIdValue { get; set; } = long.MinValue;
        public bool WasVisibleInOriginalSchedule { get; set; }
        public bool WasHiddenInOriginalSchedule { get; set; }
        public bool WasInjectedHelperField { get; set; }
        public bool IsFamilyAndTypeHelper { get; set; }
        public bool IsHiddenInTempSchedule { get; set; }
        /// <summary>
        /// A field takes part in row matching only when it was visible in the original schedule and
        /// was not injected. An injected helper that also shows the visible flag is still excluded.
        /// </summary>
        public bool ParticipatesInVisibleRowMatching
        {
            get
            {
                return WasVisibleInOriginalSchedule && !WasInjectedHelperField;
            }
        }

        public string ToDebugString()
        {
            return "fieldOrderIndex=" + FieldOrderIndex
                + ",fieldId=" + (FieldId != null ? FieldId.IntegerValue.ToString() : "-")
                + ",pid=" + (ParameterIdValue == long.MinValue ? "-" : ParameterIdValue.ToString())
                + ",name='" + FieldName + "',heading='" + ColumnHeading + "',tempCol=" + TempColumnIndex + ",hiddenTemp=" + IsHiddenInTempSchedule + ",origin=" + OriginDebug() + ",hiddenOriginal=" + WasHiddenInOriginalSchedule + ",familyType=" + IsFamilyAndTypeHelper + ",match=" + ParticipatesInVisibleRowMatching + ",key='" + FieldKey + "'";
        }

        /// <summary>
        /// Returns an empty string for participating fields. For the others, the reason checks the
        /// injected flag first, then the hidden flag, and otherwise falls back to "not visible in
        /// original schedule".
        /// </summary>
        public string IgnoreReasonDebug()
        {
            if (ParticipatesInVisibleRowMatching)
            {
                return string.Empty;
            }

            string reason = WasInjectedHelperField
                ? "ignored: injected helper field"
                : WasHiddenInOriginalSchedule
                    ? "ignored: originally hidden field"
                    : "ignored: not visible in original schedule";
            return ToDebugString() + ",reason='" + reason + "'";
        }

        /// <summary>
        /// Checks in priority order: injected, then visible, then hidden. A field with none of
        /// these flags is reported as UnknownTempField.
        /// </summary>
        private string OriginDebug()
        {
            if (WasInjectedHelperField)
            {
                return "InjectedHelperField";
            }

            if (WasVisibleInOriginalSchedule)
            {
                return "OriginalVisibleField";
            }

            if (WasHiddenInOriginalSchedule)
            {
                return "OriginalHiddenField";
            }

            return "UnknownTempField";
        }
    }

    /// <summary>
    /// The temporary schedule's fields, together with the lookups that map original-schedule fields
    /// onto them.
    /// </summary>
    internal sealed class TempScheduleFieldMap
    {
        public List<TempScheduleFieldReference> Fields { get; } = new List<TempScheduleFieldReference>();

        /// <summary>
        /// Runs three tiers and returns the first hit: equal FieldId integer values, then equal
        /// parameter ids, then equal normalized names. Every tier looks only at fields that take
        /// part in matching, so hidden or injected fields are never returned. Returns null when
        /// visibleField is null or no tier matches.
        /// </summary>
        public TempScheduleFieldReference? FindMatchingField(VisibleFieldReference visibleField)
        {
            if (visibleField == null)
            {
                return null;
            }

            // This query is lazy: its Where filter runs again each time one of the later tiers
            // calls FirstOrDefault on it.
            IEnumerable<TempScheduleFieldReference> participating = Fields.Where(f => f.ParticipatesInVisibleRowMatching);
            TempScheduleFieldReference? byFieldId = Fields.FirstOrDefault(f =>
                f.ParticipatesInVisibleRowMatching
                && f.FieldId != null
                && visibleField.FieldId != null
                && f.FieldId.IntegerValue == visibleField.FieldId.IntegerValue);
            if (byFieldId != null)
            {
                return byFieldId;
            }

            // Both ids must differ from the long.MinValue sentinel, so two fields that both lack a
            // parameter id do not count as a match.
            TempScheduleFieldReference? byParameter = participating.FirstOrDefault(f =>
                f.ParameterIdValue != long.MinValue
                && visibleField.ParameterIdValue != long.MinValue
                && f.ParameterIdValue == visibleField.ParameterIdValue);
            if (byParameter != null)
            {
                return byParameter;
            }

            // The name tier compares FieldName, not NameKey. For example, "Door\r\n  Width" and
            // "door width" both become "DOOR WIDTH" and therefore match.
            string normalizedName = NormalizeComparable(visibleField.FieldName).ToUpperInvariant();
            return participating.FirstOrDefault(f =>
                string.Equals(
                    NormalizeComparable(f.FieldName).ToUpperInvariant(),
                    normalizedName,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a temporary reference from the Revit field and then makes a single pass over all
        /// fields, including non-participating and injected ones. A field matches if its field key,
        /// its non-blank parameter key or its name key is equal. Because the three tests are joined
        /// with OR, the first field in list order that passes any test wins. An earlier name-key
        /// match therefore beats a later field-key match.
        /// </summary>
        public TempScheduleFieldReference? FindForOriginalField(ScheduleField field)
        {
            if (field == null)
            {
                return null;
            }

            VisibleFieldReference reference = new VisibleFieldReference
            {
                FieldId = field.FieldId,
                FieldKey = DLVRScheduleFieldIdentityService.BuildFieldKey(field),
                ParameterKey = DLVRScheduleFieldIdentityService.BuildParameterKey(field),
                NameKey = DLVRScheduleFieldIdentityService.BuildNameKey(field),
                FieldName = DLVRScheduleFieldIdentityService.ReadFieldName(field),
                ParameterIdValue = DLVRScheduleFieldIdentityService.ReadElementIdValue(
                    field.ParameterId)
            };

            return Fields.FirstOrDefault(f =>
                string.Equals(f.FieldKey, reference.FieldKey, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(reference.ParameterKey)
                    && string.Equals(
                        f.ParameterKey,
                        reference.ParameterKey,
                        StringComparison.OrdinalIgnoreCase))
                || string.Equals(f.NameKey, reference.NameKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compares FieldId integer values across all fields, whatever their matching status.
        /// Returns null when fieldId is null or no field has that id.
        /// </summary>
        public TempScheduleFieldReference? FindForFieldId(ScheduleFieldId fieldId)
        {
            if (fieldId == null)
            {
                return null;
            }

            return Fields.FirstOrDefault(f =>
                f.FieldId != null
                && f.FieldId.IntegerValue == fieldId.IntegerValue);
        }

        /// <summary>
        /// Treats null as empty, turns "\r\n" and lone "\r" into "\n", splits on spaces, tabs and
        /// newlines while dropping empty pieces, and joins the pieces with single spaces.
        /// </summary>
        private static string NormalizeComparable(string value)
        {
            return string.Join(" ", (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }
    }

    /// <summary>
    /// Holds the temporary schedule's field map and two lists of rows. Each row is a read-only list
    /// of cell strings.
    /// </summary>
    internal sealed class TempDataOnlyRows
    {
        public TempScheduleFieldMap FieldMap { get; set; } = new TempScheduleFieldMap();
        public List<IReadOnlyList<string>> FullRows { get; set; } = new List<IReadOnlyList<string>>();
        public List<IReadOnlyList<string>> ProjectedVisibleRows { get; set; } = new List<IReadOnlyList<string>>();
    }
}
