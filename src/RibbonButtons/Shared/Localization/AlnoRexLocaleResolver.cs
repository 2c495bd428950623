/*
 * Maps the Revit UI language to one of three AlnoRex locales (Russian, Czech, English), then turns
 * a locale into short codes for resource-file suffixes and knowledge-base lookups.
 */
using Autodesk.Revit.ApplicationServices;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Shared.Localization;

public static class AlnoRexLocaleResolver
{
    public static AlnoRexLocale FromRevitLanguage(LanguageType language)
    {
        if (language == LanguageType.Russian)
        {
            return AlnoRexLocale.Russian;
        }

        if (language == LanguageType.Czech)
        {
            return AlnoRexLocale.Czech;
        }

        // Any language whose enum name begins with "English" counts as English, so regional
        // English variants need no separate checks.
        if (language.ToString().StartsWith("English", System.StringComparison.OrdinalIgnoreCase))
        {
            return AlnoRexLocale.English;
        }

        // Every language not matched above is logged as a warning and served in English rather
        // than rejected.
        ArcLogger.Warn($"AlnoRex UI: Revit language '{language}' is not explicitly supported. Falling back to English.");
        return AlnoRexLocale.English;
    }

    public static string ToFileSuffix(AlnoRexLocale locale)
    {
        return locale switch
        {
            AlnoRexLocale.Russian => "ru",
            AlnoRexLocale.Czech => "cz",
            _ => "en"
        };
    }

    /// <summary>
    /// The fallback differs from ToFileSuffix: any locale other than Russian or English becomes
    /// "cs" here, while Czech gives "cz" there.
    /// </summary>
    public static string ToKbLocale(AlnoRexLocale locale)
    {
        return locale switch
        {
            AlnoRexLocale.Russian => "ru",
            AlnoRexLocale.English => "en",
            _ => "cs"
        };
    }
}
