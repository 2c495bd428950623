/*
 * Fills a WPF resource dictionary with dark or light solid-colour brushes under fixed keys. The
 * mode is resolved first: an explicit Dark or Light wins, and otherwise Revit's current UI theme
 * is read by reflection. Callers that also need card and disabled-text brushes pass the extra
 * flag. Both palettes write the same key set, so switching between dark and light overwrites the
 * earlier brushes for those keys.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace AlnoRex.RibbonButtons.Shared.Theming
{
    public static class AlnoRexThemeService
    {
        /// <summary>
        /// Any value other than Dark or Light, such as Auto, defers to the host theme, which gives
        /// light whenever it cannot be read.
        /// </summary>
        public static bool ResolveIsDark(AlnoRexThemeMode mode)
        {
            if (mode == AlnoRexThemeMode.Dark)
                return true;

            if (mode == AlnoRexThemeMode.Light)
                return false;

            return IsRevitDarkTheme();
        }

        /// <summary>
        /// A null dictionary is ignored. Each key is replaced with a new brush instance instead of
        /// changing the old one. The three card brushes are set only when the flag is true, so
        /// without the flag any card brushes set earlier stay as they were.
        /// </summary>
        public static void Apply(ResourceDictionary resources, AlnoRexThemeMode mode, bool includeSilencerCardBrushes = false)
        {
            if (resources == null)
                return;

            if (ResolveIsDark(mode))
            {
                SetBrush(resources, "WindowBackgroundBrush", "#FF1E1F22");
                SetBrush(resources, "PanelBackgroundBrush", "#FF24262B");
                SetBrush(resources, "InputBackgroundBrush", "#FF2F3238");
                SetBrush(resources, "BorderBrush", "#FF3A3E46");
                SetBrush(resources, "TextBrush", "#FFF2F4F8");
                SetBrush(resources, "SecondaryTextBrush", "#FFADB3C0");
                SetBrush(resources, "AccentBrush", "#FF56C38A");
                SetBrush(resources, "DangerTextBrush", "#FFCF5659");
                SetBrush(resources, "ComboClosedTextBrush", "#FFF2F4F8");
                SetBrush(resources, "ComboClosedHoverBackgroundBrush", "#FF353941");
                SetBrush(resources, "ComboClosedFocusBackgroundBrush", "#FF394047");
                SetBrush(resources, "ComboItemOutlineBrush", "#FF56C38A");

                if (includeSilencerCardBrushes)
                {
                    SetBrush(resources, "CardHoverBackgroundBrush", "#FF2B2E34");
                    SetBrush(resources, "CardSelectedBackgroundBrush", "#FF334842");
                    SetBrush(resources, "DisabledTextBrush", "#FF727985");
                }
            }
            else
            {
                SetBrush(resources, "WindowBackgroundBrush", "#FFF0F2F5");
                SetBrush(resources, "PanelBackgroundBrush", "#FFFFFFFF");
                SetBrush(resources, "InputBackgroundBrush", "#FFF7F9FC");
                SetBrush(resources, "BorderBrush", "#FFD0D7E2");
                SetBrush(resources, "TextBrush", "#FF1F2733");
                SetBrush(resources, "SecondaryTextBrush", "#FF5B6472");
                SetBrush(resources, "AccentBrush", "#FF2F9E64");
                SetBrush(resources, "DangerTextBrush", "#FFC0393C");
                SetBrush(resources, "ComboClosedTextBrush", "#FF1F2733");
                SetBrush(resources, "ComboClosedHoverBackgroundBrush", "#FFE8EEF5");
                SetBrush(resources, "ComboClosedFocusBackgroundBrush", "#FFDFE7F2");
                SetBrush(resources, "ComboItemOutlineBrush", "#FF2F9E64");

                if (includeSilencerCardBrushes)
                {
                    SetBrush(resources, "CardHoverBackgroundBrush", "#FFF4F7FB");
                    SetBrush(resources, "CardSelectedBackgroundBrush", "#FFE8F3EC");
                    SetBrush(resources, "DisabledTextBrush", "#FF8E98A8");
                }
            }
        }

        private static bool IsRevitDarkTheme()
        {
            try
            {
                // The type is resolved by name at run time, so no compile-time reference to the
                // Revit UI assembly is needed. A missing type or property leaves the chain null,
                // the empty string results, and the method returns false.
                var uiThemeManagerType = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                var currentThemeProperty = uiThemeManagerType?.GetProperty("CurrentTheme", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                var currentTheme = currentThemeProperty?.GetValue(null)?.ToString() ?? string.Empty;
                // Any theme name that contains "Dark", in any letter case, counts as dark.
                return currentTheme.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                // A reflection failure of any kind falls back to light.
                return false;
            }
        }

        private static void SetBrush(ResourceDictionary resources, string key, string hex)
        {
            // A malformed hex string would make the converter throw; every literal used here is an
            // eight-digit ARGB value.
            resources[key] = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }
    }
}
