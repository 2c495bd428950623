/*
 * Maps a key and a value to an integer id through a two-level dictionary, comparing both levels
 * case-insensitively after trimming. Add fills the map, and lookups then go through TryGetId when
 * the exact key is known or TryGetIdByKeyPrefix when only the start of the key is known. Blank
 * keys or values are ignored by Add and make both lookups return false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using AlnoRex.Utils;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Enums;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    public sealed class FlowImportLookup
    {
        // Stores: key -> { value -> id }
        private readonly Dictionary<string, Dictionary<string, int>> _keyToValueMap =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

        public void Add(string key, string value, int id)
        {
            // A null, empty or whitespace-only key or value is dropped without error.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) 
                return;

            string cleanKey = key.Trim();
            string cleanValue = value.Trim();

            if (!_keyToValueMap.TryGetValue(cleanKey, out var mapping))
            {
                mapping = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                _keyToValueMap[cleanKey] = mapping;
            }

            // A repeated key and value pair overwrites the earlier id, so the last Add wins. This
            // also holds when the pair differs only in case or surrounding spaces.
            mapping[cleanValue] = id;
        }

        public bool TryGetId(string key, string value, out int id)
        {
            id = 0;
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) 
                return false;

            if (_keyToValueMap.TryGetValue(key.Trim(), out var mapping))
            {
                return mapping.TryGetValue(value.Trim(), out id);
            }
            return false;
        }

        // Fallback lookup by key prefix
        public bool TryGetIdByKeyPrefix(string keyPrefix, string value, out int id)
        {
            id = 0;
            if (string.IsNullOrWhiteSpace(keyPrefix) || string.IsNullOrWhiteSpace(value)) 
                return false;

            string cleanPrefix = keyPrefix.Trim();
            string cleanValue = value.Trim();

            // Checks keys in enumeration order and returns the id from the first key that starts
            // with the prefix and holds the value. For example, prefix "Wall" matches both "Walls"
            // and "wall-core", and whichever of them contains the value first decides the result.
            foreach (var kvp in _keyToValueMap)
            {
                if (kvp.Key.StartsWith(cleanPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    if (kvp.Value.TryGetValue(cleanValue, out id))
                        return true;
                }
            }
            return false;
        }
    }
}
