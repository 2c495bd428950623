/*
 * Builds an About dialog that shows localized application details, a brand logo, a settings-folder
 * link and buttons that open legal markdown files, with static helpers for manual update checks.
 * The constructor fills in missing localization, theme and app info, then applies texts and the
 * logo. ShowUpdateCheckResult turns an update-check result into message boxes and can start the
 * silent update helper. RunManualUpdateCheckAsync calls it with up-to-date results included, and
 * it is public so other callers can reuse the same flow. Exceptions from file access, process
 * start or image loading are caught and shown as message boxes, or the logo is cleared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Shared.UI
{
    public partial class AboutWindow
    {
        private readonly AppUiInfo _appInfo;
        private readonly AlnoRexLocalization _loc;
        private readonly IAppUiSettingsStore _settingsStore;

        public AboutWindow(
            Window owner,
            AppUiInfo appInfo,
            AlnoRexLocalization localization,
            IAppUiSettingsStore settingsStore)
        {
            // Named elements from the XAML exist only after InitializeComponent, so it must run
            // before any text, resource or image assignment below.
            InitializeComponent();
            Owner = owner;
            // A null appInfo becomes an empty AppUiInfo, so later members can read its properties
            // without null checks; only the logging helpers still guard against null.
            _appInfo = appInfo ?? new AppUiInfo();
            // With no localization given, Czech texts are loaded for this app's id.
            _loc = localization ?? AlnoRexLocalization.Load(AlnoRexLocale.Czech, _appInfo.AppId);
            _settingsStore = settingsStore;
            // The help locale is read through a lambda, so it follows _loc.LoadedLocale each time
            // help is requested rather than being fixed here.
            ArcDialogHelpRouter.Attach(
                this,
                () => AlnoRexLocaleResolver.ToKbLocale(_loc.LoadedLocale),
                null,
                null);

            // A null settings store falls back to the Auto theme mode; the same fallback is used
            // again when choosing the logo.
            AlnoRexThemeService.Apply(
                Resources,
                _settingsStore?.GetThemeMode() ?? AlnoRexThemeMode.Auto,
                false);

            ApplyLocalizedTexts();
            TrySetBrandLogo();
        }

        public static async Task RunManualUpdateCheckAsync(
            Window owner,
            AlnoRexLocalization localization,
            string helperLanguageCode,
            CancellationToken cancellationToken)
        {
            // Without a localization, Czech texts are loaded under the "flow" app id.
            var loc = localization
                      ?? AlnoRexLocalization.Load(AlnoRexLocale.Czech, "flow");
            try
            {
                var checker = new ArcUpdateCheckService();
                var fileSuffix = AlnoRexLocaleResolver.ToFileSuffix(loc.LoadedLocale);
                // ConfigureAwait(true) resumes on the UI thread, which the message boxes in
                // ShowUpdateCheckResult need.
                var result = await checker.CheckManualAsync(fileSuffix, cancellationToken).ConfigureAwait(true);
                // Passing true shows the result even when the decision is neither warn nor block,
                // so a manual check always gives feedback.
                ShowUpdateCheckResult(owner, loc, result, true, helperLanguageCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    loc.T("about.update_title", "Updates"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void ApplyLocalizedTexts()
        {
            // The title falls back from display name to name to a fixed string; for example a
            // blank display name and name "Flow" gives "Flow".
            var appTitle = FirstNonEmpty(_appInfo.AppDisplayName, _appInfo.AppName, "AlnoRex");
            Title = string.Format(_loc.T("about.window_title.format", "{0} - About"), appTitle);
            TitleBarText.Text = string.Format(_loc.T("about.titlebar.format", "{0} - About"), appTitle);
            HeaderTitleText.Text = appTitle;
            DescriptionText.Text = _appInfo.AppDescription ?? string.Empty;
            // The description line is collapsed when empty or whitespace so it leaves no blank
            // gap.
            DescriptionText.Visibility = string.IsNullOrWhiteSpace(DescriptionText.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
            SettingsFolderLabel.Text = _loc.T("about.settings_folder_label", "Settings folder:");
            SettingsFolderPathText.Text = _appInfo.AppDataFolder ?? string.Empty;
            OpenSettingsFolderButton.Content = _loc.T("about.btn_open_settings_folder", "->  Open settings folder");
            ThirdPartyHintText.Text = _loc.T(
                "about.third_party_summary",
                "Pouzite knihovny tretich stran: ClosedXML, ClosedXML.Parser, DocumentFormat.OpenXml, RBush, SixLabors.Fonts, System.Text.Json.");
            EulaButton.Content = _loc.T("about.btn_eula", "->  Show EULA");
            ThirdPartyButton.Content = _loc.T("about.btn_third_party", "->  Show third-party licenses");
            CloseButton.Content = _loc.T("about.btn_close", "Close");
            // The version comes from the app info, or from the informational version when that is
            // blank.
            VersionLabel.Text =
                _loc.T("about.version_prefix", "Version:") + " " +
                FirstNonEmpty(_appInfo.Version, AppUiInfo.ResolveInformationalVersion());
            // A built-in author string is used when the app info gives none.
            AuthorLabel.Text =
                _loc.T("about.author_prefix", "Author:") + " " +
                FirstNonEmpty(_appInfo.Author, "Alex Sample | Sample Studio");
        }

        private void TrySetBrandLogo()
        {
            try
            {
                // A configured icon takes precedence; the themed default logo is used only when
                // the configured one cannot be loaded.
                var configuredLogoImage = TryLoadConfiguredIcon(_appInfo.IconPath);
                if (configuredLogoImage != null)
                {
                    BrandLogoImage.Source = configuredLogoImage;
                    return;
                }

                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var mode = _settingsStore?.GetThemeMode() ?? AlnoRexThemeMode.Auto;
                // Dark themes get the white logo and light themes the black one, so the logo
                // contrasts with the background.
                var fileName = AlnoRexThemeService.ResolveIsDark(mode)
                    ? "AlnoRexLogo_White.png"
                    : "AlnoRexLogo_Black.png";
                // The pack URI points at a resource compiled into the executing assembly under
                // assets/.
                var logoUri = new Uri(
                    "pack://application:,,,/" + assemblyName + ";component/assets/" + fileName);
                BrandLogoImage.Source = System.Windows.Media.Imaging.BitmapFrame.Create(logoUri);
            }
            catch
            {
                // Any load failure leaves the image empty instead of breaking the dialog.
                BrandLogoImage.Source = null;
            }
        }

        /// <summary>
        /// Tries three sources in turn and returns the first that loads: an absolute existing file,
        /// a file relative to the assembly folder, then a pack resource in the assembly; returns
        /// null for a blank path or when all fail.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapFrame TryLoadConfiguredIcon(string iconPath)
        {
            if (string.IsNullOrWhiteSpace(iconPath))
                return null;

            try
            {
                if (Path.IsPathRooted(iconPath) && System.IO.File.Exists(iconPath))
                    return System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath));
            }
            catch
            {
            }

            // When the assembly has no location folder, the application base directory is used
            // instead.
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                              ?? AppDomain.CurrentDomain.BaseDirectory;
            // Pack URIs use forward slashes, so "assets\\logo.png" becomes
            // component/assets/logo.png in the resource URI.
            var normalizedIconPath = iconPath.Replace("\\", "/");
            // Path.Combine returns iconPath unchanged when it is rooted, so a rooted path that did
            // not exist above is only checked again here.
            var fileSystemPath = Path.Combine(assemblyDir, iconPath);
            try
            {
                if (System.IO.File.Exists(fileSystemPath))
                    return System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(fileSystemPath));
            }
            catch
            {
            }

            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var packLogoUri = new Uri(
                    "pack://application:,,,/" + assemblyName + ";component/" + normalizedIconPath);
                return System.Windows.Media.Imaging.BitmapFrame.Create(packLogoUri);
            }
            catch
            {
                // A missing resource makes BitmapFrame.Create throw, which ends the search with
                // null.
                return null;
            }
        }

        private void OpenSettingsFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = _appInfo.AppDataFolder;
            try
            {
                // A blank folder returns silently; the return is inside the try, so nothing
                // reaches the catch.
                if (string.IsNullOrWhiteSpace(folder))
                    return;
                // Creating the folder first lets the shell open it even before any settings were
                // saved; it does nothing if the folder exists.
                Directory.CreateDirectory(folder);
                // Shell execute makes the operating system open the folder in its file browser
                // rather than trying to run it as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    _loc.T("about.settings_folder_open_failed", "Failed to open settings folder:") + " " + ex.Message,
                    "AlnoRex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void ShowEula_Click(object sender, RoutedEventArgs e)
        {
            OpenLegalMarkdownFile(
                GetLocalizedEulaFileName(),
                _loc.T("about.eula_missing", "EULA file was not found."));
        }

        private void ShowThirdParty_Click(object sender, RoutedEventArgs e)
        {
            // A blank configured notices file name falls back to THIRD_PARTY_NOTICES.md.
            OpenLegalMarkdownFile(
                string.IsNullOrWhiteSpace(_appInfo.ThirdPartyNoticesFileName)
                    ? "THIRD_PARTY_NOTICES.md"
                    : _appInfo.ThirdPartyNoticesFileName,
                _loc.T("about.third_party_missing", "THIRD_PARTY_NOTICES file was not found."));
        }

        private string GetLocalizedEulaFileName()
        {
            // Any locale other than Russian or English, Czech included, gets the Czech EULA.
            switch (_loc.LoadedLocale)
            {
                case AlnoRexLocale.Russian: return "EULA.ru.md";
                case AlnoRexLocale.English: return "EULA.en.md";
                case AlnoRexLocale.Czech:
                default: return "EULA.cs.md";
            }
        }

        private void OpenLegalMarkdownFile(string fileName, string notFoundMessage)
        {
            // Legal files are looked up in docs/legal next to the executing assembly, for example
            // <assemblyDir>/docs/legal/EULA.en.md.
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var path = Path.Combine(assemblyDir, "docs", "legal", fileName);

            if (!System.IO.File.Exists(path))
            {
                // A missing file is logged only for the "dlvr" app, then reported to the user with
                // the caller's message.
                TryLogDeliverWarn("Third-party notices file missing: " + path);
                MessageBox.Show(
                    this,
                    notFoundMessage,
                    "AlnoRex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                var content = System.IO.File.ReadAllText(path);
                // The window title is the file name without its last extension, so EULA.en.md
                // gives "EULA.en".
                var title = Path.GetFileNameWithoutExtension(path);
                // The AlnoRex locale is converted to a Flow locale because the text window takes a
                // Flow localization.
                var window = new Flow.UI.LegalTextWindow(this, title, content, Flow.Localization.FlowLocalization.Load(FlowAppUiSettingsStore.ToFlowLocale(_loc.LoadedLocale)));
                // ShowDialog blocks until the legal text window closes, and it is owned by this
                // dialog.
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                TryLogDeliverError("Opening legal file failed.", ex);
                MessageBox.Show(
                    this,
                    _loc.T("about.open_failed_prefix", "Failed to open file:") + " " + ex.Message,
                    "AlnoRex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void TryLogDeliverWarn(string message)
        {
            // Warnings go to the Deliver log service only when the app id is "dlvr", compared
            // case-insensitively; other apps log nothing.
            if (string.Equals(_appInfo?.AppId, "dlvr", StringComparison.OrdinalIgnoreCase))
                AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Warn(message);
        }

        private void TryLogDeliverError(string message, Exception ex)
        {
            // Errors are logged under the same "dlvr" app-id rule as warnings.
            if (string.Equals(_appInfo?.AppId, "dlvr", StringComparison.OrdinalIgnoreCase))
                AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Error(message, ex);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down and throws otherwise, so it runs only on a
            // press.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, or an empty string; for
        /// example ("", " ", "X") gives "X".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return string.Empty;
        }

        public static void ShowUpdateCheckResult(
            Window owner,
            AlnoRexLocalization loc,
            ArcUpdateCheckResult result,
            bool includeUpToDateInfo,
            string helperLanguageCode)
        {
            var title = loc.T("about.update_title", "Updates");
            // A null result or blank message shows the localized "temporarily unavailable" text;
            // otherwise the message is trimmed.
            var message = string.IsNullOrWhiteSpace(result?.Message)
                ? loc.T("about.update_unavailable", "Update check is temporarily unavailable.")
                : result.Message.Trim();
            // The decision is trimmed and lower-cased, so " WARN " matches "warn"; a null result
            // gives an empty decision.
            var decision = (result?.Decision ?? string.Empty).Trim().ToLowerInvariant();
            var hasDownload = !string.IsNullOrWhiteSpace(result?.DownloadUrl);

            // For automatic checks (includeUpToDateInfo false) only warn and block decisions are
            // shown; any other decision returns with no UI.
            var shouldShow = decision == "warn" || decision == "block" || includeUpToDateInfo;
            if (!shouldShow)
                return;

            // Without a download URL the user can only be informed; block uses a warning icon and
            // all other decisions an information icon.
            if (!hasDownload)
            {
                MessageBox.Show(
                    owner,
                    message,
                    title,
                    MessageBoxButton.OK,
                    decision == "block" ? MessageBoxImage.Warning : MessageBoxImage.Information);
                return;
            }

            var askUpdate = MessageBox.Show(
                owner,
                message + Environment.NewLine + Environment.NewLine +
                loc.T("about.update_start_helper_prompt", "Start silent update now?"),
                title,
                MessageBoxButton.YesNo,
                decision == "block" ? MessageBoxImage.Warning : MessageBoxImage.Information);
            // Any answer other than Yes, including closing the box, skips the update.
            if (askUpdate != MessageBoxResult.Yes)
                return;

            // An explicit helper language code wins, trimmed and lower-cased; otherwise the file
            // suffix of the loaded locale is used.
            var lang = string.IsNullOrWhiteSpace(helperLanguageCode)
                ? AlnoRexLocaleResolver.ToFileSuffix(loc.LoadedLocale)
                : helperLanguageCode.Trim().ToLowerInvariant();
            // TryStart reports failure through its error text, which is appended to the localized
            // failure message.
            if (!ArcSilentUpdateLauncher.TryStart(result.DownloadUrl, lang, out var error))
            {
                MessageBox.Show(
                    owner,
                    loc.T("about.update_helper_start_failed", "Failed to start update helper:") + " " + error,
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A started helper only gets a confirmation here; the update itself continues outside
            // this dialog.
            MessageBox.Show(
                owner,
                loc.T("about.update_helper_started", "Update is running in the background."),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
