/*
 * Builds, from a view schedule, a map that records for each extracted field whether it can form
 * part of a snapshot row identity. The builder asks the shared extraction service for every field,
 * including hidden and virtual ones, and classifies each one. It copies the field's schedule
 * metadata into a descriptor. Excluded fields stay in the list with their classification and
 * reason, and each exclusion is traced. IncludedFields then yields only the identity fields, in
 * schedule order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AlnoRex.RibbonButtons.Shared.Schedules;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services;

public sealed class DeliverSnapshotIdentityFieldDescriptor
{
    public int OrderIndex { get; set; }

    public int FieldId { get; set; }

    public string FieldName { get; set; } = string.Empty;

    public string DisplayHeaderText { get; set; } = string.Empty;

    public string RealFieldName { get; set; } = string.Empty;

    public string SchedulableFieldName { get; set; } = string.Empty;

    public ElementId ParameterId { get; set; }

    /// <summary>
    /// Defaults to -1 for descriptors the builder has not filled in.
    /// </summary>
    public long ParameterElementId { get; set; } = -1L;

    public long? BuiltInParameterId { get; set; }

    public string SharedParameterGuid { get; set; } = string.Empty;

    public string StorageTypeName { get; set; } = string.Empty;

    public string ValueSourceUsed { get; set; } = string.Empty;

    public string FieldTypeName { get; set; } = string.Empty;

    public bool HasSchedulableField { get; set; }

    public bool IsHidden { get; set; }

    /// <summary>
    /// The builder sets this to true for every field, including those excluded from identity, so
    /// leaving the identity does not remove a field from visible comparison.
    /// </summary>
    public bool IsIncludedInVisibleComparison { get; set; } = true;

    public bool IsIncludedInIdentity { get; set; }

    /// <summary>
    /// The default marks a descriptor as unusable for identity until a classification is assigned.
    /// </summary>
    public ScheduleIdentityFieldClassification Classification { get; set; } = ScheduleIdentityFieldClassification.UnsupportedIdentityField;

    public ScheduleIdentityFieldExclusionReason ExclusionReason { get; set; } = ScheduleIdentityFieldExclusionReason.None;

    public string SourceKind { get; set; } = "ScheduleField";

    public string SkipReason { get; set; } = string.Empty;
}

public sealed class DeliverSnapshotIdentityFieldMap
{
    public List<DeliverSnapshotIdentityFieldDescriptor> Fields { get; set; } = new List<DeliverSnapshotIdentityFieldDescriptor>();

    /// <summary>
    /// Builds a new filtered and sorted list on each access, skipping null entries, so changes to
    /// the returned list never reach Fields. OrderBy is stable, so fields with equal OrderIndex
    /// keep their insertion order.
    /// </summary>
    public IReadOnlyList<DeliverSnapshotIdentityFieldDescriptor> IncludedFields
    {
        get
        {
            return Fields
                .Where(f => f != null && f.IsIncludedInIdentity)
                .OrderBy(f => f.OrderIndex)
                .ToList();
        }
    }
}

public sealed class DeliverSnapshotIdentityFieldMapBuilder
{
    public DeliverSnapshotIdentityFieldMap Build(ViewSchedule? schedule)
    {
        var map = new DeliverSnapshotIdentityFieldMap();
        // A null schedule, or one with no definition, yields an empty map rather than null.
        if (schedule?.Definition == null)
        {
            return map;
        }

        // Hidden and virtual fields are requested so that every field appears in the map; virtual
        // ones are filtered out later by classification.
        var options = new ScheduleExtractionOptions
        {
            IncludeHiddenFields = true,
            IncludeVirtualFields = true,
            ForSnapshotIdentity = true
        };

        var result = ScheduleElementFieldExtractionService.ExtractUsingFlowLogic(schedule, options);
        // A null extraction result is treated as having no fields.
        foreach (var descriptor in result?.Fields ?? new List<ScheduleResolvedFieldDescriptor>())
        {
            var decision = ClassifyFieldForIdentity(descriptor);
            var classification = decision.Classification;
            var exclusionReason = decision.Reason;
            var skipReason = decision.Reason2;
            // Only ResolvableIdentityField counts; virtual and unsupported fields are both
            // excluded.
            var isIncludedInIdentity = classification == ScheduleIdentityFieldClassification.ResolvableIdentityField;
            var sourceKind = isIncludedInIdentity ? "ScheduleField" : "ExcludedFromIdentity";

            var identityField = new DeliverSnapshotIdentityFieldDescriptor
            {
                OrderIndex = descriptor.OrderIndex,
                FieldId = descriptor.FieldId,
                ParameterId = descriptor.ParameterId,
                ParameterElementId = descriptor.ParameterElementId,
                BuiltInParameterId = descriptor.BuiltInParameterId,
                SharedParameterGuid = descriptor.SharedParameterGuid,
                DisplayHeaderText = descriptor.Heading,
                RealFieldName = descriptor.Name,
                SchedulableFieldName = descriptor.Name,
                FieldName = string.IsNullOrWhiteSpace(descriptor.Name) ? descriptor.Heading : descriptor.Name,
                StorageTypeName = descriptor.StorageTypeName,
                ValueSourceUsed = isIncludedInIdentity ? "ResolvableParameterIdentity" : "ExcludedField",
                FieldTypeName = descriptor.FieldTypeName,
                HasSchedulableField = descriptor.ParameterId != null && descriptor.ParameterId != ElementId.InvalidElementId,
                IsHidden = descriptor.IsHidden,
                IsIncludedInVisibleComparison = true,
                IsIncludedInIdentity = isIncludedInIdentity,
                Classification = classification,
                ExclusionReason = exclusionReason,
                SourceKind = sourceKind,
                SkipReason = skipReason
            };

            map.Fields.Add(identityField);
            if (!isIncludedInIdentity)
            {
                Trace.TraceInformation(
                    $"Deliver identity field excluded: orderIndex={identityField.OrderIndex}, scheduleFieldId={identityField.FieldId}, displayHeader='{identityField.DisplayHeaderText}', realFieldName='{identityField.RealFieldName}', fieldType='{identityField.FieldTypeName}', isHidden={identityField.IsHidden}, exclusionReason='{identityField.ExclusionReason}', includedInVisibleExportComparison={identityField.IsIncludedInVisibleComparison}.");
            }
        }

        return map;
    }

    /// <summary>
    /// Checks run in order: null field, then virtual field, then parameter id. For a virtual field,
    /// the reason is chosen by a case-insensitive comparison of FieldTypeName with enum names; for
    /// example, "formula" yields FormulaField, and an unmatched type yields UnsupportedSource. The
    /// third tuple value is readable text stored as SkipReason.
    /// </summary>
    private static (ScheduleIdentityFieldClassification Classification, ScheduleIdentityFieldExclusionReason Reason, string Reason2) ClassifyFieldForIdentity(
        ScheduleResolvedFieldDescriptor? field)
    {
        if (field == null)
        {
            return (ScheduleIdentityFieldClassification.UnsupportedIdentityField, ScheduleIdentityFieldExclusionReason.UnsupportedSource, "Field is null.");
        }

        if (field.IsVirtualField)
        {
            if (string.Equals(field.FieldTypeName, ScheduleFieldType.CombinedParameter.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return (ScheduleIdentityFieldClassification.VirtualScheduleField, ScheduleIdentityFieldExclusionReason.CombinedParameter, "Combined/joint parameter field is virtual for identity.");
            }

            if (string.Equals(field.FieldTypeName, ScheduleFieldType.Formula.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return (ScheduleIdentityFieldClassification.VirtualScheduleField, ScheduleIdentityFieldExclusionReason.FormulaField, "Formula/calculated field is virtual for identity.");
            }

            if (string.Equals(field.FieldTypeName, ScheduleFieldType.Percentage.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return (ScheduleIdentityFieldClassification.VirtualScheduleField, ScheduleIdentityFieldExclusionReason.PercentageField, "Percentage field is virtual for identity.");
            }

            if (string.Equals(field.FieldTypeName, ScheduleFieldType.Count.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return (ScheduleIdentityFieldClassification.VirtualScheduleField, ScheduleIdentityFieldExclusionReason.CountField, "Count field is virtual for identity.");
            }

            return (ScheduleIdentityFieldClassification.VirtualScheduleField, ScheduleIdentityFieldExclusionReason.UnsupportedSource, "Field is virtual for identity.");
        }

        if (!HasResolvableParameterIdentity(field.ParameterId))
        {
            return (ScheduleIdentityFieldClassification.UnsupportedIdentityField, ScheduleIdentityFieldExclusionReason.NoResolvableParameterIdentity, "No resolvable BuiltIn/shared/project parameter identity was found.");
        }

        return (ScheduleIdentityFieldClassification.ResolvableIdentityField, ScheduleIdentityFieldExclusionReason.None, string.Empty);
    }

    /// <summary>
    /// Negative ids and positive ids both count as resolvable, so only null,
    /// ElementId.InvalidElementId and zero are rejected; for example, -5 and 12 return true, while
    /// 0 returns false.
    /// </summary>
    private static bool HasResolvableParameterIdentity(ElementId? parameterId)
    {
        if (parameterId == null || parameterId == ElementId.InvalidElementId)
        {
            return false;
        }

        if (parameterId.Value < 0L)
        {
            return true;
        }

        return parameterId.Value > 0L;
    }
}
