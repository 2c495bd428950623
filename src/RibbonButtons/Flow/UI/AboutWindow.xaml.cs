/*
 * The About window for the Flow ribbon tools, plus static helpers that report update checks. The
 * constructor themes the window from the saved theme mode or Revit's theme, then fills labels
 * through the localization object, loads a logo and shows the version, author and settings folder.
 * The buttons open the settings folder in the shell or show a legal markdown file from disk in
 * LegalTextWindow. RunManualUpdateCheckAsync queries the update service and hands the result to
 * ShowUpdateCheckResult. That method picks a message box or a code-built dialog, which renders
 * release notes with a small line-based markdown reader, and it can start the silent update
 * helper.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Threading.Tasks;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.RibbonButtons.Flow.Localization;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Never null once the constructor has run, because a missing localization falls back to
        /// the Czech one; every label and message in the instance methods reads from it.
        /// </summary>
        private readonly FlowLocalization _loc;
        /// <summary>
        /// Resolved once in the constructor and reused both for the displayed path and for the
        /// open-folder button.
        /// </summary>
        private readonly string _settingsFolderPath;
        public AboutWindow(Window owner, string version, string author, FlowLocalization localization)
        {
            // Must run first so the named XAML elements used by the calls below exist.
            // ApplyThemeFromRevit can run before _loc is assigned because it only reads settings
            // and writes window resources.
            InitializeComponent();
            Owner = owner;
            ApplyThemeFromRevit();
            _loc = localization ?? FlowLocalization.Load(FlowLocale.Czech);
            // The locale lambda is evaluated whenever help is requested, not now, so it reads _loc
            // after the assignment above; the null-conditional still falls back to Czech.
            ArcDialogHelpRouter.Attach(
                this,
                () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech),
                null,
                null);
            ApplyLocalizedTexts();
            TrySetBrandLogo();
            _settingsFolderPath = ResolveSettingsFolderPath();
            // The path is shown as plain text; the folder itself may not exist yet and is only
            // created when the open button is clicked.
            SettingsFolderPathText.Text = _settingsFolderPath;
            VersionLabel.Text = _loc.T("about.version_prefix", "Verze:") + " " + version;
            AuthorLabel.Text = _loc.T("about.author_prefix", "Autor:") + " " + author;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs a pressed mouse button, so the window is only moved while the press
            // that raised this event is still down; this lets the custom title bar drag the
            // window.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void ShowEula_Click(object sender, RoutedEventArgs e)
        {
            // The EULA file name follows the loaded locale, while the third-party notices below
            // use one file for all languages.
            OpenLegalMarkdownFile(
                GetLocalizedEulaFileName(),
                _loc.T("about.eula_missing", "Soubor EULA nebyl nalezen."));
        }

        private void ShowThirdParty_Click(object sender, RoutedEventArgs e)
        {
            OpenLegalMarkdownFile(
                "THIRD_PARTY_NOTICES.md",
                _loc.T("about.third_party_missing", "Soubor THIRD_PARTY_NOTICES nebyl nalezen."));
        }

        private void OpenSettingsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Creating the folder first means the shell never gets a path that does not exist;
                // CreateDirectory does nothing when the folder is already there.
                Directory.CreateDirectory(_settingsFolderPath);
                // UseShellExecute hands the folder path to the shell, which opens it in the file
                // browser rather than trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _settingsFolderPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Any failure, from creating the folder or from the shell, ends up here and shows
                // the exception message after a localized prefix, owned by this window.
                MessageBox.Show(
                    this,
                    _loc.T("about.settings_folder_open_failed", "Složku nastavení se nepodařilo otevřít:") + " " + ex.Message,
                    "AlnoRex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs a user-triggered update check and always reports the outcome, including the
        /// up-to-date case. Any exception, a cancellation included, is caught and shown as a
        /// warning box without an owner window.
        /// </summary>
        internal static async Task RunManualUpdateCheckAsync(
            Window owner,
            FlowLocalization localization,
            string helperLanguageCode,
            CancellationToken cancellationToken)
        {
            var loc = localization ?? FlowLocalization.Load(FlowLocale.Czech);
            try
            {
                var service = new ArcUpdateCheckService();
                string localeSuffix = FlowLocaleResolver.ToFileSuffix(loc.LoadedLocale);
                // ConfigureAwait(true) resumes on the captured context, so with a UI caller the
                // dialogs below open on the UI thread.
                var result = await service.CheckManualAsync(localeSuffix, cancellationToken).ConfigureAwait(true);
                // includeUpToDateInfo is true here, so even a result with no warn or block
                // decision produces a dialog.
                ShowUpdateCheckResult(owner, loc, result, includeUpToDateInfo: true, helperLanguageCode: helperLanguageCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    loc.T("about.update_title", "Aktualizace"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Maps the loaded locale to the code passed to the help router: English gives "en",
        /// Russian gives "ru", and Czech or any other value gives "cs".
        /// </summary>
        private static string ToKbLocale(FlowLocale locale)
        {
            switch (locale)
            {
                case FlowLocale.English:
                    return "en";
                case FlowLocale.Russian:
                    return "ru";
                default:
                    return "cs";
            }
        }

        /// <summary>
        /// Same locale mapping as ToKbLocale, but to file names; any locale other than Russian or
        /// English reads the Czech EULA.
        /// </summary>
        private string GetLocalizedEulaFileName()
        {
            switch (_loc.LoadedLocale)
            {
                case FlowLocale.Russian:
                    return "EULA.ru.md";
                case FlowLocale.English:
                    return "EULA.en.md";
                default:
                    return "EULA.cs.md";
            }
        }

        private void OpenLegalMarkdownFile(string fileName, string notFoundMessage)
        {
            // The files are looked up in docs/legal next to this assembly. If GetDirectoryName
            // returns null, the empty fallback makes the path relative to the current directory.
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string filePath = Path.Combine(assemblyDir, "docs", "legal", fileName);

            // A missing file only shows the given warning text and never opens the reader window.
            if (!File.Exists(filePath))
            {
                MessageBox.Show(notFoundMessage, "AlnoRex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string text = File.ReadAllText(filePath);
                // The reader title is the file name without its last extension, so "EULA.en.md" is
                // shown as "EULA.en".
                string title = Path.GetFileNameWithoutExtension(filePath);
                var reader = new LegalTextWindow(this, title, text, _loc);
                // Modal and owned by this window, so the About window stays blocked until the
                // reader is closed.
                reader.ShowDialog();
            }
            catch (Exception ex)
            {
                // Read errors and errors while building the reader window are both reported as an
                // error box with the exception message.
                MessageBox.Show(
                    _loc.T("about.open_failed_prefix", "Soubor se nepodařilo otevřít:") + " " + ex.Message,
                    "AlnoRex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same theme decision as ApplyThemeFromRevit, so the white logo goes with the
        /// dark palette and the black logo with the light one.
        /// </summary>
        private void TrySetBrandLogo()
        {
            bool isDarkTheme = ResolveIsDarkTheme();
            string logoFileName = isDarkTheme ? "AlnoRexLogo_White.png" : "AlnoRexLogo_Black.png";

            try
            {
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var uri = new Uri($"pack://application:,,,/{assemblyName};component/assets/{logoFileName}", UriKind.Absolute);
                // Any failure to build the URI or load the bitmap drops to the catch, which leaves
                // the logo empty instead of failing the window.
                BrandLogoImage.Source = BitmapFrame.Create(uri);
            }
            catch
            {
                BrandLogoImage.Source = null;
            }
        }

        private void ApplyLocalizedTexts()
        {
            // Each call passes a key together with a Czech text, so labels still have readable
            // text when a key is not found in the loaded language.
            Title = _loc.T("about.window_title", "Flow - AlnoRex - O aplikaci");
            TitleBarText.Text = _loc.T("about.titlebar", "AlnoRex Flow - O aplikaci");
            HeaderTitleText.Text = _loc.T("about.header", "AlnoRex Flow");
            LibrariesLabel.Text = _loc.T("about.libraries", "Použité knihovny:");
            SettingsFolderLabel.Text = _loc.T("about.settings_folder_label", "Složka nastavení:");
            OpenSettingsFolderButton.Content = _loc.T("about.btn_open_settings_folder", "->  Otevřít složku nastavení");
            ThirdPartyHintText.Text = _loc.T("about.third_party_hint", "Detailní seznam a licence jsou v THIRD_PARTY_NOTICES.");
            EulaButton.Content = _loc.T("about.btn_eula", "->  Zobrazit EULA");
            ThirdPartyButton.Content = _loc.T("about.btn_third_party", "->  Zobrazit licence třetích stran");
            CloseButton.Content = _loc.T("about.btn_close", "Zavřít");
        }

        /// <summary>
        /// Normalizes the decision text, so " Block " becomes "block". A warn or block result with
        /// a download URL offers the silent update: through the markdown dialog when there are
        /// release notes, otherwise through a Yes/No box. Without a URL it shows the notes dialog
        /// or a plain box, and it always returns inside that branch. Any other decision, a null
        /// result included, is only shown when includeUpToDateInfo is true.
        /// </summary>
        internal static void ShowUpdateCheckResult(
            Window owner,
            FlowLocalization localization,
            ArcUpdateCheckResult result,
            bool includeUpToDateInfo,
            string helperLanguageCode = null)
        {
            var loc = localization ?? FlowLocalization.Load(FlowLocale.Czech);
            string title = loc.T("about.update_title", "Aktualizace");
            // A null result or decision becomes an empty string, which skips the warn/block branch
            // and is treated like an up-to-date answer.
            string decision = (result?.Decision ?? string.Empty).Trim().ToLowerInvariant();
            string body = BuildUpdateDialogBody(loc, result);
            bool hasDownloadUrl = !string.IsNullOrWhiteSpace(result?.DownloadUrl);
            // The notes are trimmed before the check, so notes made only of whitespace count as
            // absent and lead to the plain message box path.
            bool hasReleaseNotes = !string.IsNullOrWhiteSpace((result?.ReleaseNotes ?? string.Empty).Trim());

            if (decision == "warn" || decision == "block")
            {
                if (hasDownloadUrl)
                {
                    bool startNow;
                    if (hasReleaseNotes)
                    {
                        // Passing isBlocking as true for "block" makes the message bold in the
                        // dialog; the Yes/No path below marks the same case with a warning icon
                        // instead.
                        startNow = ShowUpdateDialogWithMarkdown(owner, loc, title, body, (result?.ReleaseNotes ?? string.Empty).Trim(), showStartButton: true, decision == "block");
                    }
                    else
                    {
                        MessageBoxResult confirm = MessageBox.Show(
                            owner,
                            body + "\n\n" +
                            loc.T(
                                "about.update_start_helper_prompt",
                                "Spustit tichou aktualizaci?\nAktualizace se automaticky dokončí po zavření všech instancí Revitu."),
                            title,
                            MessageBoxButton.YesNo,
                            decision == "block" ? MessageBoxImage.Warning : MessageBoxImage.Information);

                        startNow = confirm == MessageBoxResult.Yes;
                    }

                    if (startNow)
                    {
                        // An explicit helper code is trimmed and lower-cased, so " EN " becomes
                        // "en"; without one, the code comes from the loaded locale's file suffix.
                        string langCode = string.IsNullOrWhiteSpace(helperLanguageCode)
                            ? FlowLocaleResolver.ToFileSuffix(loc.LoadedLocale)
                            : helperLanguageCode.Trim().ToLowerInvariant();
                        // result cannot be null here because hasDownloadUrl was true. When the
                        // start fails, the launcher's error text is shown after a localized
                        // prefix.
                        if (!ArcSilentUpdateLauncher.TryStart(result.DownloadUrl, langCode, out string error))
                        {
                            string startFailed = loc.T("about.update_helper_start_failed", "Nepodařilo se spustit update helper:");
                            MessageBox.Show(owner, startFailed + " " + error, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            MessageBox.Show(
                                owner,
                                loc.T("about.update_helper_started", "Aktualizace běží na pozadí.\nPo zavření všech instancí Revitu proběhne instalace automaticky."),
                                title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                    // Returns whether or not the user chose to start, so a warn or block result
                    // never falls through to the up-to-date messages.
                    return;
                }

                if (hasReleaseNotes)
                {
                    ShowUpdateDialogWithMarkdown(owner, loc, title, body, (result?.ReleaseNotes ?? string.Empty).Trim(), showStartButton: false, decision == "block");
                    return;
                }

                MessageBox.Show(
                    owner,
                    body,
                    title,
                    MessageBoxButton.OK,
                    decision == "block" ? MessageBoxImage.Warning : MessageBoxImage.Information);
                return;
            }

            // Callers that pass false hear nothing unless an update is warned about or required.
            if (!includeUpToDateInfo)
                return;

            if (hasReleaseNotes)
            {
                ShowUpdateDialogWithMarkdown(owner, loc, title, body, (result?.ReleaseNotes ?? string.Empty).Trim(), showStartButton: false, isBlocking: false);
                return;
            }

            MessageBox.Show(
                owner,
                body,
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// The server message is trimmed; when it is empty or missing, a localized "temporarily
        /// unavailable" text is used, so a dialog never has an empty body.
        /// </summary>
        private static string BuildUpdateDialogBody(FlowLocalization loc, ArcUpdateCheckResult result)
        {
            string text = (result?.Message ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                text = loc.T("about.update_unavailable", "Kontrola aktualizací je dočasně nedostupná.");
            return text;
        }

        /// <summary>
        /// Builds a resizable modal dialog entirely in code: the message, a notes label, the
        /// rendered notes and a button row. It returns true only when the start button was clicked;
        /// the close button and the window's own close button both return false.
        /// </summary>
        private static bool ShowUpdateDialogWithMarkdown(
            Window owner,
            FlowLocalization loc,
            string title,
            string message,
            string markdownNotes,
            bool showStartButton,
            bool isBlocking)
        {
            var dialog = new Window
            {
                Title = title,
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Width = 760d,
                Height = 640d,
                ResizeMode = ResizeMode.CanResize,
                MinWidth = 620d,
                MinHeight = 460d,
                Background = Brushes.White
            };

            // Four rows: message, notes label, a star row so the notes area takes all the spare
            // height on resize, and the button area.
            var root = new Grid { Margin = new Thickness(14d) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Repeats the empty-message fallback, since this method can be called with any message
            // text.
            var messageText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(message)
                    ? loc.T("about.update_unavailable", "Kontrola aktualizací je dočasně nedostupná.")
                    : message.Trim(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 0d, 0d, 10d),
                FontWeight = isBlocking ? FontWeights.SemiBold : FontWeights.Normal
            };
            Grid.SetRow(messageText, 0);
            root.Children.Add(messageText);

            var notesLabel = new TextBlock
            {
                Text = loc.T("about.update_release_notes", "Poznámky k vydání:"),
                Margin = new Thickness(0d, 0d, 0d, 6d),
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetRow(notesLabel, 1);
            root.Children.Add(notesLabel);

            // Read-only with IsDocumentEnabled off, so the rendered notes are only shown and never
            // edited. The fixed colors do not follow the About window theme, just as the dialog
            // background is fixed white.
            var notesRich = new RichTextBox
            {
                IsReadOnly = true,
                IsDocumentEnabled = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0d, 0d, 0d, 12d),
                BorderThickness = new Thickness(1d),
                BorderBrush = new SolidColorBrush(Color.FromRgb(208, 215, 226)),
                Background = new SolidColorBrush(Color.FromRgb(247, 249, 252)),
                Document = BuildMarkdownDocument(markdownNotes ?? string.Empty)
            };
            Grid.SetRow(notesRich, 2);
            root.Children.Add(notesRich);

            var buttonsBar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            var actionsPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            // Captured by the start button handler and read after ShowDialog returns; this flag,
            // not DialogResult, is the method's result.
            bool startRequested = false;
            // The hint and start button are only added when the caller offers the silent update,
            // so in the other cases only the close button appears.
            if (showStartButton)
            {
                var hint = new TextBlock
                {
                    Text = loc.T("about.update_start_helper_hint", "Aktualizace se připraví hned a dokončí se automaticky po zavření všech instancí Revitu."),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0d, 0d, 0d, 8d),
                    Foreground = new SolidColorBrush(Color.FromRgb(64, 74, 88))
                };
                actionsPanel.Children.Add(hint);

                Button startBtn = new Button
                {
                    Content = loc.T("about.update_start_helper_button", "Aktualizovat po zavření Revitu"),
                    MinWidth = 180d,
                    Margin = new Thickness(0d, 0d, 8d, 0d),
                    Padding = new Thickness(12d, 6d, 12d, 6d)
                };
                startBtn.Click += (_, __) =>
                {
                    startRequested = true;
                    // Setting DialogResult on the modal window ends ShowDialog, and startRequested
                    // is already true by then.
                    dialog.DialogResult = true;
                    dialog.Close();
                };
                buttonsBar.Children.Add(startBtn);
            }

            Button closeBtn = new Button
            {
                Content = loc.T("about.btn_close", "Zavřít"),
                MinWidth = 110d,
                Padding = new Thickness(12d, 6d, 12d, 6d)
            };
            closeBtn.Click += (_, __) => { dialog.DialogResult = false; dialog.Close(); };
            buttonsBar.Children.Add(closeBtn);
            // The button row is put inside the vertical actions panel, so the hint text, when
            // present, sits above the buttons.
            actionsPanel.Children.Add(buttonsBar);

            Grid.SetRow(actionsPanel, 3);
            root.Children.Add(actionsPanel);

            dialog.Content = root;
            dialog.ShowDialog();
            return startRequested;
        }

        /// <summary>
        /// Renders a line-based subset of markdown: blank lines become small spacers; "# ", "## "
        /// and "### " become headings of falling size; "- " becomes a bullet; "N. " becomes a
        /// numbered item; anything else becomes a plain paragraph. A marker without its space, such
        /// as "#Title", is shown as plain text.
        /// </summary>
        private static FlowDocument BuildMarkdownDocument(string markdown)
        {
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(8d),
                TextAlignment = TextAlignment.Left,
                FontSize = 13d
            };

            // CRLF is turned into LF before splitting, so Windows and Unix line endings give the
            // same lines.
            string[] lines = (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw ?? string.Empty;
                string trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    // Blank lines are kept as empty paragraphs with small margins instead of being
                    // dropped, so gaps in the notes stay visible.
                    var spacer = new Paragraph(new Run(string.Empty))
                    {
                        Margin = new Thickness(0d, 2d, 0d, 2d)
                    };
                    doc.Blocks.Add(spacer);
                    continue;
                }

                if (trimmed.StartsWith("# "))
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(0d, 8d, 0d, 4d),
                        FontWeight = FontWeights.Bold,
                        FontSize = 19d
                    };
                    // Substring(2) removes the "# " marker, and the rest is trimmed before inline
                    // bold parsing.
                    AppendInlineMarkdown(p, trimmed.Substring(2).Trim());
                    doc.Blocks.Add(p);
                    continue;
                }

                // A "## " line never matches the "# " test above because its second character is
                // '#', so the order of the heading checks does not change the result.
                if (trimmed.StartsWith("## "))
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(0d, 7d, 0d, 4d),
                        FontWeight = FontWeights.Bold,
                        FontSize = 17d
                    };
                    AppendInlineMarkdown(p, trimmed.Substring(3).Trim());
                    doc.Blocks.Add(p);
                    continue;
                }

                if (trimmed.StartsWith("### "))
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(0d, 6d, 0d, 3d),
                        FontWeight = FontWeights.Bold,
                        FontSize = 15d
                    };
                    AppendInlineMarkdown(p, trimmed.Substring(4).Trim());
                    doc.Blocks.Add(p);
                    continue;
                }

                if (trimmed.StartsWith("- "))
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(16d, 2d, 0d, 2d),
                        TextIndent = -10d
                    };
                    // The bullet is a literal run; the negative TextIndent pulls the first line
                    // left of the 16-unit margin so wrapped lines line up under the text.
                    p.Inlines.Add(new Run("• "));
                    AppendInlineMarkdown(p, trimmed.Substring(2).Trim());
                    doc.Blocks.Add(p);
                    continue;
                }

                // Needs digits, a dot, whitespace and some text: "12. Fixed crash" gives "12" and
                // "Fixed crash", while a bare "3." does not match and becomes a plain paragraph.
                var ordered = Regex.Match(trimmed, @"^(\d+)\.\s+(.+)$");
                if (ordered.Success)
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(16d, 2d, 0d, 2d),
                        TextIndent = -10d
                    };
                    p.Inlines.Add(new Run(ordered.Groups[1].Value + ". "));
                    AppendInlineMarkdown(p, ordered.Groups[2].Value);
                    doc.Blocks.Add(p);
                    continue;
                }

                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0d, 3d, 0d, 3d)
                };
                // Plain paragraphs use the untrimmed line, so leading spaces stay; the other cases
                // used the trimmed text.
                AppendInlineMarkdown(paragraph, line);
                doc.Blocks.Add(paragraph);
            }

            return doc;
        }

        /// <summary>
        /// Handles only **bold**. The non-greedy pattern splits text into plain and bold runs in
        /// order, so "a **b** c **d**" becomes "a ", bold "b", " c ", bold "d". A lone "**" with no
        /// closing pair stays as literal text, and null input adds nothing.
        /// </summary>
        private static void AppendInlineMarkdown(Paragraph paragraph, string text)
        {
            if (paragraph == null || text == null) return;

            int cursor = 0;
            foreach (Match m in Regex.Matches(text, @"\*\*(.+?)\*\*"))
            {
                if (!m.Success) continue;
                if (m.Index > cursor)
                    paragraph.Inlines.Add(new Run(text.Substring(cursor, m.Index - cursor)));
                paragraph.Inlines.Add(new Bold(new Run(m.Groups[1].Value)));
                // The cursor moves past the closing asterisks, so the next plain run starts right
                // after the bold span.
                cursor = m.Index + m.Length;
            }

            // Adds any text after the last bold span, or the whole text when there was none.
            if (cursor < text.Length)
                paragraph.Inlines.Add(new Run(text.Substring(cursor)));
        }

        /// <summary>
        /// Writes the same seven brush keys into the window resources in both branches, so
        /// whichever theme is chosen, every key has a value.
        /// </summary>
        private void ApplyThemeFromRevit()
        {
            bool isDark = ResolveIsDarkTheme();
            if (isDark)
            {
                SetBrush("WindowBackgroundBrush", "#FF1E1F22");
                SetBrush("PanelBackgroundBrush", "#FF24262B");
                SetBrush("InputBackgroundBrush", "#FF2F3238");
                SetBrush("BorderBrush", "#FF3A3E46");
                SetBrush("TextBrush", "#FFF2F4F8");
                SetBrush("SecondaryTextBrush", "#FFADB3C0");
                SetBrush("AccentBrush", "#FF56C38A");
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
            }
        }

        private static bool IsRevitDarkTheme()
        {
            try
            {
                // Finds Revit's theme manager by name through reflection, so there is no
                // compile-time dependency on it. A type or property that is not found gives null
                // and, in the end, an empty name.
                Type uiThemeManager = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                var currentThemeProp = uiThemeManager?.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                string themeName = currentThemeProp?.GetValue(null)?.ToString() ?? string.Empty;
                // Any theme name containing "Dark", in any case, counts as dark; an empty name or
                // any exception yields the light theme.
                return themeName.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An explicit Dark setting always wins; Auto follows Revit's current theme; any other mode
        /// gives the light palette.
        /// </summary>
        private static bool ResolveIsDarkTheme()
        {
            FlowThemeMode mode = FlowSettingsStore.GetThemeMode();
            return mode == FlowThemeMode.Dark || (mode == FlowThemeMode.Auto && IsRevitDarkTheme());
        }

        private void SetBrush(string key, string hex)
        {
            // BrushConverter parses the #AARRGGBB text into a brush; the new brush replaces any
            // value already stored under the key in this window's resources.
            Resources[key] = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Returns the shared root directory of the Flow tools, which is shown in the window and
        /// opened by the settings folder button.
        /// </summary>
        private static string ResolveSettingsFolderPath()
        {
            return AlnoRex.Utils.FlowPaths.RootDirectory;
        }
    }
}
