/*
 * Checks Flow's settings store: the defaults before any save, a save refused for a folder that
 * does not exist, and a save whose folder is trimmed. It then reads the values back through the
 * store and as JSON in the settings file. Finally it loads texts per locale, with English and
 * caller fallbacks.
 */
using System.Text.Json;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils;
using Xunit;

namespace AlnoRex.Tests.Flow;

public class FlowSettingsTests
{
    /// <summary>What FlowSettingsWindow's Save does, through the store it calls.</summary>
    [Fact]
    public void Settings_are_validated_saved_and_read_back()
    {
        Assert.Null(FlowSettingsStore.GetLanguage());
        Assert.True(FlowSettingsStore.GetUseExperimentalDirectInstanceExport());
        Assert.Equal(100, FlowSettingsStore.GetMinCommentRowsForFlush());

        var missing = Path.Combine(TestProfile.Root, "no-such-folder");
        // A missing save folder refuses the whole save: the out value is null, and even the
        // language stays unset.
        Assert.False(FlowSettingsStore.TrySave(FlowLocale.Czech, FlowElementSortMode.ByTableSettings,
            FlowScheduleSortMode.BrowserOrganization, FlowThemeMode.Dark, missing, 5, out var notSaved));
        Assert.Null(notSaved);
        Assert.Null(FlowSettingsStore.GetLanguage());

        var folder = TestProfile.NewFolder("flow-settings");
        Assert.True(FlowSettingsStore.TrySave(FlowLocale.Czech, FlowElementSortMode.ByTableSettings,
            FlowScheduleSortMode.BrowserOrganization, FlowThemeMode.Dark, folder + " ", 5, out var saved));
        Assert.Equal(folder, saved);
        Assert.Equal(FlowLocale.Czech, FlowSettingsStore.GetLanguage());
        Assert.Equal(FlowElementSortMode.ByTableSettings, FlowSettingsStore.GetElementSortMode());
        Assert.Equal(FlowScheduleSortMode.BrowserOrganization, FlowSettingsStore.GetScheduleSortMode());
        Assert.Equal(FlowThemeMode.Dark, FlowSettingsStore.GetThemeMode());
        Assert.Equal(5, FlowSettingsStore.GetMinCommentRowsForFlush());

        // The next start reads them from flow_settings.json in the user's Flow folder.
        Assert.StartsWith(TestProfile.Root, FlowPaths.SettingsFile);
        var stored = JsonSerializer.Deserialize<FlowSettings>(File.ReadAllText(FlowPaths.SettingsFile));
        // Enum settings are stored by name, not by number.
        Assert.Equal("Czech", stored.Language);
        Assert.Equal(folder, stored.DefaultSaveDirectory);
        Assert.Equal("Dark", stored.ThemeMode);
    }

    [Fact]
    public void Texts_load_from_the_files_beside_the_add_in_with_English_under_the_locale()
    {
        Assert.Equal("Ready.", FlowLocalization.Load(FlowLocale.English).T("feature.progress.idle", "fallback"));
        var czech = FlowLocalization.Load(FlowLocale.Czech);
        Assert.Equal("Připraveno.", czech.T("feature.progress.idle", "fallback"));
        // Czech has no text of its own for this key, so the English one answers before the
        // caller's fallback.
        Assert.Equal("Bold", czech.T("settings.style_editor.bold", "fallback"));
        Assert.Equal("fallback", czech.T("no.such.key", "fallback"));
    }
}
