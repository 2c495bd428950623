/*
 * Checks what the shared windows read before they show: text lookup with a fallback, locale
 * mapping from the Revit language, theme resolution, and the JSON UI settings store across two
 * instances over one file.
 */
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;
using Autodesk.Revit.ApplicationServices;
using Xunit;

namespace AlnoRex.Tests.Licensing;

/// <summary>
/// What the Shared windows (About, Feedback, Licence, Silencer's manager) read before they show:
/// texts, theme, stored UI settings.
/// </summary>
public class SharedTests
{
    [Fact]
    public void Texts_fall_back_and_locales_follow_the_revit_language()
    {
        // A missing key returns the caller's fallback text instead of failing.
        Assert.Equal("fb", AlnoRexLocalization.Load(AlnoRexLocale.English, "silencer").T("no.such.key", "fb"));
        Assert.Equal(AlnoRexLocale.Czech, AlnoRexLocaleResolver.FromRevitLanguage(LanguageType.Czech));
        Assert.Equal(AlnoRexLocale.English, AlnoRexLocaleResolver.FromRevitLanguage(LanguageType.English_USA));
        // The file suffix and the KB locale differ for Czech ("cz" against "cs"), so the two
        // mappings cannot be swapped.
        Assert.Equal("cz", AlnoRexLocaleResolver.ToFileSuffix(AlnoRexLocale.Czech));
        Assert.Equal("cs", AlnoRexLocaleResolver.ToKbLocale(AlnoRexLocale.Czech));
    }

    [Fact]
    public void Theme_auto_is_light_without_a_revit_theme()
    {
        Assert.True(AlnoRexThemeService.ResolveIsDark(AlnoRexThemeMode.Dark));
        Assert.False(AlnoRexThemeService.ResolveIsDark(AlnoRexThemeMode.Light));
        // Auto resolves to light when no Revit theme can be read.
        Assert.False(AlnoRexThemeService.ResolveIsDark(AlnoRexThemeMode.Auto));
    }

    [Fact]
    public void Ui_settings_store_keeps_language_and_theme()
    {
        // A fresh folder means no file yet, so the store reports no language and the Auto theme.
        var file = Path.Combine(TestProfile.NewFolder("ui-settings"), "ui.json");
        var empty = new JsonAppUiSettingsStore(file);
        Assert.Null(empty.GetLanguage());
        Assert.Equal(AlnoRexThemeMode.Auto, empty.GetThemeMode());

        empty.SaveLanguageAndTheme(AlnoRexLocale.Russian, AlnoRexThemeMode.Dark);
        // A second instance over the same file shows the values were written to disk, not only
        // held in memory.
        var reloaded = new JsonAppUiSettingsStore(file);

        Assert.Equal(AlnoRexLocale.Russian, reloaded.GetLanguage());
        Assert.Equal(AlnoRexThemeMode.Dark, reloaded.GetThemeMode());
    }
}
