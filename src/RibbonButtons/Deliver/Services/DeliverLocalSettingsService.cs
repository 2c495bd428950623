/*
 * Stores Deliver's per-user settings as indented JSON in settings.json under the Deliver root
 * directory and reduces the stored strings to canonical values. TryLoad reads and normalizes the
 * file. When the file is missing, TryLoad builds settings from the Flow tool's stored preferences
 * and writes them out through TrySave. Load, save and migration all pass through Normalize, so
 * Theme, Language and DefaultListSorting hold an enum name, an empty string or a fixed fallback.
 * Failures are logged and reported as false instead of being thrown.
 */
using System.IO;
using System.Text.Json;
using AlnoRex.Utils;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Deliver.Services;

/// <summary>
/// Serialized as is, so property names become the JSON keys. An empty Language means no explicit
/// choice, and ResolveLanguage turns it into null.
/// </summary>
public sealed class DeliverLocalSettings
{
    public int SchemaVersion { get; set; } = 1;
    public string Theme { get; set; } = AlnoRexThemeMode.Auto.ToString();
    public string Language { get; set; } = string.Empty;
    public string DefaultListSorting { get; set; } = "Alphabetical";
    public string DefaultOutputDirectory { get; set; } = string.Empty;
    public bool ExportWithDebugFiles { get; set; }
    public bool MigratedFromFlow { get; set; }
}

public sealed class DeliverLocalSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public string SettingsFilePath => Path.Combine(DeliverPaths.RootDirectory, "settings.json");

    public bool TryLoad(out DeliverLocalSettings settings)
    {
        // Gives the out parameter a value before any step that can throw. The catch block replaces
        // it with normalized defaults.
        settings = CreateDefault();
        try
        {
            DeliverPaths.EnsureInitialized();
            if (!File.Exists(SettingsFilePath))
            {
                // First run: seed the file from Flow's settings. If that migration fails, plain
                // defaults are used instead.
                settings = MigrateFromFlowSettings();
                // A failed save returns false, but the out value still carries the migrated
                // settings, so callers can use them either way.
                if (!TrySave(settings))
                {
                    return false;
                }

                return true;
            }

            var json = File.ReadAllText(SettingsFilePath);
            var loaded = JsonSerializer.Deserialize<DeliverLocalSettings>(json, JsonOptions);
            // Deserialize yields null for a JSON null literal, so defaults are used in that case.
            settings = Normalize(loaded ?? CreateDefault());
            return true;
        }
        catch (Exception ex)
        {
            DLVRLogService.Error("Deliver local settings load failed. Falling back to defaults.", ex);
            settings = Normalize(CreateDefault());
            return false;
        }
    }

    /// <summary>
    /// The settings passed in are normalized in place, so the caller's object also ends up with
    /// canonical values.
    /// </summary>
    public bool TrySave(DeliverLocalSettings settings)
    {
        try
        {
            DeliverPaths.EnsureInitialized();
            var normalized = Normalize(settings ?? CreateDefault());
            var json = JsonSerializer.Serialize(normalized, JsonOptions);
            File.WriteAllText(SettingsFilePath, json);
            return true;
        }
        catch (Exception ex)
        {
            DLVRLogService.Error("Deliver local settings save failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// Maps each Flow preference to its Deliver counterpart and sets MigratedFromFlow to true.
    /// </summary>
    private static DeliverLocalSettings MigrateFromFlowSettings()
    {
        try
        {
            AlnoRex.RibbonButtons.Flow.Localization.FlowLocale? flowLocale = AlnoRex.RibbonButtons.Flow.Settings.FlowSettingsStore.GetLanguage();
            AlnoRex.RibbonButtons.Flow.Settings.FlowThemeMode flowTheme = AlnoRex.RibbonButtons.Flow.Settings.FlowSettingsStore.GetThemeMode();
            AlnoRex.RibbonButtons.Flow.Settings.FlowScheduleSortMode flowSort = AlnoRex.RibbonButtons.Flow.Settings.FlowSettingsStore.GetScheduleSortMode();
            string outputDirectory = AlnoRex.Utils.FlowSettings.Instance.DefaultSaveDirectory ?? string.Empty;

            var migrated = new DeliverLocalSettings
            {
                Theme = FlowAppUiSettingsStore.ToSharedTheme(flowTheme).ToString(),
                Language = flowLocale.HasValue ? ToAlnoRexLocale(flowLocale.Value).ToString() : string.Empty,
                DefaultListSorting = flowSort == AlnoRex.RibbonButtons.Flow.Settings.FlowScheduleSortMode.BrowserOrganization
                    ? "BrowserOrganization"
                    : "Alphabetical",
                DefaultOutputDirectory = outputDirectory,
                MigratedFromFlow = true
            };

            return Normalize(migrated);
        }
        catch (Exception ex)
        {
            // Returns defaults with MigratedFromFlow still false, so TryLoad saves the file
            // anyway.
            DLVRLogService.Warn($"Deliver local settings migration from Flow failed. Using defaults. {ex.Message}");
            return CreateDefault();
        }
    }

    public static DeliverLocalSettings CreateDefault()
    {
        return new DeliverLocalSettings
        {
            ExportWithDebugFiles = false
        };
    }

    /// <summary>
    /// Changes and returns the same instance. SchemaVersion, ExportWithDebugFiles and
    /// MigratedFromFlow are left as they are.
    /// </summary>
    public static DeliverLocalSettings Normalize(DeliverLocalSettings settings)
    {
        if (settings is null)
        {
            settings = CreateDefault();
        }

        settings.Theme = NormalizeTheme(settings.Theme);
        settings.Language = NormalizeLanguage(settings.Language);
        // Matching ignores case, so "browserorganization" becomes "BrowserOrganization", while any
        // other value, such as "Newest", becomes "Alphabetical".
        settings.DefaultListSorting = string.Equals(settings.DefaultListSorting, "BrowserOrganization", StringComparison.OrdinalIgnoreCase)
            ? "BrowserOrganization"
            : "Alphabetical";
        settings.DefaultOutputDirectory = (settings.DefaultOutputDirectory ?? string.Empty).Trim();

        return settings;
    }

    /// <summary>
    /// Returns null for an empty or unparseable Language, which callers can treat as "no
    /// preference".
    /// </summary>
    public static AlnoRexLocale? ResolveLanguage(DeliverLocalSettings? settings)
    {
        if (settings is null || string.IsNullOrWhiteSpace(settings.Language))
        {
            return null;
        }

        // Enum.TryParse also accepts numeric strings, so a stored "1" parses to whichever member
        // has that value.
        return Enum.TryParse((settings.Language ?? string.Empty).Trim(), ignoreCase: true, out AlnoRexLocale locale)
            ? locale
            : null;
    }

    /// <summary>
    /// Falls back to Auto for a null settings object or an unparseable Theme.
    /// </summary>
    public static AlnoRexThemeMode ResolveTheme(DeliverLocalSettings? settings)
    {
        if (settings is not null &&
            Enum.TryParse((settings.Theme ?? string.Empty).Trim(), ignoreCase: true, out AlnoRexThemeMode theme))
        {
            return theme;
        }

        return AlnoRexThemeMode.Auto;
    }

    /// <summary>
    /// Trims the input and parses it ignoring case, then writes back the enum's own spelling. A
    /// blank or unknown value becomes "Auto".
    /// </summary>
    private static string NormalizeTheme(string? rawTheme)
    {
        if (string.IsNullOrWhiteSpace(rawTheme))
        {
            return AlnoRexThemeMode.Auto.ToString();
        }

        if (Enum.TryParse(rawTheme.Trim(), ignoreCase: true, out AlnoRexThemeMode mode))
        {
            return mode.ToString();
        }

        return AlnoRexThemeMode.Auto.ToString();
    }

    /// <summary>
    /// Same scheme as NormalizeTheme, except that a blank or unknown language becomes an empty
    /// string.
    /// </summary>
    private static string NormalizeLanguage(string? rawLanguage)
    {
        if (string.IsNullOrWhiteSpace(rawLanguage))
        {
            return string.Empty;
        }

        if (Enum.TryParse(rawLanguage.Trim(), ignoreCase: true, out AlnoRexLocale locale))
        {
            return locale.ToString();
        }

        return string.Empty;
    }

    /// <summary>
    /// English and Russian map directly. Every other Flow locale becomes Czech.
    /// </summary>
    private static AlnoRexLocale ToAlnoRexLocale(AlnoRex.RibbonButtons.Flow.Localization.FlowLocale locale)
    {
        return locale switch
        {
            AlnoRex.RibbonButtons.Flow.Localization.FlowLocale.English => AlnoRexLocale.English,
            AlnoRex.RibbonButtons.Flow.Localization.FlowLocale.Russian => AlnoRexLocale.Russian,
            _ => AlnoRexLocale.Czech
        };
    }
}
