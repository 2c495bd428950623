using Autodesk.Revit.ApplicationServices;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Flow.Localization
{
    /// <summary>
    /// Resolves Flow locale from Revit language.
    /// </summary>
    public static class FlowLocaleResolver
    {
        /// <summary>
        /// Maps Revit LanguageType to FlowLocale.
        /// Falls back to English for unsupported languages.
        /// </summary>
        public static FlowLocale FromRevitLanguage(LanguageType language)
        {
            // Only Russian and Czech have their own translations; every other language ends up in
            // English.
            if (language == LanguageType.Russian) return FlowLocale.Russian;
            if (language == LanguageType.Czech) return FlowLocale.Czech;

            // English and any English variants → English
            if (language.ToString().StartsWith("English", System.StringComparison.OrdinalIgnoreCase))
                return FlowLocale.English;

            ArcLogger.Warn($"Flow: Revit language '{language}' is not explicitly supported. Falling back to English.");
            return FlowLocale.English;
        }

        /// <summary>
        /// Returns the file suffix for localization resources.
        /// </summary>
        public static string ToFileSuffix(FlowLocale locale)
        {
            switch (locale)
            {
                case FlowLocale.Russian:
                    return "ru";
                case FlowLocale.Czech:
                    // This suffix must match the name of the Czech resource file, flow.cz.json.
                    return "cz";
                default:
                    return "en";
            }
        }
    }
}
