/*
 * Plain data holders for schedule extraction: the options that steer it, field descriptors,
 * per-element rows, and the result objects that carry them. Their defaults make unset text empty
 * and unset lists empty rather than null.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Shared.Schedules
{
    internal sealed class ScheduleResolvedFieldDescriptor
    {
        public int OrderIndex { get; set; }
        public int FieldId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Heading { get; set; } = string.Empty;
        public ElementId ParameterId { get; set; }
        public long? BuiltInParameterId { get; set; }
        public string FieldTypeName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as the invalid id's value, so a descriptor that never had this set reads as
        /// invalid rather than as zero.
        /// </summary>
        public long ParameterElementId { get; set; } = ElementId.InvalidElementId.Value;
        public string SharedParameterGuid { get; set; } = string.Empty;
        public string StorageTypeName { get; set; } = string.Empty;
        public bool IsHidden { get; set; }
        public bool IsVirtualField { get; set; }
    }

    internal sealed class ScheduleResolvedElementRow
    {
        public long ElementId { get; set; }
        public string ElementUniqueId { get; set; } = string.Empty;
        public string ElementName { get; set; } = string.Empty;
        public string ElementCategoryName { get; set; } = string.Empty;
        public List<string> ValuesByField { get; set; } = new List<string>();
        public List<string> ValueSourcesByField { get; set; } = new List<string>();
    }

    /// <summary>
    /// Fields and Rows are get-only and start empty, so callers fill them by adding rather than
    /// replacing.
    /// </summary>
    internal sealed class ScheduleElementFieldExtractionResult
    {
        public int TotalDefinitionFieldCount { get; set; }
        public List<ScheduleResolvedFieldDescriptor> Fields { get; } = new List<ScheduleResolvedFieldDescriptor>();
        public List<ScheduleResolvedElementRow> Rows { get; } = new List<ScheduleResolvedElementRow>();
    }

    /// <summary>
    /// Hidden fields are included by default, and every other option stays off until set.
    /// </summary>
    internal sealed class ScheduleExtractionOptions
    {
        public bool IncludeFamilyAndType { get; set; }
        public bool IncludeHiddenFields { get; set; } = true;
        public bool IncludeVirtualFields { get; set; }
        public bool BuildDataOnlyRows { get; set; }
        public bool ForImport { get; set; }
        public bool ForSnapshotIdentity { get; set; }
    }

    /// <summary>
    /// Each collection defaults to an empty array, so a result built without them still gives empty
    /// lists instead of null.
    /// </summary>
    internal sealed class ScheduleExtractionResult
    {
        public IReadOnlyList<ScheduleResolvedFieldDescriptor> Fields { get; set; } = Array.Empty<ScheduleResolvedFieldDescriptor>();
        public IReadOnlyList<ScheduleResolvedElementRow> ElementRows { get; set; } = Array.Empty<ScheduleResolvedElementRow>();
        public IReadOnlyList<IReadOnlyList<string>> DataOnlyRows { get; set; } = Array.Empty<IReadOnlyList<string>>();
        public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
    }
}
