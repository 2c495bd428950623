/*
 * Supplies localized names for Deliver transactions. Each key is looked up in the Deliver
 * localization for the resolved locale, with built-in English text as the fallback. The locale
 * comes from the user's local Deliver settings when they name a language, and otherwise from the
 * current UI culture.
 */
using System.Globalization;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Shared.Localization;

namespace AlnoRex.RibbonButtons.Deliver.Services;

internal static class DLVRTransactionNames
{
    public static string SaveSnapshot()
        => T("DLVR_Transaction_SaveSnapshot", "Save Deliver Snapshot");

    public static string DeleteSnapshot()
        => T("DLVR_Transaction_DeleteSnapshot", "Delete Deliver Snapshot");

    public static string RenameSnapshot()
        => T("DLVR_Transaction_RenameSnapshot", "Rename Deliver Snapshot");

    public static string SaveProjectSettings()
        => T("DLVR_Transaction_SaveProjectSettings", "AlnoRex Deliver - Save Project Settings");

    public static string SaveScheduleSettings()
        => T("DLVR_Transaction_SaveScheduleSettings", "AlnoRex Deliver - Save Schedule Settings");

    public static string SaveModuleSettings()
        => T("DLVR_Transaction_SaveSettings", "AlnoRex Deliver - Save Settings");

    public static string ResetProjectData()
        => T("DLVR_Transaction_ResetProjectData", "AlnoRex Deliver - Reset Project Data");

    public static string MigrateLegacyScheduleSettings()
        => T("DLVR_Transaction_MigrateLegacyScheduleSettings", "AlnoRex Deliver - Migrate Legacy Schedule Settings");

    public static string SnapshotDiagnosticsTempSchedule()
        => T("DLVR_Transaction_SnapshotDiagnosticsTempSchedule", "Deliver snapshot diagnostics temp schedule");

    public static string TempIdentitySchedule()
        => T("DLVR_Transaction_TempIdentitySchedule", "Deliver temp identity schedule");

    public static string RowRoleClassifierTempSchedule()
        => T("DLVR_Transaction_RowRoleClassifierTempSchedule", "Deliver schedule row role classifier temp schedule");

    /// <summary>
    /// Any exception from loading settings or localization is swallowed and the fallback text is
    /// returned, so asking for a name does not throw. Both the localization and the local settings
    /// are loaded again on every call.
    /// </summary>
    private static string T(string key, string fallback)
    {
        try
        {
            return DLVRLocalization.Load(ResolveLocale())
                .T(key, fallback);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Errors while reading local settings are ignored, and the UI culture decides instead.
    /// </summary>
    private static AlnoRexLocale ResolveLocale()
    {
        try
        {
            var service = new DeliverLocalSettingsService();
            if (service.TryLoad(out var localSettings))
            {
                var localLanguage = DeliverLocalSettingsService.ResolveLanguage(localSettings);
                if (localLanguage.HasValue)
                {
                    return localLanguage.Value;
                }
            }
        }
        catch
        {
        }

        // Only the two-letter language code counts. "ru" and "en" map to Russian and English, and
        // anything else maps to Czech, including a missing culture. For example, a "de-DE" UI
        // culture yields "de" and so Czech.
        var culture = CultureInfo.CurrentUICulture?.TwoLetterISOLanguageName?
            .ToLowerInvariant() ?? string.Empty;
        return culture switch
        {
            "ru" => AlnoRexLocale.Russian,
            "en" => AlnoRexLocale.English,
            _ => AlnoRexLocale.Czech
        };
    }
}
