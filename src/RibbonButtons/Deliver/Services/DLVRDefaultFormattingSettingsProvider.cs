/*
 * Supplies fresh default formatting for Deliver's formatted export and for comparison output by
 * calling each settings type's own default factory.
 */
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    internal static class DLVRDefaultFormattingSettingsProvider
    {
        public static DeliverFormattedExportStyleSettings CreateDefaultExportFormatting()
        {
            return DeliverFormattedExportStyleSettings.CreateDefault();
        }

        public static DLVRCompareFormattingSettings CreateDefaultCompareFormatting()
        {
            return DLVRCompareFormattingDefaults.CreateDefault();
        }
    }
}
