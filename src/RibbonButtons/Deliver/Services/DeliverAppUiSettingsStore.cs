/*
 * Implements IAppUiSettingsStore over the Deliver local settings. Language and theme are read from
 * a normalized in-memory copy, and both are written back through DeliverLocalSettingsService.
 */
using System;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Deliver.Services;

public sealed class DeliverAppUiSettingsStore : IAppUiSettingsStore
{
    private readonly DeliverLocalSettingsService _service;
    private DeliverLocalSettings _settings;

    public DeliverAppUiSettingsStore(
        DeliverLocalSettingsService service,
        DeliverLocalSettings settings)
    {
        // A null service is replaced with a new one, and null settings with the defaults, before
        // normalization.
        _service = service ?? new DeliverLocalSettingsService();
        _settings = DeliverLocalSettingsService.Normalize(
            settings ?? DeliverLocalSettingsService.CreateDefault());
    }

    public AlnoRexLocale? GetLanguage()
        => DeliverLocalSettingsService.ResolveLanguage(_settings);

    public AlnoRexThemeMode GetThemeMode()
        => DeliverLocalSettingsService.ResolveTheme(_settings);

    /// <summary>
    /// A null language is stored as an empty string, and both values are stored as enum names. A
    /// failed save is only logged, and the in-memory copy keeps the new values.
    /// </summary>
    public void SaveLanguageAndTheme(AlnoRexLocale? language, AlnoRexThemeMode themeMode)
    {
        _settings.Language = language?.ToString() ?? string.Empty;
        _settings.Theme = themeMode.ToString();
        if (!_service.TrySave(_settings))
        {
            DLVRLogService.Warn("Saving Deliver language/theme to local settings failed.");
        }
    }
}
