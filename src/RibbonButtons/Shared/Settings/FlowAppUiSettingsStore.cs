/*
 * Two implementations of the UI settings store for language and theme. FlowAppUiSettingsStore
 * reads and writes through the Flow settings, translating between Flow's locale and theme enums
 * and the shared ones. JsonAppUiSettingsStore keeps its own small JSON file, loading it once when
 * constructed and rewriting it on each save. In both, a missing language stays null and a missing
 * theme reads as Auto.
 */
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.Utils;
using Autodesk.Revit.DB;
using System;
using System.Linq;

namespace AlnoRex.RibbonButtons.Shared.Settings
{
    /// <summary>
    /// Persists UI language and theme mode in the same AlnoRex Flow settings file used by Flow.
    /// </summary>
    public sealed class FlowAppUiSettingsStore : IAppUiSettingsStore
    {
        /// <summary>
        /// Reads the shared UI language from the Flow settings store.
        /// </summary>
        public AlnoRexLocale? GetLanguage()
        {
            var flowLanguage = FlowSettingsStore.GetLanguage();
            // A null Flow language stays null instead of being mapped, so "no language chosen"
            // survives the translation.
            return flowLanguage.HasValue ? ToSharedLocale(flowLanguage.Value) : (AlnoRexLocale?)null;
        }

        /// <summary>
        /// Reads the shared theme mode from the Flow settings store.
        /// </summary>
        public AlnoRexThemeMode GetThemeMode()
        {
            return ToSharedTheme(FlowSettingsStore.GetThemeMode());
        }

        /// <summary>
        /// Saves the shared UI language and theme mode to the Flow settings store.
        /// </summary>
        public void SaveLanguageAndTheme(AlnoRexLocale? language, AlnoRexThemeMode themeMode)
        {
            // Values are stored as Flow enum names, and a null language clears the stored one.
            // Both assignments reach the file only through the Save call that follows them.
            AlnoRex.Utils.FlowSettings.Instance.Language = language.HasValue ? ToFlowLocale(language.Value).ToString() : null;
            AlnoRex.Utils.FlowSettings.Instance.ThemeMode = ToFlowTheme(themeMode).ToString();
            AlnoRex.Utils.FlowSettings.Instance.Save();
        }

        /// <summary>
        /// Each of the four mappings below falls back on its default case, so unknown locales
        /// become Czech and unknown themes become Auto. A conversion between the two enum sets
        /// therefore never throws.
        /// </summary>
        public static AlnoRexLocale ToSharedLocale(FlowLocale locale)
        {
            switch (locale)
            {
                case FlowLocale.Russian:
                    return AlnoRexLocale.Russian;
                case FlowLocale.English:
                    return AlnoRexLocale.English;
                default:
                    return AlnoRexLocale.Czech;
            }
        }

        public static FlowLocale ToFlowLocale(AlnoRexLocale locale)
        {
            switch (locale)
            {
                case AlnoRexLocale.Russian:
                    return FlowLocale.Russian;
                case AlnoRexLocale.English:
                    return FlowLocale.English;
                default:
                    return FlowLocale.Czech;
            }
        }

        public static AlnoRexThemeMode ToSharedTheme(FlowThemeMode mode)
        {
            switch (mode)
            {
                case FlowThemeMode.Dark:
                    return AlnoRexThemeMode.Dark;
                case FlowThemeMode.Light:
                    return AlnoRexThemeMode.Light;
                default:
                    return AlnoRexThemeMode.Auto;
            }
        }

        public static FlowThemeMode ToFlowTheme(AlnoRexThemeMode mode)
        {
            switch (mode)
            {
                case AlnoRexThemeMode.Dark:
                    return FlowThemeMode.Dark;
                case AlnoRexThemeMode.Light:
                    return FlowThemeMode.Light;
                default:
                    return FlowThemeMode.Auto;
            }
        }
    }

    /// <summary>
    /// IAppUiSettingsStore implementation backed by a JSON file.
    /// </summary>
    public sealed class JsonAppUiSettingsStore : IAppUiSettingsStore
    {
        private readonly string _settingsFile;
        private AppUiSettingsData _data;

        /// <summary>
        /// Settings are read once here, so later changes to the file made elsewhere are not seen by
        /// this instance.
        /// </summary>
        public JsonAppUiSettingsStore(string settingsFile)
        {
            _settingsFile = settingsFile;
            _data = Load();
        }

        public AlnoRexLocale? GetLanguage()
        {
            // Enum.TryParse is case-sensitive here, so a null, empty or differently cased value
            // gives no language.
            if (Enum.TryParse<AlnoRexLocale>(_data?.Language, out var lang))
                return lang;
            return null;
        }

        public AlnoRexThemeMode GetThemeMode()
        {
            // Any value that does not parse falls back to Auto, which matches the Flow-backed
            // store's default.
            if (Enum.TryParse<AlnoRexThemeMode>(_data?.ThemeMode, out var mode))
                return mode;
            return AlnoRexThemeMode.Auto;
        }

        public void SaveLanguageAndTheme(AlnoRexLocale? language, AlnoRexThemeMode themeMode)
        {
            // Recreates the data object if it is null before updating it, so the assignments below
            // always have an object to write to.
            _data = _data ?? new AppUiSettingsData();
            _data.Language = language?.ToString();
            _data.ThemeMode = themeMode.ToString();
            Save();
        }

        private AppUiSettingsData Load()
        {
            // A missing file, unreadable text or invalid JSON all yield empty settings. A JSON
            // literal null becomes empty settings through the ?? fallback.
            try
            {
                if (System.IO.File.Exists(_settingsFile))
                {
                    var json = System.IO.File.ReadAllText(_settingsFile);
                    return System.Text.Json.JsonSerializer.Deserialize<AppUiSettingsData>(json)
                        ?? new AppUiSettingsData();
                }
            }
            catch { }
            return new AppUiSettingsData();
        }

        private void Save()
        {
            try
            {
                // The directory is created before writing, so the first save works even when the
                // folder does not exist yet. Any I/O or serialization error is swallowed, and the
                // in-memory values stay in effect for this instance.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_settingsFile));
                var json = System.Text.Json.JsonSerializer.Serialize(_data, new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
                System.IO.File.WriteAllText(_settingsFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Serialized with default System.Text.Json naming, so the file's keys are Language and
        /// ThemeMode, both holding enum names as text.
        /// </summary>
        private sealed class AppUiSettingsData
        {
            public string Language { get; set; }
            public string ThemeMode { get; set; }
        }
    }
}
