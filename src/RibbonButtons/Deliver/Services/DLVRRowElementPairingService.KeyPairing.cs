/*
 * Turns exported temp-schedule data rows into identity rows, pairs those rows with candidate
 * elements by string keys, and records diagnostics when pairing fails or needs tracing.
 * BuildTempRows projects each data row's visible cells into identity values, signatures, hashes
 * and four composite keys. PairTempRowsByKey then matches unresolved rows to unmatched candidates
 * whose key is ordinally equal, and flags each paired candidate as matched so later pairing calls
 * skip it. The diagnostic helpers write to DLVRLogService and append to a row's
 * CandidateResolutionTrace, which keeps that row's history.
 */
using System.Globalization;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services;

public sealed partial class DLVRRowElementPairingService
{
    /// <summary>
    /// Dumps one sample row against one sample candidate. It lists the field map, the keys of the
    /// row and element dictionaries, and for each mapped field whether each dictionary holds it.
    /// The existence flags tell a missing key apart from a key whose raw value is empty, because
    /// both print as an empty value.
    /// </summary>
    private static void EmitFirstComparableLookupDiagnostic(
        IList<TempIdentityRow>? tempRows,
        IList<CandidateElementInfo>? candidateElements,
        IReadOnlyList<DLVRComparableFieldIdentity>? orderedFieldMap)
    {
        // Null items are skipped and the lowest RowIndex is taken, so the sample does not depend
        // on list order; the candidate likewise is the one with the lowest ElementIdInteger.
        TempIdentityRow? row = tempRows?
            .Where(item => item != null)
            .OrderBy(item => item.RowIndex)
            .FirstOrDefault();
        CandidateElementInfo? candidate = candidateElements?
            .Where(item => item != null)
            .OrderBy(item => item.ElementIdInteger)
            .FirstOrDefault();
        // Nothing is logged when either list is null, empty or holds only nulls.
        if (row == null || candidate == null)
        {
            return;
        }

        DLVRRowComparableIdentity rowIdentity = BuildRowComparableIdentity(row, orderedFieldMap);
        DLVRElementComparableIdentity elementIdentity = BuildElementComparableIdentity(candidate, orderedFieldMap);

        System.Text.StringBuilder sb = new();
        sb.AppendLine($"ComparableFieldLookupDiagnostic: rowIndex={row.RowIndex}, elementId={candidate.ElementIdInteger}");
        sb.AppendLine("Comparable fields:");
        sb.AppendLine("FieldKey | FieldId | OrderIndex | Heading");
        // The logged OrderIndex is the field's position in orderedFieldMap, counted here, not a
        // value stored on the field.
        int orderIndex = 0;
        foreach (DLVRComparableFieldIdentity field in orderedFieldMap ?? Array.Empty<DLVRComparableFieldIdentity>())
        {
            sb.AppendLine($"{field.FieldIdentity} | {field.ScheduleFieldId} | {orderIndex} | {field.DisplayName ?? string.Empty}");
            orderIndex += 1;
        }

        sb.AppendLine("Temp row dictionary:");
        sb.AppendLine("FieldKey | Value");
        // Keys are sorted ordinally so the dump has the same order on every run and under every
        // culture.
        foreach (KeyValuePair<string, DLVRComparableValue> kvp in rowIdentity.ValuesByFieldIdentity.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            sb.AppendLine($"{kvp.Key} | {kvp.Value?.RawValue ?? string.Empty}");
        }

        sb.AppendLine("Element dictionary:");
        sb.AppendLine("FieldKey | Value");
        foreach (KeyValuePair<string, DLVRComparableValue> kvp in elementIdentity.ValuesByFieldIdentity.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            sb.AppendLine($"{kvp.Key} | {kvp.Value?.RawValue ?? string.Empty}");
        }

        sb.AppendLine("Lookup result:");
        sb.AppendLine("FieldKey | RowValue | ElementValue | ExistsInRow | ExistsInElement");
        foreach (DLVRComparableFieldIdentity field in orderedFieldMap ?? Array.Empty<DLVRComparableFieldIdentity>())
        {
            bool existsInRow = rowIdentity.ValuesByFieldIdentity.TryGetValue(field.FieldIdentity, out DLVRComparableValue? rowValue);
            bool existsInElement = elementIdentity.ValuesByFieldIdentity.TryGetValue(field.FieldIdentity, out DLVRComparableValue? elementValue);
            sb.AppendLine(
                $"{field.FieldIdentity} | {rowValue?.RawValue ?? string.Empty} | {elementValue?.RawValue ?? string.Empty} | {existsInRow} | {existsInElement}");
        }

        // AppendLine ends each line with Environment.NewLine, so this replacement folds the whole
        // dump onto one log line and one trace entry, e.g. "Lookup result:" followed by a newline
        // and "FieldKey" becomes "Lookup result: | FieldKey".
        string diagnostic = sb.ToString().Replace(Environment.NewLine, " | ");
        DLVRLogService.Info($"Deliver {diagnostic}");
        row.CandidateResolutionTrace.Add(diagnostic);
    }

    /// <summary>
    /// Reports that the comparable field map is empty. It logs a sample of the first temp row and
    /// the first candidate, with at most ten identity fields each, then likely causes and an abort
    /// notice. It only logs and does not stop anything itself.
    /// </summary>
    private static void EmitZeroComparableFieldsDiagnostics(
        IList<TempIdentityRow>? tempRows,
        IList<CandidateElementInfo>? candidateElements)
    {
        string diagnostic =
            "CRITICAL: ComparableFieldIdentity list is EMPTY - resolver cannot safely pair identities by field comparison.";

        DLVRLogService.Error($"Deliver {diagnostic}");

        if (tempRows != null && tempRows.Count > 0)
        {
            // Only the first item is sampled, not the lowest RowIndex; if that item is null, no
            // row sample is logged even when later items are non-null.
            TempIdentityRow? sampleRow = tempRows.First();
            if (sampleRow != null)
            {
                diagnostic =
                    $"TempRow diagnostics: rowIndex={sampleRow.RowIndex}, IdentityFieldValuesCount={sampleRow.IdentityFieldValues?.Count ?? 0}";

                if (sampleRow.IdentityFieldValues != null && sampleRow.IdentityFieldValues.Count > 0)
                {
                    // A null key prints as NULL and values are quoted, so an empty value shows as
                    // '' rather than vanishing.
                    string sampleFields = string.Join(
                        ", ",
                        sampleRow.IdentityFieldValues
                            .Select(f => $"{f.FieldKey ?? "NULL"}='{f.DisplayValue ?? string.Empty}'")
                            .Take(10));
                    diagnostic += $", sampleFields=[{sampleFields}]";
                }

                DLVRLogService.Error($"Deliver {diagnostic}");
            }
        }

        if (candidateElements != null && candidateElements.Count > 0)
        {
            CandidateElementInfo? sampleCandidate = candidateElements.First();
            if (sampleCandidate != null)
            {
                diagnostic =
                    $"CandidateElement diagnostics: elementId={sampleCandidate.ElementIdInteger}, IdentityFieldValuesCount={sampleCandidate.IdentityFieldValues?.Count ?? 0}";

                if (sampleCandidate.IdentityFieldValues != null && sampleCandidate.IdentityFieldValues.Count > 0)
                {
                    string sampleFields = string.Join(
                        ", ",
                        sampleCandidate.IdentityFieldValues
                            .Select(f => $"{f.FieldKey ?? "NULL"}='{f.DisplayValue ?? string.Empty}'")
                            .Take(10));
                    diagnostic += $", sampleFields=[{sampleFields}]";
                }

                DLVRLogService.Error($"Deliver {diagnostic}");
            }
        }

        DLVRLogService.Error(
            "Deliver Possible causes: (1) Temp schedule field definition not properly extracted, (2) Row/Element IdentityFieldValues not populated, (3) Injected helper fields (e.g., Rodina a typ) missing from field map, (4) Field identity keys inconsistent between temp rows and resolved elements.");
        DLVRLogService.Error("Deliver STRICT: comparable-field pairing is aborted because identity map is empty.");
    }

    /// <summary>
    /// Records why the evaluated candidate failed. The first field result with one of the five
    /// mismatch kinds, in FieldResults order, fills the row's mismatch fields and gets a summary
    /// trace line. After that, every field result, decisive or not, is traced.
    /// </summary>
    private static void CaptureBestCandidateFieldDiagnostics(TempIdentityRow row, DLVRCandidateMatchEvaluation evaluation)
    {
        if (row == null || evaluation == null)
        {
            return;
        }

        // Match kinds outside these five are not treated as decisive, so they can never be chosen
        // as the first mismatch.
        DLVRFieldValueMatchResult? firstDecisiveMismatch = evaluation.FieldResults.FirstOrDefault(result =>
            result.MatchKind == DLVRFieldValueMatchKind.TextMismatch
            || result.MatchKind == DLVRFieldValueMatchKind.NumericMismatch
            || result.MatchKind == DLVRFieldValueMatchKind.EmptyMismatch
            || result.MatchKind == DLVRFieldValueMatchKind.MissingFieldOnElement
            || result.MatchKind == DLVRFieldValueMatchKind.MissingFieldOnRow);

        if (firstDecisiveMismatch != null)
        {
            (int scheduleFieldId, string fieldKey) = ParseFieldToken(firstDecisiveMismatch.FieldIdentity);
            row.FirstMismatchFieldName = string.IsNullOrWhiteSpace(fieldKey)
                ? firstDecisiveMismatch.FieldIdentity
                : fieldKey;
            // Null values are stored as empty strings.
            row.RowValue = firstDecisiveMismatch.RowRawValue ?? string.Empty;
            row.CandidateValue = firstDecisiveMismatch.ElementRawValue ?? string.Empty;
            row.NormalizedRowValue = firstDecisiveMismatch.RowNormalizedValue ?? string.Empty;
            row.NormalizedCandidateValue = firstDecisiveMismatch.ElementNormalizedValue ?? string.Empty;
            row.CandidateResolutionTrace.Add(
                $"IdentityFieldMismatch: scheduleFieldId={scheduleFieldId}, fieldIdentity='{firstDecisiveMismatch.FieldIdentity}', rowRaw='{firstDecisiveMismatch.RowRawValue}', elementRaw='{firstDecisiveMismatch.ElementRawValue}', rowNormalized='{firstDecisiveMismatch.RowNormalizedValue}', elementNormalized='{firstDecisiveMismatch.ElementNormalizedValue}', matchKind='{firstDecisiveMismatch.MatchKind}', reason='{firstDecisiveMismatch.Reason}'.");
        }

        foreach (DLVRFieldValueMatchResult result in evaluation.FieldResults)
        {
            // "G17" with the invariant culture writes the confidence double with enough digits to
            // round-trip and with a '.' decimal separator whatever the thread culture.
            row.CandidateResolutionTrace.Add(
                $"FieldMatchResult: fieldIdentity='{result.FieldIdentity}', matchKind='{result.MatchKind}', confidence={result.Confidence.ToString("G17", CultureInfo.InvariantCulture)}, rowRaw='{result.RowRawValue}', elementRaw='{result.ElementRawValue}', rowNormalized='{result.RowNormalizedValue}', elementNormalized='{result.ElementNormalizedValue}', reason='{result.Reason}'.");
        }
    }

    /// <summary>
    /// Pairs rows and candidates that share a non-blank key. Rows that are already resolved and
    /// candidates that are already matched are left out. Within a key, rows in RowIndex order are
    /// paired with candidates in ElementIdInteger order. For example, with three rows and two
    /// candidates and requireExactCount false, the two lowest rows get the two lowest ids and the
    /// third row is unresolved with mismatchReason. Surplus candidates stay unmatched for later
    /// passes.
    /// </summary>
    private static void PairTempRowsByKey(
        IList<TempIdentityRow> tempRows,
        IList<CandidateElementInfo> candidateElements,
        Func<TempIdentityRow, string> rowKeySelector,
        Func<CandidateElementInfo, string> candidateKeySelector,
        string resolvedReason,
        bool requireExactCount,
        string mismatchReason)
    {
        // Rows whose key is null or whitespace are dropped here and are left untouched, so a later
        // pass with another key selector can still resolve them.
        IEnumerable<IGrouping<string, TempIdentityRow>> rowBuckets = tempRows
            .Where(item => !item.IsResolved)
            .Select(item => new KeyValuePair<string, TempIdentityRow>(rowKeySelector(item), item))
            .Where(item => !string.IsNullOrWhiteSpace(item.Key))
            .GroupBy(item => item.Key, item => item.Value, StringComparer.Ordinal);

        foreach (IGrouping<string, TempIdentityRow> rowBucket in rowBuckets)
        {
            List<TempIdentityRow> rows = rowBucket.OrderBy(item => item.RowIndex).ToList();
            // The IsMatched filter excludes candidates claimed by earlier pairing passes.
            List<CandidateElementInfo> matches = candidateElements
                .Where(item => !item.IsMatched)
                .Where(item => string.Equals(candidateKeySelector(item), rowBucket.Key, StringComparison.Ordinal))
                .OrderBy(item => item.ElementIdInteger)
                .ToList();

            if (matches.Count == 0)
            {
                foreach (TempIdentityRow? row in rows)
                {
                    // These samples come from any unmatched candidate regardless of key, so the
                    // trace shows which keys existed when none fitted.
                    row.CandidateKeySamples = candidateElements
                        .Where(item => !item.IsMatched)
                        .Take(5)
                        .Select(item => candidateKeySelector(item) ?? string.Empty)
                        .ToList();
                    MarkUnresolved(row, UnresolvedNoCandidateReason, 0, rows.Count);
                }

                continue;
            }

            // For example, two rows sharing a key with three matching candidates pair nothing when
            // exact counts are required; each row instead records its first mismatch against the
            // lowest-id candidate.
            if (requireExactCount && matches.Count != rows.Count)
            {
                foreach (TempIdentityRow? row in rows)
                {
                    row.CandidateKeySamples = matches.Take(5).Select(item => candidateKeySelector(item) ?? string.Empty).ToList();
                    CaptureFirstMismatch(row, matches[0]);
                    MarkUnresolved(row, mismatchReason, matches.Count, rows.Count);
                }

                continue;
            }

            // Pairing stops at the shorter list; candidates beyond pairCount keep IsMatched false.
            int pairCount = Math.Min(rows.Count, matches.Count);
            for (int i = 0; i < pairCount; i++)
            {
                TempIdentityRow row = rows[i];
                CandidateElementInfo candidate = matches[i];
                AssignResolvedIdentity(row, candidate, resolvedReason, matches.Count, rows.Count);
                candidate.IsMatched = true;
            }

            // Rows left over after pairing are unresolved with mismatchReason and both counts.
            for (int i = pairCount; i < rows.Count; i++)
            {
                MarkUnresolved(rows[i], mismatchReason, matches.Count, rows.Count);
            }
        }
    }

    /// <summary>
    /// Builds one TempIdentityRow per data row of the raw snapshot. Null rows and non-Data rows are
    /// skipped. Typed identity values come from the layout's identity projection, and Mark,
    /// TypeMark, Family, Type and ElementId are read from their layout cell indices. The composite
    /// keys are added once every row exists.
    /// </summary>
    private static List<TempIdentityRow> BuildTempRows(
        IList<DLVRExportSnapshotRow>? tempRowsRaw,
        IReadOnlyList<DLVRSemanticRowData>? tempOriginalSemanticRows,
        TempScheduleLayout tempLayout,
        Document? document)
    {
        DeliverSnapshotIdentityKeyBuilder keyBuilder = new();
        List<TempIdentityRow> rows = [];

        // A null raw list gives zero iterations and an empty result.
        for (int sourceIndex = 0; sourceIndex < (tempRowsRaw?.Count ?? 0); sourceIndex++)
        {
            DLVRExportSnapshotRow? row = tempRowsRaw![sourceIndex];
            if (row == null || row.RowKind != DLVRExportSnapshotRowKind.Data)
            {
                continue;
            }

            // The semantic row is looked up by the same raw index, skipped rows included, so the
            // semantic list must line up with the raw list. An index past its end yields an empty
            // key.
            string semanticKey = sourceIndex < (tempOriginalSemanticRows?.Count ?? 0)
                ? tempOriginalSemanticRows![sourceIndex]?.Key ?? string.Empty
                : string.Empty;

            List<string> originalVisibleValues = ProjectValues(row.VisibleCellTexts!, tempLayout.OriginalVisibleProjectionIndices).ToList();
            List<string> identityValues = ProjectValues(row.VisibleCellTexts!, tempLayout.IdentityProjectionIndices).ToList();

            List<IdentityFieldValue> typedIdentityValues = BuildScheduleIdentityFieldValues(
                identityValues,
                tempLayout.ComparableFields,
                tempLayout.IdentityFieldsInOrder,
                document);

            List<string> typedIdentityDisplayValues = typedIdentityValues
                .Select(BuildComparableToken)
                .ToList();

            // Joining with U+001F keeps cell boundaries in the hash input, e.g. ["ab","c"] and
            // ["a","bc"] join to different strings.
            string originalBodyHash = DLVRScheduleBodyReader.Hash(string.Join("\u001F", originalVisibleValues));
            string rowSignature = BuildRowSignature(typedIdentityDisplayValues);

            List<string> keyParts = keyBuilder.BuildKeyParts(tempLayout.IdentityFieldsInOrder, typedIdentityDisplayValues);
            string familyAndTypeValue = GetAt(row.VisibleCellTexts, tempLayout.FamilyAndTypeIndex);
            // If the layout's family-and-type cell is blank, the value is taken from the injected
            // comparable field inside the identity values. The position is bounds-checked because
            // a negative result means there is no such field.
            if (string.IsNullOrWhiteSpace(familyAndTypeValue))
            {
                int injectedComparableIndex = FindInjectedFamilyAndTypeComparableIndex(tempLayout.IdentityFieldsInOrder);
                if (injectedComparableIndex >= 0 && injectedComparableIndex < identityValues.Count)
                {
                    familyAndTypeValue = identityValues[injectedComparableIndex] ?? string.Empty;
                }
            }

            string familyValue = GetAt(row.VisibleCellTexts, tempLayout.FamilyIndex);
            string typeValue = GetAt(row.VisibleCellTexts, tempLayout.TypeIndex);

            // The row is still added when no family-and-type value is found; only a warning
            // decision is recorded.
            if (string.IsNullOrWhiteSpace(familyAndTypeValue))
            {
                AddIdentityDecision(row, $"Stage 1 warning: injected FamilyAndType mapping is missing for temp row {row.RowIndex}.");
            }

            // OriginalDuplicateBucketKey joins the semantic-key hash and the body hash, so two
            // rows share a bucket only when both parts are equal.
            rows.Add(new TempIdentityRow
            {
                RowIndex = row.RowIndex,
                OriginalVisibleSignature = BuildRowSignature(originalVisibleValues),
                OriginalSemanticKey = semanticKey,
                OriginalDuplicateBucketKey = DLVRScheduleBodyReader.Hash(semanticKey ?? string.Empty) + "|" + originalBodyHash,
                FamilyAndType = familyAndTypeValue,
                Family = familyValue,
                Type = typeValue,
                Mark = GetAt(row.VisibleCellTexts, tempLayout.MarkIndex),
                TypeMark = GetAt(row.VisibleCellTexts, tempLayout.TypeMarkIndex),
                ElementIdInteger = ParseNullableInt(GetAt(row.VisibleCellTexts, tempLayout.ElementIdIndex)),
                FullComparableSignature = rowSignature,
                IdentityDisplayValues = identityValues,
                IdentityFieldValues = typedIdentityValues,
                FullComparableKeyParts = keyParts,
                ResolutionReason = TempScheduleSemanticReason
            });
        }

        // The four keys go from most to least specific: CompositeKey uses Mark and TypeMark,
        // SecondaryKey only Mark, TertiaryKey only TypeMark, and WeakKey neither, passing null in
        // their place.
        foreach (TempIdentityRow row in rows)
        {
            row.CompositeKey = BuildCompositeKey(row.FamilyAndType, row.Family, row.Type, row.Mark, row.TypeMark);
            row.SecondaryKey = BuildCompositeKey(row.FamilyAndType, row.Family, row.Type, row.Mark, null);
            row.TertiaryKey = BuildCompositeKey(row.FamilyAndType, row.Family, row.Type, null, row.TypeMark);
            row.WeakKey = BuildCompositeKey(row.FamilyAndType, row.Family, row.Type, null, null);
        }

        return rows;
    }
}
