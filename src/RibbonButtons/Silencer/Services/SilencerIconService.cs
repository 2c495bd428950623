/*
 * Picks light or dark variants of the Silencer icon and loads the window icon as a WPF
 * BitmapFrame. The theme mode is first resolved to dark or light, then mapped to a relative path.
 * The icon is looked for as a loose file under the application base directory. If that fails, it
 * is loaded as a resource embedded in this assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal static class SilencerIconService
    {
        public static string GetThemeAwareIconPath(bool isDarkTheme)
        {
            // Dark themes get the white icon and light themes the black one, so it contrasts with
            // the background.
            return isDarkTheme
                ? "RibbonButtons/Silencer/Icons/SilencerSilentWhite.ico"
                : "RibbonButtons/Silencer/Icons/SilencerSilentBlack.ico";
        }

        public static string GetThemeAwarePngPath(AlnoRexThemeMode mode)
        {
            var isDark = AlnoRexThemeService.ResolveIsDark(mode);
            return isDark
                ? "RibbonButtons/Silencer/Icons/SilencerSilentWhite.png"
                : "RibbonButtons/Silencer/Icons/SilencerSilentBlack.png";
        }

        /// <summary>
        /// Returns null when neither the loose file nor the embedded resource can be loaded.
        /// </summary>
        public static BitmapFrame LoadThemeAwareWindowIcon(AlnoRexThemeMode mode)
        {
            var isDark = AlnoRexThemeService.ResolveIsDark(mode);
            var path = GetThemeAwareIconPath(isDark);
            return LoadIconFrame(path);
        }

        private static BitmapFrame LoadIconFrame(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            // Pack URIs need forward slashes, so the normalised form is only used for the resource
            // lookup below.
            var normalized = relativePath.Replace("\\", "/");
            var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);

            try
            {
                // Any failure loading the loose file is swallowed, so the embedded resource is
                // still tried.
                if (File.Exists(localPath))
                {
                    return BitmapFrame.Create(new Uri(localPath, UriKind.Absolute));
                }
            }
            catch
            {
            }

            try
            {
                var asmName = Assembly.GetExecutingAssembly().GetName().Name;
                var pack = $"pack://application:,,,/{asmName};component/{normalized}";
                return BitmapFrame.Create(new Uri(pack, UriKind.Absolute));
            }
            catch
            {
                return null;
            }
        }
    }
}
