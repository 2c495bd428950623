/*
 * Shows a titled text window whose content, written in a small Markdown subset, is converted into
 * a FlowDocument. The constructor picks the localization (falling back to Czech), attaches help
 * routing with a locale code derived from it, and writes light or dark brushes into the window's
 * resources based on the stored theme mode. It then builds the document. BuildMarkdownDocument
 * works one line at a time, choosing a heading, bullet, numbered or plain paragraph, and hands the
 * text to AppendInlineMarkdown, which turns **bold** spans into Bold inlines.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class LegalTextWindow : Window
    {
        /// <summary>
        /// Never null after construction, because the constructor substitutes a Czech localization
        /// when none is passed.
        /// </summary>
        private readonly FlowLocalization _loc;

        public LegalTextWindow(Window owner, string title, string content, FlowLocalization localization)
        {
            InitializeComponent();
            Owner = owner;
            _loc = localization ?? FlowLocalization.Load(FlowLocale.Czech);
            // The lambda reads _loc each time it is called and maps its loaded locale to a
            // two-letter code. A null locale counts as Czech.
            ArcDialogHelpRouter.Attach(
                this,
                () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech),
                null,
                null);
            ApplyThemeFromSettings();

            Title = title ?? "AlnoRex";
            TitleBarText.Text = title ?? "AlnoRex";
            ContentRichTextBox.Document = BuildMarkdownDocument(content ?? string.Empty);
            // Looks up the close label by key, with Czech text as the fallback.
            CloseButton.Content = _loc.T("about.btn_close", "Zavřít");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Any locale other than English or Russian, including Czech, maps to "cs".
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

        private void ApplyThemeFromSettings()
        {
            bool dark = ResolveIsDarkTheme();
            if (dark)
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

        private static bool ResolveIsDarkTheme()
        {
            FlowThemeMode mode = FlowSettingsStore.GetThemeMode();
            // Dark applies only when the mode is Dark, or when it is Auto and Revit reports a dark
            // theme. Every other mode gives the light brushes.
            return mode == FlowThemeMode.Dark || (mode == FlowThemeMode.Auto && IsRevitDarkTheme());
        }

        private static bool IsRevitDarkTheme()
        {
            try
            {
                // The Revit type is looked up by name through reflection. If the type or property
                // is missing, the null chain yields an empty string and the result is false. Any
                // exception also gives false.
                Type uiThemeManagerType = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                var currentThemeProperty = uiThemeManagerType?.GetProperty(
                    "CurrentTheme",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                string currentTheme = currentThemeProperty?.GetValue(null)?.ToString() ?? string.Empty;
                // Any theme name containing "Dark", in any letter case, counts as dark.
                return currentTheme.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private void SetBrush(string key, string hex)
        {
            // Each call replaces the entry for that key in this window's own Resources with a
            // brush parsed from the hex string.
            Resources[key] = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }

        private FlowDocument BuildMarkdownDocument(string markdown)
        {
            var document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                TextAlignment = TextAlignment.Left
            };

            // CRLF is normalised first so that splitting on '\n' leaves no trailing '\r'. Only
            // "\r\n" and "\n" count as line breaks.
            string[] lines = markdown.Replace("\r\n", "\n").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw ?? string.Empty;
                string trimmed = line.Trim();

                // A blank line becomes a small empty paragraph, which keeps a visible gap between
                // blocks.
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    document.Blocks.Add(new Paragraph(new Run(string.Empty))
                    {
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                    continue;
                }

                // Each heading marker must be followed by a space. So "## Terms" fails this test,
                // matches the next one, and becomes a 17-point bold heading with the text "Terms".
                if (trimmed.StartsWith("# "))
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(0, 8, 0, 4),
                        FontWeight = FontWeights.Bold,
                        FontSize = 19
                    };
                    AppendInlineMarkdown(p, trimmed.Substring(2).Trim());
                    document.Blocks.Add(p);
                    continue;
                }

                if (trimmed.StartsWith("## "))
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(0, 7, 0, 4),
                        FontWeight = FontWeights.Bold,
                        FontSize = 17
                    };
                    AppendInlineMarkdown(p, trimmed.Substring(3).Trim());
                    document.Blocks.Add(p);
                    continue;
                }

                if (trimmed.StartsWith("### "))
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(0, 6, 0, 3),
                        FontWeight = FontWeights.Bold,
                        FontSize = 15
                    };
                    AppendInlineMarkdown(p, trimmed.Substring(4).Trim());
                    document.Blocks.Add(p);
                    continue;
                }

                // The 16-unit left margin with a -10 first-line indent pulls the bullet out to the
                // left, so wrapped lines align under the text instead of under the bullet.
                if (trimmed.StartsWith("- "))
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(16, 2, 0, 2),
                        TextIndent = -10
                    };
                    p.Inlines.Add(new Run("• "));
                    AppendInlineMarkdown(p, trimmed.Substring(2).Trim());
                    document.Blocks.Add(p);
                    continue;
                }

                // The number is kept as written. The \s+ consumes the spacing after the dot, so
                // "3.  Pay fees" becomes the run "3. " followed by "Pay fees".
                var orderedMatch = Regex.Match(trimmed, @"^(\d+)\.\s+(.+)$");
                if (orderedMatch.Success)
                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(16, 2, 0, 2),
                        TextIndent = -10
                    };
                    p.Inlines.Add(new Run(orderedMatch.Groups[1].Value + ". "));
                    AppendInlineMarkdown(p, orderedMatch.Groups[2].Value);
                    document.Blocks.Add(p);
                    continue;
                }

                {
                    var p = new Paragraph
                    {
                        Margin = new Thickness(0, 3, 0, 3)
                    };
                    // Unlike the other branches, a plain paragraph gets the untrimmed line, so its
                    // leading spaces are kept.
                    AppendInlineMarkdown(p, line);
                    document.Blocks.Add(p);
                }
            }

            return document;
        }

        private static void AppendInlineMarkdown(Paragraph paragraph, string text)
        {
            if (paragraph == null || text == null)
                return;

            // idx marks the end of the text already emitted. Text between matches is added as
            // plain runs, each **x** becomes Bold with its markers dropped, and the remainder is
            // appended. The lazy match pairs the nearest markers: "a **b** c **d**" gives "a ",
            // bold "b", " c ", bold "d". An unpaired ** stays literal.
            int idx = 0;
            foreach (Match m in Regex.Matches(text, @"\*\*(.+?)\*\*"))
            {
                if (!m.Success)
                    continue;

                if (m.Index > idx)
                    paragraph.Inlines.Add(new Run(text.Substring(idx, m.Index - idx)));

                paragraph.Inlines.Add(new Bold(new Run(m.Groups[1].Value)));
                idx = m.Index + m.Length;
            }

            if (idx < text.Length)
                paragraph.Inlines.Add(new Run(text.Substring(idx)));
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, which this check ensures.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
