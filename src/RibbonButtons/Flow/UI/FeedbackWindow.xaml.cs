/*
 * Runs a feedback dialog that collects a subject, a typed message, optional diagnostic text and up
 * to eight screenshot files, then submits them through the licensing runtime. Screenshots are kept
 * as file paths in one list; picking files, pasting from the clipboard and removing entries all
 * edit that list and then rebuild the list box from a copy. Clipboard images are first written to
 * PNG files in the temp folder so they join the list as paths too. On send, the paths are encoded
 * to Base64 JPEG and the form is disabled while the asynchronous submit runs. Colors come from
 * brush resources replaced at startup according to the stored theme setting or, failing that,
 * Revit's theme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Utils;
using Microsoft.Win32;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using PngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class FeedbackWindow : Window
    {
        /// <summary>
        /// Checked before opening the file dialog or reading the clipboard, and again for each file
        /// added in a loop, so a multi-file pick stops at eight.
        /// </summary>
        private const int MaxScreenshotCount = 8;

        /// <summary>
        /// Holds every attached screenshot path, with duplicates rejected case-insensitively; the
        /// list box only ever shows copies of this list.
        /// </summary>
        private readonly List<string> _screenshotPaths = new List<string>();
        private readonly FlowLocalization _loc;

        public FeedbackWindow(Window owner, FlowLocalization localization)
        {
            InitializeComponent();
            Owner = owner;
            // A null localization falls back to the Czech set, so every later _loc.T call has a
            // target.
            _loc = localization ?? FlowLocalization.Load(FlowLocale.Czech);
            // The lambda is evaluated whenever the help router asks, so it reports the locale that
            // is loaded at that moment.
            ArcDialogHelpRouter.Attach(this, () =>
            {
                var loaded = _loc?.LoadedLocale ?? FlowLocale.Czech;
                return ToKbLocale(loaded);
            });

            // The theme is applied before UpdateBodyCount and ShowStatus can run, because both
            // read SecondaryTextBrush or AccentBrush from Resources.
            ApplyLocalizedTexts();
            ApplyThemeFromRevit();
            IncludeDumpCheckBox.IsChecked = true; // default ON
            UpdateBodyCount();
            RefreshScreenshotsUi();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the custom title bar move the window, and it is only called while the
            // reporting button is still down.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BodyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateBodyCount();
        }

        /// <summary>
        /// Counts the raw text, so leading and trailing spaces count here even though Send_Click
        /// trims before its own 5000 check.
        /// </summary>
        private void UpdateBodyCount()
        {
            int n = BodyBox?.Text?.Length ?? 0;
            BodyCountLabel.Text = n + " / 5000";
            // Turns red above 4800 characters as a warning before the limit; for example, 4801
            // characters shows "4801 / 5000" in red, while 4800 keeps the secondary color.
            BodyCountLabel.Foreground = n > 4800
                ? new SolidColorBrush(Color.FromRgb(0xCC, 0x44, 0x44))
                : (SolidColorBrush)Resources["SecondaryTextBrush"];
        }

        private static string ToKbLocale(FlowLocale locale)
        {
            // Any locale other than English or Russian, Czech included, maps to "cs".
            switch (locale)
            {
                case FlowLocale.English: return "en";
                case FlowLocale.Russian: return "ru";
                default: return "cs";
            }
        }

        /// <summary>
        /// Checks the limits in order and stops at the first failure: an empty trimmed body, a body
        /// over 5000 characters, then a subject over 200.
        /// </summary>
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            string body = (BodyBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(body))
            {
                ShowStatus(_loc.T("feedback.status_body_required", "Text zprávy je povinný."), isError: true);
                return;
            }
            if (body.Length > 5000)
            {
                ShowStatus(_loc.T("feedback.status_body_max", "Text zprávy může mít maximálně 5 000 znaků."), isError: true);
                return;
            }
            string subject = (SubjectBox.Text ?? "").Trim();
            if (subject.Length > 200)
            {
                ShowStatus(_loc.T("feedback.status_subject_max", "Předmět může mít maximálně 200 znaků."), isError: true);
                return;
            }

            // The type is the Tag of the selected combo item, or an empty string when nothing is
            // selected or the item has no Tag.
            string feedbackType = (TypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "";
            bool includeDump = IncludeDumpCheckBox.IsChecked == true;
            string dump = includeDump ? BuildDump() : null;
            // The dump and screenshot encoding are built before the form is disabled; a warning
            // from the encoder does not stop the send and only changes the success message.
            var screenshotBase64 = ArcFeedbackScreenshotEncoder.EncodeToBase64Jpeg(_screenshotPaths, out string screenshotWarning);

            // The form stays disabled for the whole await so the message cannot be edited or sent
            // twice while the request is running.
            SetFormEnabled(false);
            ShowStatus(_loc.T("feedback.status_sending", "Odesílám..."), isError: false);

            var (ok, err) = await ArcLicenseRuntime.SubmitFeedbackAsync(subject, feedbackType, body, includeDump, dump, screenshotBase64);

            // On success the inputs stay disabled and only Cancel is re-enabled, relabeled as
            // Close, so the same feedback cannot be sent again from this window.
            if (ok)
            {
                if (!string.IsNullOrWhiteSpace(screenshotWarning))
                {
                    ShowStatus(_loc.T("feedback.status_sent_with_screenshot_warning", "Feedback byl odeslán. Některé screenshoty nešly přiložit."), isError: false);
                }
                else
                {
                    ShowStatus(_loc.T("feedback.status_sent", "Feedback byl odeslán. Děkujeme!"), isError: false);
                }
                SendButton.IsEnabled = false;
                CancelButton.IsEnabled = true;
                CancelButton.Content = _loc.T("feedback.btn_close", "Zavřít");
            }
            else
            {
                // A null error from the submit call is shown as the localized unknown-error text;
                // the form is re-enabled so the user can retry.
                string fallbackErr = _loc.T("feedback.unknown_error", "neznámá chyba");
                ShowStatus(_loc.T("feedback.status_send_failed_prefix", "Odeslání selhalo:") + " " + (err ?? fallbackErr), isError: true);
                SetFormEnabled(true);
            }
        }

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

        /// <summary>
        /// Cancel is included, so while a send is running the window cannot be closed from its own
        /// buttons.
        /// </summary>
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

        /// <summary>
        /// After the dialog, each chosen file is skipped if it no longer exists or is already
        /// listed, and the loop stops once the limit is reached.
        /// </summary>
        private void AddScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (_screenshotPaths.Count >= MaxScreenshotCount)
            {
                ShowStatus(_loc.T("feedback.screenshots_limit", "Můžete přiložit maximálně 8 screenshotů."), isError: true);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = _loc.T("feedback.screenshot_file_filter", "Obrázky (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"),
                Multiselect = true,
                CheckFileExists = true
            };

            if (dialog.ShowDialog(this) != true)
                return;

            foreach (var fileName in dialog.FileNames)
            {
                if (_screenshotPaths.Count >= MaxScreenshotCount)
                    break;
                if (!File.Exists(fileName))
                    continue;
                // Paths are compared ignoring case, so the same file picked with different casing
                // is attached once.
                if (_screenshotPaths.Any(path => string.Equals(path, fileName, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _screenshotPaths.Add(fileName);
            }

            RefreshScreenshotsUi();
        }

        /// <summary>
        /// Tries a bitmap on the clipboard first, then a file drop list; when neither is present,
        /// it ends with the no-image message.
        /// </summary>
        private void PasteScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (_screenshotPaths.Count >= MaxScreenshotCount)
            {
                ShowStatus(_loc.T("feedback.screenshots_limit", "Můžete přiložit maximálně 8 screenshotů."), isError: true);
                return;
            }

            try
            {
                // A single image adds one entry without a per-item limit check, since the check
                // above already guarantees room for one more.
                if (System.Windows.Clipboard.ContainsImage())
                {
                    var source = System.Windows.Clipboard.GetImage();
                    if (source == null)
                    {
                        ShowStatus(_loc.T("feedback.clipboard_no_image", "Ve schránce není obrázek."), isError: true);
                        return;
                    }
                    var tempPath = SaveBitmapToTempPng(source);
                    // An empty path or a file missing after the save is treated as a failed save
                    // rather than added to the list.
                    if (string.IsNullOrWhiteSpace(tempPath) || !File.Exists(tempPath))
                    {
                        ShowStatus(_loc.T("feedback.clipboard_save_failed", "Nepodařilo se uložit obrázek ze schránky."), isError: true);
                        return;
                    }
                    if (_screenshotPaths.Any(path => string.Equals(path, tempPath, StringComparison.OrdinalIgnoreCase)))
                        return;
                    _screenshotPaths.Add(tempPath);
                    RefreshScreenshotsUi();
                    return;
                }

                if (System.Windows.Clipboard.ContainsFileDropList())
                {
                    // Dropped files follow the same rules as picked files: the limit stops the
                    // loop, and missing or already-listed paths are skipped.
                    foreach (var file in System.Windows.Clipboard.GetFileDropList())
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
                ShowStatus(_loc.T("feedback.clipboard_save_failed", "Nepodařilo se uložit obrázek ze schránky."), isError: true);
                return;
            }

            ShowStatus(_loc.T("feedback.clipboard_no_image", "Ve schránce není obrázek."), isError: true);
        }

        private void RemoveScreenshot_Click(object sender, RoutedEventArgs e)
        {
            var selectedPath = ScreenshotsListBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selectedPath))
                return;

            // Removes every entry equal to the selection ignoring case, which matches how
            // duplicates are rejected when adding.
            _screenshotPaths.RemoveAll(path => string.Equals(path, selectedPath, StringComparison.OrdinalIgnoreCase));
            RefreshScreenshotsUi();
        }

        private void ScreenshotsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RemoveScreenshotButton.IsEnabled = ScreenshotsListBox.SelectedItem != null;
        }

        /// <summary>
        /// ItemsSource is cleared and then set to a fresh copy because the plain List raises no
        /// change notifications, so reassigning the same instance would not refresh the list box.
        /// </summary>
        private void RefreshScreenshotsUi()
        {
            ScreenshotsListBox.ItemsSource = null;
            ScreenshotsListBox.ItemsSource = _screenshotPaths.ToList();
            // Remove is enabled only when an item is still selected after the rebind.
            RemoveScreenshotButton.IsEnabled = ScreenshotsListBox.SelectedItem != null;
        }

        /// <summary>
        /// Writes the image into a fixed subfolder of the user temp folder, creating it when
        /// needed, under a name built from a new GUID, and returns that path.
        /// </summary>
        private static string SaveBitmapToTempPng(System.Windows.Media.Imaging.BitmapSource source)
        {
            if (source == null)
                return null;

            var dir = Path.Combine(Path.GetTempPath(), "Torvirel", "AlnoRex", "FeedbackScreenshots");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "clipboard_" + Guid.NewGuid().ToString("N") + ".png");

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = File.Create(path))
                encoder.Save(stream);

            return path;
        }

        private void ShowStatus(string message, bool isError)
        {
            StatusLabel.Text = message;
            // Errors use a fixed red; other messages use the current AccentBrush, which the theme
            // may have replaced.
            StatusLabel.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(0xCC, 0x44, 0x44))
                : (SolidColorBrush)Resources["AccentBrush"];
            StatusLabel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Each system line has its own try block, so a failure drops only that line and the rest
        /// of the report is still built.
        /// </summary>
        private static string BuildDump()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== System ===");
            try { sb.AppendLine("AlnoRex:  1.4.0"); } catch { }
            try { sb.AppendLine("Runtime:   " + RuntimeInformation.FrameworkDescription); } catch { }
            try { sb.AppendLine("OS:        " + RuntimeInformation.OSDescription); } catch { }
            try { sb.AppendLine("Arch:      " + RuntimeInformation.ProcessArchitecture); } catch { }
            sb.AppendLine("UTC:       " + DateTime.UtcNow.ToString("o"));
            try { sb.AppendLine("LogFile:   " + ArcLogger.GetLogFilePath()); } catch { }
            sb.AppendLine();
            sb.AppendLine("=== Recent logs ===");
            try
            {
                // Requests the log tail with an argument of 200; an empty or whitespace result is
                // written as "(no entries)".
                var tail = ArcLogger.GetDump(200);
                sb.AppendLine(string.IsNullOrWhiteSpace(tail) ? "(no entries)" : tail);
            }
            catch
            {
                sb.AppendLine("(log read failed)");
            }
            // The final Trim removes the blank line that AppendLine leaves at the end.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Both branches set the same eleven resource keys, so any brush added to one palette has
        /// to be added to the other.
        /// </summary>
        private void ApplyThemeFromRevit()
        {
            if (ResolveIsDarkTheme())
            {
                SetBrush("WindowBackgroundBrush", "#FF1E1F22");
                SetBrush("PanelBackgroundBrush", "#FF24262B");
                SetBrush("InputBackgroundBrush", "#FF2F3238");
                SetBrush("BorderBrush", "#FF3A3E46");
                SetBrush("TextBrush", "#FFF2F4F8");
                SetBrush("SecondaryTextBrush", "#FFADB3C0");
                SetBrush("AccentBrush", "#FF56C38A");

                SetBrush("ComboClosedTextBrush", "#FFF2F4F8");
                SetBrush("ComboClosedHoverBackgroundBrush", "#FF353941");
                SetBrush("ComboClosedFocusBackgroundBrush", "#FF394047");
                SetBrush("ComboItemOutlineBrush", "#FF56C38A");
            }
            else
            {
                SetBrush("WindowBackgroundBrush", "#FFF0F2F5");
                SetBrush("PanelBackgroundBrush", "#FFFFFFFF");
                SetBrush("InputBackgroundBrush", "#FFF7F9FC");
                SetBrush("BorderBrush", "#FFD0D7E2");
                SetBrush("TextBrush", "#FF1F2733");
                SetBrush("SecondaryTextBrush", "#FF5B6472");
                SetBrush("AccentBrush", "#FF2F9E64");

                SetBrush("ComboClosedTextBrush", "#FF1F2733");
                SetBrush("ComboClosedHoverBackgroundBrush", "#FFE8EEF5");
                SetBrush("ComboClosedFocusBackgroundBrush", "#FFDFE7F2");
                SetBrush("ComboItemOutlineBrush", "#FF2F9E64");
            }
        }

        /// <summary>
        /// Reads Revit's current theme through reflection, so this code needs no compile-time
        /// reference to the Revit UI assembly.
        /// </summary>
        private static bool IsRevitDarkTheme()
        {
            try
            {
                var runtimeType = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                var currentThemeProp = runtimeType?.GetProperty(
                    "CurrentTheme",
                    BindingFlags.Public | BindingFlags.Static);
                // If the type or property cannot be found, the chain yields an empty string and
                // the result is light; any exception also gives light.
                var currentTheme = currentThemeProp?.GetValue(null)?.ToString() ?? string.Empty;
                // Matches "Dark" anywhere in the theme's text, ignoring case.
                return currentTheme.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An explicit Dark setting wins, and any non-default mode other than Dark means light;
        /// only the enum's default value defers to Revit's theme.
        /// </summary>
        private static bool ResolveIsDarkTheme()
        {
            FlowThemeMode mode = FlowSettingsStore.GetThemeMode();
            if (mode == FlowThemeMode.Dark)
                return true;
            if (mode != default(FlowThemeMode))
                return false;

            return IsRevitDarkTheme();
        }

        private void SetBrush(string key, string hex)
        {
            // Assigns a new brush under the key in this window's own Resources, replacing any
            // brush defined there earlier.
            Resources[key] = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }
    }

    /// <summary>
    /// Describes one option of a choice dialog: a key, the text shown for it, and flags for the
    /// default and cancel choices.
    /// </summary>
    public sealed class FlowChoiceDialogOption
    {
        public string Key { get; set; }
        public string Text { get; set; }
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
    }
}
