/*
 * Loads and saves the formatted export style settings for each Revit document, storing them as
 * JSON inside the project settings and caching them per session. A lookup tries, in order, the
 * session cache, the project settings, a legacy settings file in the Deliver folder, and the
 * defaults. The out source value reports which one answered. The cache stores and returns JSON
 * deep copies, so callers can change returned settings without affecting later lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.Utils;

namespace AlnoRex.RibbonButtons.Deliver.Services;

public static class DeliverFormattedExportSettingsStore
{
    private const string SettingsFileName = "formatted_export_settings.json";
    public const string SourceExtensibleStorage = "ExtensibleStorage";
    public const string SourceMigrated = "Migrated";
    public const string SourceDefaults = "Defaults";
    public const string SourceSessionCache = "SessionCache";
    private static string SettingsFilePath => Path.Combine(DeliverPaths.RootDirectory, SettingsFileName);
    /// <summary>
    /// Otherwise default System.Text.Json behaviour applies: property names match case-sensitively
    /// and enums are written as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    private static readonly DeliverProjectSettingsService ProjectSettingsService =
        new DeliverProjectSettingsService();
    private static readonly object CacheSync = new();
    /// <summary>
    /// Keys come from BuildDocumentCacheKey. Entries stay until they are overwritten or
    /// InvalidateSessionCache removes them, and every access goes through CacheSync.
    /// </summary>
    private static readonly Dictionary<string, DeliverFormattedExportStyleSettings> SessionCache =
        new Dictionary<string, DeliverFormattedExportStyleSettings>(StringComparer.Ordinal);

    public static DeliverFormattedExportStyleSettings GetFormattedExportStyleSettings(Document document = null)
    {
        return GetFormattedExportStyleSettings(document, out _);
    }

    public static DeliverFormattedExportStyleSettings GetFormattedExportStyleSettings(Document document, out string source)
    {
        return GetFormattedExportStyleSettings(document, out source, true);
    }

    /// <summary>
    /// persistLegacySettings decides whether a legacy file import is saved into the project and
    /// cached. With false, the imported settings are returned but not kept, so the next call reads
    /// the file again. The public overloads pass true.
    /// </summary>
    internal static DeliverFormattedExportStyleSettings GetFormattedExportStyleSettings(
        Document document,
        out string source,
        bool persistLegacySettings)
    {
        source = SourceDefaults;

        // Without a document nothing is read or cached, and source stays Defaults.
        if (document == null)
        {
            return DeliverFormattedExportStyleSettings.CreateDefault();
        }

        var cacheKey = BuildDocumentCacheKey(document);
        var cached = TryGetCached(cacheKey);
        if (cached != null)
        {
            source = SourceSessionCache;
            return cached;
        }

        // Loading here is read-only. Within this lookup, only the legacy import below saves to the
        // project.
        if (ProjectSettingsService.TryLoadReadOnly(document, out var projectSettings, out var projectLoadMessage))
        {
            var fromProject = GetFromProjectSettings(projectSettings);
            if (fromProject != null)
            {
                source = SourceExtensibleStorage;
                SetCached(cacheKey, fromProject);
                DLVRLogService.Info("Deliver formatted export settings loaded. " + Summarize(fromProject));
                return fromProject;
            }

            var imported = TryImportLegacyLocalSettings(document, projectSettings, persistLegacySettings);
            if (imported != null)
            {
                source = SourceMigrated;
                if (persistLegacySettings)
                {
                    SetCached(cacheKey, imported);
                }
                DLVRLogService.Info("Deliver formatted export settings migrated. " + Summarize(imported));
                return imported;
            }
        }
        else
        {
            DLVRLogService.Warn("Deliver formatted export settings project load failed. Using defaults. " + projectLoadMessage);
        }

        // Defaults are cached both when the project holds no settings and when loading failed.
        // Later calls then return SessionCache without retrying until the entry is invalidated or
        // primed.
        source = SourceDefaults;
        var defaults = DeliverFormattedExportStyleSettings.CreateDefault();
        SetCached(cacheKey, defaults);
        return defaults;
    }

    /// <summary>
    /// Seeds the cache from project settings that are already loaded, using defaults when they hold
    /// no usable JSON, so the next lookup skips loading.
    /// </summary>
    public static void PrimeSessionCache(Document document, DLVRProjectSettings projectSettings)
    {
        if (document == null)
        {
            return;
        }

        var settings = GetFromProjectSettings(projectSettings) ?? DeliverFormattedExportStyleSettings.CreateDefault();
        SetCached(BuildDocumentCacheKey(document), settings);
    }

    public static void InvalidateSessionCache(Document document)
    {
        if (document == null)
        {
            return;
        }

        var cacheKey = BuildDocumentCacheKey(document);
        lock (CacheSync)
        {
            SessionCache.Remove(cacheKey);
        }
    }

    /// <summary>
    /// MaxColumnWidth is normalized on the passed object itself before serialization. Without a
    /// document, or when project settings cannot be loaded, nothing is saved and a warning is
    /// logged. The session cache is not changed here.
    /// </summary>
    public static void SaveFormattedExportStyleSettings(DeliverFormattedExportStyleSettings settings, Document document = null)
    {
        var normalized = settings ?? DeliverFormattedExportStyleSettings.CreateDefault();
        normalized.MaxColumnWidth = DeliverFormattedExportStyleSettings.NormalizeMaxColumnWidth(normalized.MaxColumnWidth);

        var savedMessage = string.Empty;
        if (document != null && ProjectSettingsService.TryLoad(document, out var projectSettings, out var loadMessage))
        {
            projectSettings.FormattedExportStyleSettingsJson = JsonSerializer.Serialize(normalized, JsonOptions);
            if (!ProjectSettingsService.TrySave(document, projectSettings, out savedMessage))
            {
                DLVRLogService.Warn("Deliver formatted export settings project save failed. " + savedMessage);
            }
            else
            {
                DLVRLogService.Info("Deliver formatted export settings saved to project storage. " + Summarize(normalized));
            }
        }
        else
        {
            DLVRLogService.Warn("Deliver formatted export settings save skipped because project settings were unavailable. " + savedMessage);
        }

    }

    private static string Summarize(DeliverFormattedExportStyleSettings settings)
    {
        return $"styles[titleFill={settings?.TitleStyle?.FillHex}, headerFill={settings?.TableHeaderStyle?.FillHex}, dataFill={settings?.DataRowStyle?.NormalFillHex}, " +
               $"groupHeaderFill={settings?.GroupHeaderStyle?.FillHex}, groupFooterFill={settings?.FooterStyle?.FillHex}, tableFooterFill={settings?.TableFooterStyle?.FillHex}, unknownFill={settings?.UnknownRowStyle?.FillHex}, maxCol={settings?.MaxColumnWidth}]";
    }

    public static void SyncFromFlowSettings()
    {
    }

    /// <summary>
    /// Returns null when the JSON is blank or fails to deserialize, which sends the lookup on to
    /// the legacy import. A JSON null literal yields the defaults instead. Missing sections are
    /// filled in afterwards, and MaxColumnWidth is brought into range.
    /// </summary>
    public static DeliverFormattedExportStyleSettings GetFromProjectSettings(DLVRProjectSettings projectSettings)
    {
        try
        {
            var fromProject = projectSettings?.FormattedExportStyleSettingsJson;
            if (string.IsNullOrWhiteSpace(fromProject))
            {
                return null;
            }

            var deserialized = JsonSerializer.Deserialize<DeliverFormattedExportStyleSettings>(fromProject, JsonOptions)
                ?? DeliverFormattedExportStyleSettings.CreateDefault();

            deserialized.TitleStyle ??= DeliverFormattedExportStyleSettings.CreateDefault().TitleStyle;
            deserialized.TableHeaderStyle ??= DeliverFormattedExportStyleSettings.CreateDefault().TableHeaderStyle;
            deserialized.DataRowStyle ??= DeliverFormattedExportStyleSettings.CreateDefault().DataRowStyle;
            // This runs before FooterStyle is defaulted. A missing group header therefore takes
            // the deserialized footer object itself, so both properties share one instance. With
            // no footer either, it gets the default group header.
            deserialized.GroupHeaderStyle ??= deserialized.FooterStyle ?? DeliverFormattedExportStyleSettings.CreateDefault().GroupHeaderStyle;
            deserialized.FooterStyle ??= DeliverFormattedExportStyleSettings.CreateDefault().FooterStyle;
            // This runs after the footer line, so a missing table footer takes the footer
            // instance.
            deserialized.TableFooterStyle ??= deserialized.FooterStyle ?? DeliverFormattedExportStyleSettings.CreateDefault().TableFooterStyle;
            deserialized.UnknownRowStyle ??= DeliverFormattedExportStyleSettings.CreateDefault().UnknownRowStyle;
            deserialized.EmptyRowStyle ??= DeliverFormattedExportStyleSettings.CreateDefault().EmptyRowStyle;
            deserialized.MaxColumnWidth = DeliverFormattedExportStyleSettings.NormalizeMaxColumnWidth(deserialized.MaxColumnWidth);

            DLVRLogService.Info("Deliver formatted export settings source=project.legacy-json.");
            return deserialized;
        }
        catch (Exception ex)
        {
            DLVRLogService.Warn("Deliver formatted export settings deserialize from project failed. " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Changes the project settings object in memory only; nothing is saved here. Null settings
    /// store the defaults.
    /// </summary>
    public static void SetOnProjectSettings(DLVRProjectSettings projectSettings, DeliverFormattedExportStyleSettings settings)
    {
        if (projectSettings == null)
        {
            return;
        }

        var normalized = settings ?? DeliverFormattedExportStyleSettings.CreateDefault();
        normalized.MaxColumnWidth = DeliverFormattedExportStyleSettings.NormalizeMaxColumnWidth(normalized.MaxColumnWidth);
        projectSettings.FormattedExportStyleSettingsJson = JsonSerializer.Serialize(normalized, JsonOptions);
    }

    /// <summary>
    /// Reads the legacy file from the Deliver root folder. When persisting, the settings are
    /// written into projectSettings and saved. They are returned even if that save fails, with a
    /// warning. A missing file or any exception returns null.
    /// </summary>
    private static DeliverFormattedExportStyleSettings TryImportLegacyLocalSettings(
        Document document,
        DLVRProjectSettings projectSettings,
        bool persistLegacySettings)
    {
        try
        {
            DeliverPaths.EnsureInitialized();
            if (!File.Exists(SettingsFilePath))
            {
                return null;
            }

            var json = File.ReadAllText(SettingsFilePath);
            var imported = JsonSerializer.Deserialize<DeliverFormattedExportStyleSettings>(json, JsonOptions)
                ?? DeliverFormattedExportStyleSettings.CreateDefault();
            if (!persistLegacySettings)
            {
                return imported;
            }

            projectSettings.FormattedExportStyleSettingsJson = JsonSerializer.Serialize(imported, JsonOptions);
            if (ProjectSettingsService.TrySave(document, projectSettings, out var saveMessage))
            {
                DLVRLogService.Info("Deliver formatted export settings imported once from legacy local JSON into project Extensible Storage.");
                return imported;
            }

            DLVRLogService.Warn("Deliver formatted export settings legacy import save failed: " + saveMessage);
            return imported;
        }
        catch (Exception ex)
        {
            DLVRLogService.Warn("Deliver formatted export settings legacy import failed. " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The document's hash code is appended because title and path can repeat or be empty. For
    /// example, title "Site", an empty path and hash 42 give "Site||42".
    /// </summary>
    private static string BuildDocumentCacheKey(Document document)
    {
        if (document == null)
        {
            return string.Empty;
        }

        return (document.Title ?? string.Empty)
               + "|"
               + (document.PathName ?? string.Empty)
               + "|"
               + document.GetHashCode();
    }

    private static DeliverFormattedExportStyleSettings TryGetCached(string cacheKey)
    {
        // A blank key never hits the cache, and a null stored entry counts as a miss.
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return null;
        }

        lock (CacheSync)
        {
            if (!SessionCache.TryGetValue(cacheKey, out var cached) || cached == null)
            {
                return null;
            }

            return Clone(cached);
        }
    }

    private static void SetCached(string cacheKey, DeliverFormattedExportStyleSettings settings)
    {
        if (string.IsNullOrWhiteSpace(cacheKey) || settings == null)
        {
            return;
        }

        lock (CacheSync)
        {
            SessionCache[cacheKey] = Clone(settings);
        }
    }

    /// <summary>
    /// A serialize and deserialize round trip makes a deep copy, so nested style objects are never
    /// shared between the cache and callers. It also splits a footer instance shared by two
    /// properties into separate objects.
    /// </summary>
    private static DeliverFormattedExportStyleSettings Clone(DeliverFormattedExportStyleSettings settings)
    {
        if (settings == null)
        {
            return null;
        }

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        return JsonSerializer.Deserialize<DeliverFormattedExportStyleSettings>(json, JsonOptions)
               ?? DeliverFormattedExportStyleSettings.CreateDefault();
    }
}
