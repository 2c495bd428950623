/*
 * Models a schedule prepared for export. Table holds an ordered field list whose first two entries
 * are the read-only UniqueId and ElementId columns, alongside lists of elements, rows and body
 * data. ScheduleSortSetting carries one sort rule. CreateFixedFields and AddField also append to
 * RevitParametersIds and ScheduleFieldTypes, so one position in the three lists describes one
 * field. Assigning ScheduleFilters converts each filter into ElementFilters against the schedule,
 * and the two identity methods reorder Fields for type or material export, renumbering Index from
 * position 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.Utils.Converters;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    /// <summary>
    /// Plain holder for one sort rule retrieved from a schedule, with no behaviour of its own.
    /// </summary>
    public sealed class ScheduleSortSetting
    {
        public int Position { get; set; }
        public int FieldId { get; set; }
        public ElementId ParameterId { get; set; }
        public string FieldName { get; set; }
        public string ColumnHeading { get; set; }
        public ScheduleFieldType FieldType { get; set; }
        public bool Descending { get; set; }
    }

    public class Table
    {
        /// <summary>
        /// These built-in parameter ids are compared with TableField.ParameterId.Value. Both
        /// identity methods remove the field carrying the combined family-and-type id.
        /// </summary>
        public const long FamilyAndTypeParameterId = -1002052L;

        public const long TypeNameParameterId = -1002050L;

        public const long FamilyNameParameterId = -1002002L;

        /// <summary>
        /// Used by IsMaterialNameField and given to the material identity field.
        /// </summary>
        private const long MaterialNameParameterId = -1140355L;

        private IList<ScheduleFilter> _filters;

        private readonly ViewSchedule _revitSchedule;

        /// <summary>
        /// Leaves Id and RevitSchedule null and adds no fixed fields, so Fields starts empty. The
        /// identity methods insert at position 2 and need at least two fields already present.
        /// </summary>
        public Table()
        {
            Fields = new List<TableField>();
            Rows = new List<TableRow>();
            ElementFilters = new List<ElementFilter>();
            RevitElements = new List<Element>();
            TableElements = new List<TableElement>();
            RevitParametersIds = new List<ElementId>();
            ScheduleFieldTypes = new List<ScheduleFieldType>();
            TableBodyData = new List<IList<string>>();
            RetrievedSortSettings = new List<ScheduleSortSetting>();
            ScheduleMode = FlowScheduleMode.NormalSchedule;
            ExportTypeMode = false;
            ExportMaterialMode = false;
            ExportAggregationMode = FlowExportAggregationMode.Itemized;
            ImportLookup = new FlowImportLookup();
        }

        /// <summary>
        /// Reads schedule.Id, so a null schedule throws. CreateFixedFields runs last because it
        /// appends to the lists created above it.
        /// </summary>
        public Table(ViewSchedule schedule)
        {
            _revitSchedule = schedule;
            Id = schedule.Id;
            Fields = new List<TableField>();
            Rows = new List<TableRow>();
            ElementFilters = new List<ElementFilter>();
            RevitElements = new List<Element>();
            TableElements = new List<TableElement>();
            RevitParametersIds = new List<ElementId>();
            ScheduleFieldTypes = new List<ScheduleFieldType>();
            TableBodyData = new List<IList<string>>();
            RetrievedSortSettings = new List<ScheduleSortSetting>();
            ScheduleMode = FlowScheduleMode.NormalSchedule;
            ExportTypeMode = false;
            ExportMaterialMode = false;
            ExportAggregationMode = FlowExportAggregationMode.Itemized;
            ImportLookup = new FlowImportLookup();
            CreateFixedFields();
        }

        public Table(ViewSchedule schedule, string name)
            : this(schedule)
        {
            SetName(name);
        }

        /// <summary>
        /// The chained constructors run first, so the ScheduleFilters setter already has
        /// ElementFilters and the schedule it converts against.
        /// </summary>
        public Table(ViewSchedule schedule, string name, IList<ScheduleFilter> scheduleFilters)
            : this(schedule, name)
        {
            ScheduleFilters = scheduleFilters;
        }

        public IList<long> RevitSortedElementIds { get; set; } = new List<long>();
        public IList<IList<string>> RevitSortedBodyData { get; set; } = new List<IList<string>>();

        public Dictionary<long, IList<string>> TableBodyDataByElementId { get; set; } = new Dictionary<long, IList<string>>();

        public IList<ElementFilter> ElementFilters { get; set; }

        public IList<TableField> Fields { get; set; }

        public ElementId Id { get; }

        public ViewSchedule RevitSchedule => _revitSchedule;

        public string Name { get; set; }

        public FlowScheduleMode ScheduleMode { get; set; }
        public bool ExportTypeMode { get; set; }
        public bool ExportMaterialMode { get; set; }

        public FlowExportAggregationMode ExportAggregationMode { get; set; }

        public FlowImportLookup ImportLookup { get; set; }

        public IList<Element> RevitElements { get; set; }

        public IList<ElementId> RevitParametersIds { get; set; }

        public IList<TableRow> Rows { get; set; }

        public IList<ScheduleFieldType> ScheduleFieldTypes { get; set; }

        public IList<ScheduleFilter> ScheduleFilters
        {
            get => _filters;
            // Each assignment appends the converted filters without clearing earlier ones, so
            // assigning twice keeps both sets. A null list throws in the loop.
            set
            {
                _filters = value;

                foreach (ScheduleFilter filter in _filters)
                    ElementFilters.Add(FiltersConverter.ToElementFilters(filter, _revitSchedule));
            }
        }

        public IList<IList<string>> TableBodyData { get; set; }

        public IList<TableElement> TableElements { get; set; }

        public IList<ScheduleSortSetting> RetrievedSortSettings { get; set; }

        /// <summary>
        /// UniqueId must be added before ElementId because their Index values 0 and 1 are fixed.
        /// Each call also appends one placeholder to the parallel lists in the same order.
        /// </summary>
        private void CreateFixedFields()
        {
            Fields.Add(UniqueIdField());
            Fields.Add(ElementIdField());
        }

        private TableField ElementIdField()
        {
            var field = new TableField
            {
                Index = 1,
                DisplayName = "ElementId",
                Name = "ElementIdField",
                Id = -1,
                IsReadOnly = true
            };


            // The parameter list is kept aligned with Fields, so the fixed entries take a
            // placeholder in RevitParametersIds.
            RevitParametersIds.Add(ElementId.InvalidElementId);
            // Fixed columns are recorded as instance fields in the parallel type list.
            ScheduleFieldTypes.Add(ScheduleFieldType.Instance);

            return field;
        }

        private void SetName(string name)
        {
            Name = name;
        }

        private TableField UniqueIdField()
        {
            var field = new TableField
            {
                Index = 0,
                DisplayName = "UniqueID",
                Name = "UniqueId",
                Id = -1,
                IsReadOnly = true
            };

            RevitParametersIds.Add(ElementId.InvalidElementId);
            ScheduleFieldTypes.Add(ScheduleFieldType.Instance);

            return field;
        }

        /// <summary>
        /// Puts an editable family name field at position 2 and an editable type name field at 3. A
        /// field with a matching alias id is reused and given the canonical id; otherwise a new
        /// field is created with Id 50 or 51. For example, [UniqueId, ElementId, Type, Mark] gains
        /// a new Family at 2, Type stays at 3, and Mark ends with Index 4.
        /// </summary>
        public void AddTypeExportIdentityFields()
        {
            IList<TableField> fields = Fields;
            // These flags are recorded before any change. A null field or parameter id maps to
            // long.MaxValue, which matches no alias.
            bool hadFamily = fields.Any(f =>
            {
                long? id = f?.ParameterId?.Value;
                return IsFamilyIdentityParameterId(id ?? long.MaxValue);
            });
            bool hadType = fields.Any(f =>
            {
                long? id = f?.ParameterId?.Value;
                return IsTypeIdentityParameterId(id ?? long.MaxValue);
            });

            RemoveFieldByParameterId(fields, FamilyAndTypeParameterId);

            // Family is placed first so that the type insert at 3 lands after it. The family
            // insert at 2 needs Count to be at least 2.
            TableField familyField = EnsureIdentityField(
                fields,
                2,
                IsFamilyIdentityParameterId,
                FamilyNameParameterId,
                GetLocalizedBuiltInLabel((BuiltInParameter)FamilyNameParameterId, "Family Name"),
                "FamilyName",
                50);
            TableField typeField = EnsureIdentityField(
                fields,
                3,
                IsTypeIdentityParameterId,
                TypeNameParameterId,
                GetLocalizedBuiltInLabel((BuiltInParameter)(-1002001L), "Type Name"),
                "TypeName",
                51);

            familyField.IsReadOnly = false;
            typeField.IsReadOnly = false;

            // Duplicates can remain only when an alias existed beforehand, so in that case alias
            // fields other than the kept one are dropped.
            if (hadFamily)
                RemoveExtraIdentityAliases(fields, familyField, IsFamilyIdentityParameterId);
            if (hadType)
                RemoveExtraIdentityAliases(fields, typeField, IsTypeIdentityParameterId);

            // Positions 0 and 1 hold the fixed fields and are left alone; every later field may
            // have shifted with the inserts and removals.
            RebuildFieldIndicesFrom(2);
        }

        /// <summary>
        /// Drops the combined field and every family or type alias. It then moves or creates a
        /// material name field at position 2, using Id 52 when it is new, and marks it editable,
        /// material-sourced and text-valued.
        /// </summary>
        public void AddMaterialExportIdentityFields()
        {
            IList<TableField> fields = Fields;

            RemoveFieldByParameterId(fields, FamilyAndTypeParameterId);
            RemoveIdentityAliasFields(fields, IsFamilyIdentityParameterId);
            RemoveIdentityAliasFields(fields, IsTypeIdentityParameterId);
            // A field qualifies either by the material name id or by its label text, so a field
            // with another id but a matching label is reused and given the canonical id.
            TableField materialField = fields.FirstOrDefault(IsMaterialNameField);

            if (materialField == null)
            {
                // EnsureField finds nothing with this id here, since IsMaterialNameField has
                // already checked for it, so a new field is created.
                materialField = EnsureField(fields, 2, GetLocalizedBuiltInLabel((BuiltInParameter)MaterialNameParameterId, "Material Name"), "MaterialName", MaterialNameParameterId, 52);
            }
            else
            {
                fields.Remove(materialField);
                fields.Insert(2, materialField);
                materialField.ParameterId = new ElementId(MaterialNameParameterId);
                materialField.DisplayName = GetLocalizedBuiltInLabel((BuiltInParameter)MaterialNameParameterId, "Material Name");
                materialField.Name = "MaterialName";
            }

            materialField.IsReadOnly = false;
            materialField.ParameterSource = FlowParameterSource.Material;
            materialField.ValueKind = FlowParameterValueKind.Text;
            RebuildFieldIndicesFrom(2);
        }

        /// <summary>
        /// The first field in list order whose id passes isAlias is moved to targetIndex. It is
        /// then given the canonical id, the names, the ElementType field type and the built-in
        /// flag. Both callers pass an isAlias that also accepts the canonical id, so the fallback
        /// EnsureField search never matches and always creates a field with fallbackId.
        /// </summary>
        private TableField EnsureIdentityField(IList<TableField> fields, int targetIndex, Func<long, bool> isAlias, long canonicalParameterId, string displayName, string name, int fallbackId)
        {
            TableField existingAlias = fields.FirstOrDefault(f => f?.ParameterId != null && isAlias(f.ParameterId.Value));

            if (existingAlias != null)
            {
                // Removing before inserting moves the field rather than duplicating it, and
                // targetIndex applies to the list after the removal.
                fields.Remove(existingAlias);
                fields.Insert(targetIndex, existingAlias);
                existingAlias.ParameterId = new ElementId(canonicalParameterId);
                existingAlias.DisplayName = displayName;
                existingAlias.Name = name;
                existingAlias.FieldType = ScheduleFieldType.ElementType;
                existingAlias.IsBuiltIn = true;
                return existingAlias;
            }

            return EnsureField(fields, targetIndex, displayName, name, canonicalParameterId, fallbackId);
        }

        /// <summary>
        /// Looks for an exact parameter id match, moving and renaming a found field to targetIndex.
        /// Otherwise it inserts a new built-in, editable ElementType field there with Id set to
        /// fallbackId. With the List the constructors create, a targetIndex greater than Count
        /// throws.
        /// </summary>
        private TableField EnsureField(IList<TableField> fields, int targetIndex, string displayName, string name, long parameterIdValue, int fallbackId)
        {
            TableField existing = fields.FirstOrDefault(f => f?.ParameterId != null && f.ParameterId.Value == parameterIdValue);

            if (existing != null)
            {
                fields.Remove(existing);
                fields.Insert(targetIndex, existing);
                existing.DisplayName = displayName;
                existing.Name = name;
                existing.FieldType = ScheduleFieldType.ElementType;
                return existing;
            }

            var created = new TableField
            {
                Index = targetIndex,
                DisplayName = displayName,
                Name = name,
                Id = fallbackId,
                ParameterId = new ElementId(parameterIdValue),
                IsBuiltIn = true,
                IsReadOnly = false,
                FieldType = ScheduleFieldType.ElementType
            };

            fields.Insert(targetIndex, created);
            return created;
        }

        /// <summary>
        /// Makes Index equal to the list position for every field from startIndex on.
        /// </summary>
        private void RebuildFieldIndicesFrom(int startIndex)
        {
            for (int i = startIndex; i < Fields.Count; i++)
                Fields[i].Index = i;
        }

        /// <summary>
        /// Only the first match is removed, and a null list is ignored.
        /// </summary>
        private static void RemoveFieldByParameterId(IList<TableField> fields, long parameterIdValue)
        {
            if (fields == null)
                return;

            TableField existing = fields.FirstOrDefault(f => f?.ParameterId?.Value == parameterIdValue);

            if (existing != null)
                fields.Remove(existing);
        }

        private static void RemoveIdentityAliasFields(IList<TableField> fields, Func<long, bool> predicate)
        {
            if (fields == null)
                return;

            // The ToList snapshot lets fields be removed during the loop without breaking the
            // enumeration.
            foreach (TableField field in fields.Where(f => f?.ParameterId != null && predicate(f.ParameterId.Value)).ToList())
                fields.Remove(field);
        }

        private static void RemoveExtraIdentityAliases(IList<TableField> fields, TableField keeper, Func<long, bool> predicate)
        {
            if (fields == null)
                return;

            // The keeper is recognised by reference, so another field with the same values is
            // still removed.
            foreach (TableField field in fields.Where(f => !ReferenceEquals(f, keeper) && f?.ParameterId != null && predicate(f.ParameterId.Value)).ToList())
                fields.Remove(field);
        }

        /// <summary>
        /// Treats TypeNameParameterId and the literal -1002001 as the same type identity. Any other
        /// id, including the combined family-and-type id, gives false.
        /// </summary>
        private static bool IsTypeIdentityParameterId(long parameterId)
        {
            return parameterId == TypeNameParameterId ||
                   parameterId == -1002001L ||
                   parameterId ==  TypeNameParameterId ||
                   parameterId ==  -1002001L;
        }

        /// <summary>
        /// FamilyNameParameterId and the literal -1002051 both count as family identity.
        /// </summary>
        private static bool IsFamilyIdentityParameterId(long parameterId)
        {
            return parameterId == FamilyNameParameterId ||
                   parameterId == -1002051L ||
                   parameterId == FamilyNameParameterId;
        }

        /// <summary>
        /// Matches the material name id, or else a DisplayName plus Name text that contains the
        /// English phrase or the Czech phrase, ignoring case. Null names join as empty text.
        /// </summary>
        private static bool IsMaterialNameField(TableField field)
        {
            if (field == null) return false;
            if (field.ParameterId?.Value == MaterialNameParameterId)
                return true;

            string text = field.DisplayName + ' ' + field.Name;
            return text.IndexOf("material name", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("název materiálu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Asks Revit's LabelUtils for the display label of a built-in parameter. An exception or a
        /// blank label gives the fallback text instead.
        /// </summary>
        private static string GetLocalizedBuiltInLabel(BuiltInParameter parameter, string fallback)
        {
            try
            {
                string label = LabelUtils.GetLabelFor(parameter);
                return string.IsNullOrWhiteSpace(label) ? fallback : label;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Keeps the parallel lists in step by appending the field's parameter id and type, and
        /// leaves Index as the caller set it. A null field is added to Fields before the next line
        /// throws.
        /// </summary>
        public void AddField(TableField field)
        {
            Fields.Add(field);
            RevitParametersIds.Add(field.ParameterId);
            ScheduleFieldTypes.Add(field.FieldType);
        }
    }
}
