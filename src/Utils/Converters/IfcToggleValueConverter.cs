/*
 * Parses and labels a three-state IFC toggle stored as 0 (Default), 1 (Yes) or 2 (No). TryParse
 * accepts a bare number, text ending in "|number", or a name from the NameToValue table with or
 * without diacritics. ToInvariantLabel and InvariantOptions map the numbers back to the enum
 * member names.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlnoRex.Utils.Converters;

public static class IfcToggleValueConverter
{
    public const int DefaultValue = 0;
    public const int YesValue = 1;
    public const int NoValue = 2;

    private static readonly IReadOnlyList<(string Label, int EnumValue)> InvariantOptionsInternal =
    [
        (nameof(FlowParameterValues.IfcToggleOption.Default), DefaultValue),
        (nameof(FlowParameterValues.IfcToggleOption.Yes), YesValue),
        (nameof(FlowParameterValues.IfcToggleOption.No), NoValue)
    ];

    /// <summary>
    /// Keys are compared ignoring case. Lookups use text already passed through NormalizeKey, which
    /// strips diacritics and lowercases.
    /// </summary>
    private static readonly Dictionary<string, int> NameToValue = new(StringComparer.OrdinalIgnoreCase)
    {
        ["default"] = DefaultValue,
        ["vychozi"] = DefaultValue,
        ["výchozí"] = DefaultValue,
        ["yes"] = YesValue,
        ["ano"] = YesValue,
        ["true"] = YesValue,
        ["no"] = NoValue,
        ["ne"] = NoValue,
        ["false"] = NoValue
    };

    public static IReadOnlyList<(string Label, int EnumValue)> InvariantOptions => InvariantOptionsInternal;

    public static string ToInvariantLabel(int value)
    {
        // Any value other than 1 or 2 falls to the Default label, so 7 or -1 both become
        // "Default".
        return value switch
        {
            YesValue => nameof(FlowParameterValues.IfcToggleOption.Yes),
            NoValue => nameof(FlowParameterValues.IfcToggleOption.No),
            _ => nameof(FlowParameterValues.IfcToggleOption.Default)
        };
    }

    public static bool TryParse(string value, out int enumValue)
    {
        // Default is written before any check, so every false return leaves enumValue at 0.
        enumValue = DefaultValue;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string normalized = value.Trim();
        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) &&
            parsed is DefaultValue or YesValue or NoValue)
        {
            enumValue = parsed;
            return true;
        }

        // Handles text ending in "|number": "Ano | 1" splits into "Ano " and " 1", and the trimmed
        // last segment parses to 1.
        string[] segments = normalized.Split('|');
        if (segments.Length > 1 &&
            int.TryParse(segments[^1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) &&
            parsed is DefaultValue or YesValue or NoValue)
        {
            enumValue = parsed;
            return true;
        }

        // Last resort. "Výchozí" normalizes to "vychozi" and maps to 0. "3" fails all three steps
        // and returns false.
        string key = NormalizeKey(normalized);
        if (NameToValue.TryGetValue(key, out parsed))
        {
            enumValue = parsed;
            return true;
        }

        return false;
    }

    private static string NormalizeKey(string value)
    {
        // FormD splits an accented letter into a base letter plus a combining mark. Dropping
        // NonSpacingMark characters leaves the base letter, and FormC recomposes what remains.
        string normalized = value.Trim().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (char ch in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(ch));
        }

        return builder.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
}
