/*
 * Builds per-app, per-locale string tables from JSON files beside the executing assembly and
 * caches each table in a static dictionary keyed by app id and locale. Load merges layers so later
 * files override earlier keys: the shared "alnorex" set, then "flow" from the Flow folder, then,
 * for any other app, its own set from the shared folder; within each layer English is read before
 * the requested locale. T looks keys up case-insensitively and returns the fallback for blank
 * keys, missing keys or blank values. Missing or unreadable files are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using AlnoRex.Utils;
using AlnoRex.RibbonButtons.Shared.Localization;

namespace AlnoRex.RibbonButtons.Shared.Localization
{
    public sealed class AlnoRexLocalization
    {
        /// <summary>
        /// Keys compare case-insensitively; entries live for the whole process, so JSON edited
        /// after a pair is cached is not reread.
        /// </summary>
        private static readonly Dictionary<string, AlnoRexLocalization> Cache =
            new Dictionary<string, AlnoRexLocalization>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, string> _texts;

        private AlnoRexLocalization(Dictionary<string, string> texts, AlnoRexLocale loadedLocale, string appId)
        {
            _texts = texts;
            LoadedLocale = loadedLocale;
            AppId = appId ?? string.Empty;
        }

        public AlnoRexLocale LoadedLocale { get; }
        public string AppId { get; }

        public static AlnoRexLocalization Load(AlnoRexLocale locale, string appId)
        {
            // A blank appId defaults to "flow"; for example " Foo " becomes "foo", giving cache
            // key "foo:Russian" for the Russian locale.
            string normalizedAppId = string.IsNullOrWhiteSpace(appId) ? "flow" : appId.Trim().ToLowerInvariant();
            string cacheKey = normalizedAppId + ":" + locale.ToString();
            if (Cache.TryGetValue(cacheKey, out AlnoRexLocalization cached))
            {
                return cached;
            }

            Dictionary<string, string> merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Falls back to the app domain base directory when the assembly location has no
            // directory part.
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                ?? AppDomain.CurrentDomain.BaseDirectory;
            string flowDir = Path.Combine(assemblyDir, "RibbonButtons", "Flow", "Localization");
            string sharedDir = Path.Combine(assemblyDir, "RibbonButtons", "Shared", "Localization");

            // Shared base first.
            MergeLocaleSet(merged, sharedDir, "alnorex", locale);
            // App-specific base.
            MergeLocaleSet(merged, flowDir, "flow", locale);
            // Current app override (if not Flow).
            if (!string.Equals(normalizedAppId, "flow", StringComparison.OrdinalIgnoreCase))
            {
                // Skipped for "flow", whose layer already comes from the Flow folder.
                MergeLocaleSet(merged, sharedDir, normalizedAppId, locale);
            }

            var loaded = new AlnoRexLocalization(merged, locale, normalizedAppId);
            Cache[cacheKey] = loaded;
            ArcLogger.Action($"AlnoRex UI: Loaded localization for {normalizedAppId}/{locale}");
            return loaded;
        }

        public string T(string key, string fallback = "")
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            return _texts.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : fallback;
        }

        private static void MergeLocaleSet(Dictionary<string, string> target, string dir, string prefix, AlnoRexLocale locale)
        {
            string englishPath = Path.Combine(dir, prefix + ".en.json");
            MergeFromFile(target, englishPath);

            // English is always merged first, so keys missing from the locale file keep their
            // English text.
            if (locale != AlnoRexLocale.English)
            {
                string localePath = Path.Combine(
                    dir,
                    prefix + "." + AlnoRexLocaleResolver.ToFileSuffix(locale) + ".json");
                MergeFromFile(target, localePath);
            }
        }

        private static bool MergeFromFile(Dictionary<string, string> target, string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                // The whole file is parsed before any key is copied, so a JSON error leaves target
                // unchanged.
                using var json = JsonDocument.Parse(File.ReadAllText(path));
                if (json.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                foreach (JsonProperty prop in json.RootElement.EnumerateObject())
                {
                    // Only top-level string values are copied; nested objects, numbers and arrays
                    // are ignored, and a null string becomes empty, which T treats as missing.
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        target[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    }
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                // Only IO, JSON and access errors are caught; they are logged and the file is
                // treated as absent.
                ArcLogger.Warn($"AlnoRex UI: Failed to load localization file '{path}': {ex.Message}");
                return false;
            }
        }
    }
}
