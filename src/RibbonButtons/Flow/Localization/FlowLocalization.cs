using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.Localization
{
    /// <summary>
    /// Centralized localization loader and accessor.
    /// Loads English as base, then merges locale-specific overrides.
    /// </summary>
    public sealed class FlowLocalization
    {
        private readonly Dictionary<string, string> _texts;
        private readonly FlowLocale _loadedLocale;

        private FlowLocalization(Dictionary<string, string> texts, FlowLocale loadedLocale)
        {
            _texts = texts;
            _loadedLocale = loadedLocale;
        }

        /// <summary>
        /// Loads localization for the given locale.
        /// Always loads English first, then applies overrides from the locale-specific file.
        /// Results are memoised per locale for the lifetime of the process.
        /// </summary>
        public static FlowLocalization Load(FlowLocale locale)
        {
            // Return cached instance when already loaded for this locale
            if (_cache.TryGetValue(locale, out var cached))
                return cached;

            // Resource files are read from the add-in's assembly folder, falling back to the app
            // domain base directory.
            string basePath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                ?? AppDomain.CurrentDomain.BaseDirectory,
                "RibbonButtons", "Flow", "Localization"
            );

            // Keys are matched case-insensitively; a later file overwrites an earlier value for
            // the same key.
            var mergedTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Step 1: Load English as fallback base
            string englishPath = Path.Combine(basePath, "flow.en.json");
            // When the English file is missing, loading continues, and T returns the caller's
            // fallback for keys that are not found.
            if (!MergeFromFile(mergedTexts, englishPath))
            {
                ArcLogger.Error("Flow: English localization file not found: " + englishPath);
                // Return empty localization with key fallback behavior
            }

            // Step 2: Load locale-specific overrides
            if (locale != FlowLocale.English)
            {
                string suffix = FlowLocaleResolver.ToFileSuffix(locale);
                string localePath = Path.Combine(basePath, $"flow.{suffix}.json");
                if (!MergeFromFile(mergedTexts, localePath))
                {
                    ArcLogger.Warn($"Flow: Locale-specific file not found: {localePath}. Using English fallback.");
                }
            }

            ArcLogger.Action($"Flow: Loaded localization for {locale}");
            var loc = new FlowLocalization(mergedTexts, locale);
            // A locale is cached even if its files were missing, so adding them later has no
            // effect until the process restarts.
            _cache[locale] = loc; // memoise
            return loc;
        }

        /// <summary>
        /// Gets the loaded locale for diagnostics.
        /// </summary>
        public FlowLocale LoadedLocale => _loadedLocale;

        /// <summary>
        /// Gets localized string by key.
        /// Returns fallback if key is missing.
        /// </summary>
        public string T(string key, string fallback = "")
        {
            // Blank translated values are also treated as missing, so the caller's fallback is
            // used instead.
            if (string.IsNullOrWhiteSpace(key))
                return fallback;

            if (_texts.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;

            // Missing key: return fallback
            return fallback;
        }

        // -------------------- FILE LOADING --------------------

        private static bool MergeFromFile(Dictionary<string, string> target, string path)
        {
            if (!File.Exists(path))
                return false;

            try
            {
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    ArcLogger.Warn($"Flow: Localization file is empty: {path}");
                    return false;
                }

                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    ArcLogger.Warn($"Flow: Localization file has invalid JSON root (expected object): {path}");
                    return false;
                }

                int importedCount = 0;
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    string key = property.Name;

                    // Only flat string values are imported
                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        string value = property.Value.GetString() ?? string.Empty;
                        target[key] = value;
                        importedCount++;
                    }
                }

                ArcLogger.Action($"Flow: Loaded {importedCount} strings from {Path.GetFileName(path)}");
                // Returns true even if no strings were imported.
                return true;
            }
            catch (JsonException ex)
            {
                ArcLogger.Error($"Flow: Failed to parse localization JSON: {path}", ex);
                return false;
            }
            catch (IOException ex)
            {
                ArcLogger.Error($"Flow: Failed to read localization file: {path}", ex);
                return false;
            }
        }

        // -------------------- LOCALE CACHE --------------------

        private static readonly Dictionary<FlowLocale, FlowLocalization> _cache
            = new Dictionary<FlowLocale, FlowLocalization>();
    }
}
