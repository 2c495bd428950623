/*
 * Tallies how identity resolution went for a set of export snapshot rows: it counts the rows
 * resolved by each of four named methods, counts the unresolved rows, and groups the unresolved
 * ones into family, type and reason buckets for reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using ClosedXML.Excel;
using Autodesk.Revit.UI;
using System.Security.Principal;
using System.Security.Cryptography;
using AlnoRex.RibbonButtons.Deliver.Commands;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    public sealed partial class DLVRRowElementPairingService
    {
        /// <summary>
        /// A row that has an identity but whose method matches none of the four constants falls
        /// into no Resolved count, so the counts need not add up to DataRows.
        /// </summary>
        private static DLVRIdentityResolutionStats BuildStats(
            IEnumerable<DLVRExportSnapshotRow> dataRows,
            IdentityColumnLayout originalLayout)
        {
            // A null source counts as empty and null rows are dropped, so DataRows counts only
            // real rows; the list is built once because the source is counted six times below.
            List<DLVRExportSnapshotRow> rows = (dataRows ?? Enumerable.Empty<DLVRExportSnapshotRow>())
                .Where(row => row != null)
                .ToList();

            // Reason is part of the group key, so one family and type with two reasons gives two
            // buckets. Buckets sort by size and then by family and type, so counts 2, 5 and 2 list
            // the 5 first.
            return new DLVRIdentityResolutionStats
            {
                DataRows = rows.Count,
                ResolvedByDirect = rows.Count(row => HasIdentity(row) && string.Equals(row.IdentityResolutionMethod, DirectMethod, StringComparison.Ordinal)),
                ResolvedByFieldComparison = rows.Count(row => HasIdentity(row) && string.Equals(row.IdentityResolutionMethod, FieldComparisonMethod, StringComparison.Ordinal)),
                ResolvedByTempSchedule = rows.Count(row => HasIdentity(row) && string.Equals(row.IdentityResolutionMethod, TempScheduleMethod, StringComparison.Ordinal)),
                ResolvedByFlowOrderFallback = rows.Count(row => HasIdentity(row) && string.Equals(row.IdentityResolutionMethod, FlowOrderFallbackMethod, StringComparison.Ordinal)),
                Unresolved = rows.Count(row => !HasIdentity(row)),
                UnresolvedByFamilyType = rows.Where(row => !HasIdentity(row))
                    .GroupBy(row => new
                    {
                        Family = ExtractIdentityValue(row, originalLayout.FamilyIndex),
                        Type = ExtractIdentityValue(row, originalLayout.TypeIndex),
                        Reason = row.IdentityResolutionReason ?? string.Empty
                    })
                    .OrderByDescending(group => group.Count())
                    .ThenBy(group => group.Key.Family ?? string.Empty, StringComparer.Ordinal)
                    .ThenBy(group => group.Key.Type ?? string.Empty, StringComparer.Ordinal)
                    .Select(group => new DLVRIdentityUnresolvedBucket
                    {
                        Family = group.Key.Family ?? string.Empty,
                        Type = group.Key.Type ?? string.Empty,
                        Count = group.Count(),
                        Reason = group.Key.Reason ?? string.Empty
                    })
                    .ToList()
            };
        }
    }
}
