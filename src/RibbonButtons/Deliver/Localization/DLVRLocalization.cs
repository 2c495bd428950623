/*
 * Wraps a shared localization instance loaded for a locale under the "dlvr" name and exposes only
 * its loaded locale and key lookup; the private constructor forces every instance to be created
 * through Load.
 */
using AlnoRex.RibbonButtons.Shared.Localization;

namespace AlnoRex.RibbonButtons.Deliver.Localization
{
    public sealed class DLVRLocalization
    {
        private readonly AlnoRexLocalization _localization;

        private DLVRLocalization(AlnoRexLocalization localization)
        {
            _localization = localization;
        }

        public AlnoRexLocale LoadedLocale => _localization.LoadedLocale;

        public static DLVRLocalization Load(AlnoRexLocale locale)
        {
            return new DLVRLocalization(AlnoRexLocalization.Load(locale, "dlvr"));
        }

        public string T(string key, string fallback = "")
        {
            return _localization.T(key, fallback);
        }
    }
}
