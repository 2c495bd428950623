/*
 * Turns cell values into comparable row identity text by normalizing whitespace. Values can be
 * joined into one key with the unit separator character, or turned into labelled name=value parts
 * paired with identity field descriptors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoRex.RibbonButtons.Deliver.Services;

public sealed class DeliverSnapshotIdentityKeyBuilder
{
    /// <summary>
    /// Unifies line endings, trims, and collapses runs of spaces, newlines and tabs into one space;
    /// for example, " a\r\n\tb  c " becomes "a b c", and null becomes empty.
    /// </summary>
    public string Normalize(string? value)
    {
        var text = (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        return string.Join(" ", text.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries));
    }

    public string BuildKey(IEnumerable<string?>? values)
    {
        return string.Join("\x1f", (values ?? Array.Empty<string?>()).Select(Normalize));
    }

    public List<string> BuildKeyParts(
        IReadOnlyList<DeliverSnapshotIdentityFieldDescriptor>? fields,
        IReadOnlyList<string?>? values)
    {
        var parts = new List<string>();
        // Only pairs up to the shorter list are used, so extra fields or values are dropped.
        var count = Math.Min(fields?.Count ?? 0, values?.Count ?? 0);
        for (var index = 0; index < count; index++)
        {
            var field = fields[index];
            var value = Normalize(values[index]);
            var fieldName = string.IsNullOrWhiteSpace(field?.RealFieldName) ? (string.IsNullOrWhiteSpace(field?.FieldName) ? $"Field_{index}" : field.FieldName) : field.RealFieldName;
            // A FieldId of 0 or more takes precedence over the name; for example, FieldId 7 with
            // value "x" gives "FieldId:7=x". A null field falls back to "Field_{index}".
            var stableName = field?.FieldId >= 0 ? $"FieldId:{field.FieldId}" : fieldName;
            parts.Add($"{stableName}={value}");
        }

        return parts;
    }
}
