/*
 * Shows a feedback form that checks the subject and message, collects up to eight screenshot files
 * from a file picker or the clipboard, and sends everything through
 * ArcLicenseRuntime.SubmitFeedbackAsync. The constructor applies texts and theme first, then seeds
 * the body counter and the screenshot list, because later handlers read _loc, _appInfo and brushes
 * from Resources. _screenshotPaths is the shared state: the add, paste and remove handlers change
 * it, RefreshScreenshotsUi copies it into the list box, and Send_Click passes it to the JPEG
 * encoder. When diagnostics are ticked, BuildDump puts together runtime details and either the
 * logger's recent entries or the tails of matching log files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;
using Microsoft.Win32;

namespace AlnoRex.RibbonButtons.Shared.UI
{
    public partial class FeedbackWindow : Window
    {
        /// <summary>
        /// Upper bound on _screenshotPaths. The add and paste handlers check it before opening a
        /// source and again inside their loops. So a selection of 10 files with 6 already attached
        /// adds only 2.
        /// </summary>
        private const int MaxScreenshotCount = 8;
        /// <summary>
        /// When null is passed in, this falls back to the Czech locale for "flow", so every later
        /// T(key, default) call has an instance to use.
        /// </summary>
        private readonly AlnoRexLocalization _loc;
        private readonly IAppUiSettingsStore _settingsStore;
        private readonly AppUiInfo _appInfo;
        /// <summary>
        /// Attached image paths in insertion order, compared case-insensitively for duplicates.
        /// Pasted bitmaps appear here as paths to temp PNG files.
        /// </summary>
        private readonly List<string> _screenshotPaths = new();

        public FeedbackWindow(Window owner, AlnoRexLocalization localization, IAppUiSettingsStore settingsStore, AppUiInfo appInfo)
        {
            InitializeComponent();

            Owner = owner;
            _loc = localization ?? AlnoRexLocalization.Load(AlnoRexLocale.Czech, "flow");
            _settingsStore = settingsStore;
            // Falls back to an instance carrying only the localization's AppId, so
            // BuildSubmittedSubject and BuildDump can read its members without null checks.
            _appInfo = appInfo ?? new AppUiInfo { AppId = _loc.AppId };

            // The help router gets a callback rather than a value, so the locale is looked up each
            // time help is requested.
            ArcDialogHelpRouter.Attach(this, () => ToKbLocale(_loc?.LoadedLocale ?? AlnoRexLocale.Czech));
            ApplyLocalizedTexts();
            // Runs before UpdateBodyCount, which reads SecondaryTextBrush from the same Resources
            // dictionary that is passed to the theme service.
            ApplyTheme();

            // Diagnostics are included by default; the user can untick the box before sending.
            IncludeDumpCheckBox.IsChecked = true;
            UpdateBodyCount();
            RefreshScreenshotsUi();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging the custom title bar moves the window; DragMove is only valid while a mouse
            // button is held down.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BodyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateBodyCount();
        }

        private void UpdateBodyCount()
        {
            // Counts the raw text before the trim done in Send_Click, so leading and trailing
            // spaces count here. A missing box or text shows 0.
            var count = BodyBox?.Text?.Length ?? 0;
            BodyCountLabel.Text = $"{count} / 5000";
            // The warning color applies above 4800, which is the last 200 characters before the
            // 5000 limit. At 4801 the label turns the same fixed color that ShowStatus uses for
            // errors.
            BodyCountLabel.Foreground = count > 4800
                ? new SolidColorBrush(Color.FromRgb(0xCC, 0x44, 0x44))
                : (Brush)Resources["SecondaryTextBrush"];
        }

        /// <summary>
        /// Maps the UI locale to a help language code: English gives en, Russian gives ru, and
        /// Czech or any other value gives cs.
        /// </summary>
        private static string ToKbLocale(AlnoRexLocale locale)
        {
            return locale switch
            {
                AlnoRexLocale.English => "en",
                AlnoRexLocale.Russian => "ru",
                _ => "cs",
            };
        }

        /// <summary>
        /// Validation returns early with an error status before any control is disabled. It runs on
        /// trimmed text, so a body of only spaces counts as empty.
        /// </summary>
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            var subject = SubjectBox.Text?.Trim() ?? string.Empty;
            var body = BodyBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(body))
            {
                ShowStatus(_loc.T("feedback.status_body_required", "Text zprávy je povinný."), true);
                return;
            }

            // The 5000 limit matches the counter label. The 200 subject limit is applied again to
            // the prefixed subject in BuildSubmittedSubject.
            if (body.Length > 5000)
            {
                ShowStatus(_loc.T("feedback.status_body_max", "Text zprávy může mít maximálně 5 000 znaků."), true);
                return;
            }

            if (subject.Length > 200)
            {
                ShowStatus(_loc.T("feedback.status_subject_max", "Předmět může mít maximálně 200 znaků."), true);
                return;
            }

            // The type comes from the selected item's Tag. With nothing selected, or no Tag, it is
            // sent as an empty string.
            var feedbackType = (TypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
            var includeDump = IncludeDumpCheckBox.IsChecked == true;
            // The prefix, the dump and the image encoding are all built before the form is
            // disabled. encodeError is not checked here; it only changes the success message
            // later.
            var submittedSubject = BuildSubmittedSubject(subject);
            var dump = includeDump ? BuildDump() : null;
            string encodeError = null;
            var imagesB64 = ArcFeedbackScreenshotEncoder.EncodeToBase64Jpeg(_screenshotPaths, out encodeError);

            // Every control is switched off, Cancel included, so the buttons cannot send again or
            // close the window while the request is awaited.
            SetFormEnabled(false);
            ShowStatus(_loc.T("feedback.status_sending", "Odesílám..."), false);

            var (success, error) = await ArcLicenseRuntime.SubmitFeedbackAsync(
                submittedSubject, feedbackType, body, includeDump, dump, imagesB64);

            if (success)
            {
                if (!string.IsNullOrWhiteSpace(encodeError))
                    ShowStatus(_loc.T("feedback.status_sent_with_screenshot_warning", "Feedback byl odeslán. Některé screenshoty nešly přiložit."), false);
                else
                    ShowStatus(_loc.T("feedback.status_sent", "Feedback byl odeslán. Děkujeme!"), false);

                // After success, Send stays off so the same feedback is not submitted twice. Only
                // Cancel comes back, relabelled as Close.
                SendButton.IsEnabled = false;
                CancelButton.Content = _loc.T("feedback.btn_close", "Zavřít");
                CancelButton.IsEnabled = true;
            }
            else
            {
                // A null error falls back to the localized unknown-error text. The whole form is
                // then re-enabled so the user can retry with the same input.
                var failMsg = _loc.T("feedback.unknown_error", "neznámá chyba");
                ShowStatus($"{_loc.T("feedback.status_send_failed_prefix", "Odeslání selhalo:")} {error ?? failMsg}", true);
                SetFormEnabled(true);
            }
        }

        /// <summary>
        /// Sets every visible string, including the Content of the combo items. The Tag values that
        /// Send_Click reads are not changed here.
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            Title = _loc.T("feedback.window_title", "Feedback - AlnoRex");
            TitleBarText.Text = _loc.T("feedback.titlebar", "Feedback - AlnoRex Flow");
            TypeLabel.Text = _loc.T("feedback.type", "Typ:");
            TypeNoneItem.Content = _loc.T("feedback.type.none", "Nevybráno");
            TypeBugItem.Content = _loc.T("feedback.type.bug", "Chyba");
            TypeFeedbackItem.Content = _loc.T("feedback.type.feedback", "Zpětná vazba");
            TypeUxItem.Content = _loc.T("feedback.type.ux", "UX");
            TypePerformanceItem.Content = _loc.T("feedback.type.performance", "Výkon");
            TypeOtherItem.Content = _loc.T("feedback.type.other", "Jiné");
            SubjectLabel.Text = _loc.T("feedback.subject", "Předmět:");
            MessageLabel.Text = _loc.T("feedback.message", "Zpráva:");
            IncludeDumpCheckBox.Content = _loc.T("feedback.include_dump", "Přiložit diagnostická data (logy, verze, OS)");
            ScreenshotsLabel.Text = _loc.T("feedback.screenshots", "Screenshoty:");
            AddScreenshotButton.Content = _loc.T("feedback.btn_add_screenshot", "Přidat");
            PasteScreenshotButton.Content = _loc.T("feedback.btn_paste_screenshot", "Vložit ze schránky");
            RemoveScreenshotButton.Content = _loc.T("feedback.btn_remove_screenshot", "Odebrat");
            ScreenshotsHintLabel.Text = _loc.T("feedback.screenshots_hint", "Max 8 screenshotů (včetně 4K), budou odeslány jako příloha feedbacku.");
            CancelButton.Content = _loc.T("feedback.btn_cancel", "Zrušit");
            SendButton.Content = _loc.T("feedback.btn_send", "Odeslat");
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetFormEnabled(bool enabled)
        {
            SubjectBox.IsEnabled = enabled;
            BodyBox.IsEnabled = enabled;
            TypeCombo.IsEnabled = enabled;
            IncludeDumpCheckBox.IsEnabled = enabled;
            ScreenshotsListBox.IsEnabled = enabled;
            AddScreenshotButton.IsEnabled = enabled;
            PasteScreenshotButton.IsEnabled = enabled;
            RemoveScreenshotButton.IsEnabled = enabled;
            SendButton.IsEnabled = enabled;
            CancelButton.IsEnabled = enabled;
        }

        private void AddScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (_screenshotPaths.Count >= MaxScreenshotCount)
            {
                ShowStatus(_loc.T("feedback.screenshots_limit", "Můžete přiložit maximálně 8 screenshotů."), true);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = _loc.T("feedback.screenshot_file_filter", "Obrázky (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"),
                Multiselect = true,
                CheckFileExists = true,
            };

            // ShowDialog returns a nullable bool. Any result other than true, such as cancel,
            // leaves the list unchanged.
            if (dialog.ShowDialog(this) != true)
                return;

            foreach (var fileName in dialog.FileNames)
            {
                // Checked for each file, so once the limit is reached the rest of the selection is
                // dropped without a status message.
                if (_screenshotPaths.Count >= MaxScreenshotCount)
                    break;

                if (!File.Exists(fileName))
                    continue;

                // Paths that are already attached are skipped, comparing case-insensitively.
                if (_screenshotPaths.Any(path => string.Equals(path, fileName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                _screenshotPaths.Add(fileName);
            }

            RefreshScreenshotsUi();
        }

        private void PasteScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (_screenshotPaths.Count >= MaxScreenshotCount)
            {
                ShowStatus(_loc.T("feedback.screenshots_limit", "Můžete přiložit maximálně 8 screenshotů."), true);
                return;
            }

            try
            {
                // The clipboard is tried as image data first and as a file list second. If it
                // holds both, only the image is used.
                if (Clipboard.ContainsImage())
                {
                    var imageSource = Clipboard.GetImage();
                    if (imageSource == null)
                    {
                        ShowStatus(_loc.T("feedback.clipboard_no_image", "Ve schránce není obrázek."), true);
                        return;
                    }

                    // The bitmap is written to a new temp PNG so it joins _screenshotPaths like
                    // any picked file.
                    var tempPath = SaveBitmapToTempPng(imageSource);
                    if (string.IsNullOrWhiteSpace(tempPath) || !File.Exists(tempPath))
                    {
                        ShowStatus(_loc.T("feedback.clipboard_save_failed", "Nepodařilo se uložit obrázek ze schránky."), true);
                        return;
                    }

                    if (_screenshotPaths.Any(path => string.Equals(path, tempPath, StringComparison.OrdinalIgnoreCase)))
                        return;

                    _screenshotPaths.Add(tempPath);
                    RefreshScreenshotsUi();
                    return;
                }

                if (Clipboard.ContainsFileDropList())
                {
                    // Uses the same limit, existence and duplicate rules as AddScreenshot_Click.
                    foreach (var file in Clipboard.GetFileDropList())
                    {
                        if (_screenshotPaths.Count >= MaxScreenshotCount)
                            break;

                        if (!File.Exists(file))
                            continue;

                        if (_screenshotPaths.Any(path => string.Equals(path, file, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        _screenshotPaths.Add(file);
                    }

                    RefreshScreenshotsUi();
                    return;
                }
            }
            catch
            {
                // Any exception from reading the clipboard or writing the PNG ends up here and is
                // reported as a save failure.
                ShowStatus(_loc.T("feedback.clipboard_save_failed", "Nepodařilo se uložit obrázek ze schránky."), true);
                return;
            }

            // Reached only when the clipboard holds neither an image nor a file list.
            ShowStatus(_loc.T("feedback.clipboard_no_image", "Ve schránce není obrázek."), true);
        }

        private void RemoveScreenshot_Click(object sender, RoutedEventArgs e)
        {
            var selectedPath = ScreenshotsListBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selectedPath))
                return;

            // Matching ignores case. Because adds reject case-insensitive duplicates, this removes
            // a single entry.
            _screenshotPaths.RemoveAll(path => string.Equals(path, selectedPath, StringComparison.OrdinalIgnoreCase));
            RefreshScreenshotsUi();
        }

        private void ScreenshotsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RemoveScreenshotButton.IsEnabled = ScreenshotsListBox.SelectedItem != null;
        }

        private void RefreshScreenshotsUi()
        {
            // ItemsSource is cleared and then given a fresh copy so the list box rebuilds.
            // Assigning the same List again would not show changes, as List raises no change
            // notifications.
            ScreenshotsListBox.ItemsSource = null;
            ScreenshotsListBox.ItemsSource = _screenshotPaths.ToList();
            // The rebuild leaves nothing selected, so Remove is disabled after each refresh until
            // the user picks an entry.
            RemoveScreenshotButton.IsEnabled = ScreenshotsListBox.SelectedItem != null;
        }

        private static string SaveBitmapToTempPng(BitmapSource source)
        {
            if (source == null)
                return null;

            // Files go to a fixed subfolder of the user temp path; CreateDirectory does nothing if
            // the folder already exists.
            var folder = Path.Combine(Path.GetTempPath(), "ExampleVendor", "AlnoRex", "FeedbackScreenshots");
            Directory.CreateDirectory(folder);

            // A GUID in N format gives each pasted image a new file name, so repeated pastes never
            // overwrite each other.
            var path = Path.Combine(folder, $"clipboard_{Guid.NewGuid():N}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            // The using declaration disposes the stream when the method ends, after Save has
            // written the PNG.
            using var stream = File.Create(path);
            encoder.Save(stream);
            return path;
        }

        private void ShowStatus(string message, bool isError)
        {
            StatusLabel.Text = message;
            StatusLabel.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(0xCC, 0x44, 0x44))
                : (Brush)Resources["AccentBrush"];
            StatusLabel.Visibility = Visibility.Visible;
        }

        private string BuildSubmittedSubject(string subject)
        {
            // The app id is the first non-blank of _appInfo.AppId, _loc.AppId and "alnorex",
            // trimmed and lower-cased into a bracket tag.
            var appId = FirstNonEmpty(_appInfo.AppId, _loc.AppId, "alnorex").Trim();
            var prefix = "[" + appId.ToLowerInvariant() + "]";
            var clean = string.IsNullOrWhiteSpace(subject) ? string.Empty : subject.Trim();
            // A subject that already starts with the tag, in any case, is returned as it is,
            // skipping the 200 cap. For example, AppId "Flow" with "Crash on save" gives "[flow]
            // Crash on save", and an empty subject gives "[flow]".
            if (clean.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return clean;

            var result = string.IsNullOrWhiteSpace(clean) ? prefix : prefix + " " + clean;
            // The 200 cut applies to the combined text, so a subject close to 200 characters loses
            // its end to make room for the tag.
            return result.Length > 200 ? result.Substring(0, 200) : result;
        }

        /// <summary>
        /// Builds the diagnostic text in two parts: a system block with module, display name,
        /// runtime, OS, architecture, UTC time in round-trip format and the log file path, then a
        /// logs block. Each probe that could throw is wrapped, so a failure drops only that line.
        /// </summary>
        private string BuildDump()
        {
            var sb = new StringBuilder();
            var appId = FirstNonEmpty(_appInfo.AppId, _loc.AppId, "alnorex");
            sb.AppendLine("=== System ===");
            sb.AppendLine($"Module:    {appId}");
            sb.AppendLine($"App:       {FirstNonEmpty(_appInfo.AppDisplayName, _appInfo.AppName, appId)}");
            try { sb.AppendLine("AlnoRex:  1.6.2"); }
            catch { }

            try { sb.AppendLine($"Runtime:   {RuntimeInformation.FrameworkDescription}"); }
            catch { }

            try { sb.AppendLine($"OS:        {RuntimeInformation.OSDescription}"); }
            catch { }

            try { sb.AppendLine($"Arch:      {RuntimeInformation.ProcessArchitecture}"); }
            catch { }

            sb.AppendLine($"UTC:       {DateTime.UtcNow:o}");
            try { sb.AppendLine($"LogFile:   {AlnoRex.Utils.ArcLogger.GetLogFilePath()}"); }
            catch { }

            AppendPath(sb, "AppData", _appInfo.AppDataFolder);
            AppendPath(sb, "Logs", _appInfo.LogsFolder);
            sb.AppendLine();

            // The flow module takes its recent logs from ArcLogger.GetDump. Other modules scan
            // their logs and app data folders instead.
            if (string.Equals(appId, "flow", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("=== Flow recent logs ===");
                try
                {
                    var dump = AlnoRex.Utils.ArcLogger.GetDump(200);
                    sb.AppendLine(string.IsNullOrWhiteSpace(dump) ? "(no entries)" : dump);
                }
                catch
                {
                    sb.AppendLine("(log read failed)");
                }
            }
            else
            {
                AppendAppLogs(sb, appId, _appInfo.LogsFolder, _appInfo.AppDataFolder);
            }

            // Trim removes the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        private static void AppendAppLogs(StringBuilder sb, string appId, params string[] folders)
        {
            // Holds full paths, so a folder passed twice, such as LogsFolder equal to
            // AppDataFolder, is not read twice. Its count also shows whether any log was added.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    continue;

                // Only *.log files at the top level of the folder are read, sorted by full path;
                // subfolders are not searched.
                foreach (var path in Directory.GetFiles(folder, "*.log").OrderBy(x => x))
                {
                    var name = Path.GetFileName(path) ?? string.Empty;
                    // When appId is "alnorex", every *.log file in the folder is taken. Otherwise
                    // only files whose name contains appId, ignoring case, are included.
                    if (!string.IsNullOrWhiteSpace(appId)
                        && name.IndexOf(appId, StringComparison.OrdinalIgnoreCase) < 0
                        && !string.Equals(appId, "alnorex", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!seen.Add(path))
                        continue;

                    sb.AppendLine();
                    sb.AppendLine("=== " + name + " ===");
                    sb.AppendLine(ReadTail(path, 200));
                }
            }

            // Written when no file matched in any folder, so the dump always shows a logs section
            // for non-flow modules.
            if (seen.Count == 0)
            {
                sb.AppendLine();
                sb.AppendLine("=== " + appId + " logs ===");
                sb.AppendLine("(no app-specific logs found)");
            }
        }

        private static string ReadTail(string path, int maxLines)
        {
            try
            {
                var lines = File.ReadAllLines(path);
                // Keeps the last maxLines lines. A 350-line file skips 150 and returns 200, and a
                // shorter file is returned whole. The whole file is read into memory first.
                return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - maxLines)));
            }
            catch
            {
                return "(log read failed)";
            }
        }

        private static void AppendPath(StringBuilder sb, string label, string path)
        {
            // Blank paths are left out of the dump rather than printed empty.
            if (!string.IsNullOrWhiteSpace(path))
                sb.AppendLine(label + ":    " + path);
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, trimmed. For example,
        /// (null, "  Flow ", "alnorex") gives "Flow". If every value is blank, it returns an empty
        /// string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        private void ApplyTheme()
        {
            // With no settings store, theme mode Auto is applied. The animation is off because the
            // window is not yet shown.
            AlnoRexThemeService.Apply(Resources, _settingsStore?.GetThemeMode() ?? AlnoRexThemeMode.Auto);
        }
    }
}
