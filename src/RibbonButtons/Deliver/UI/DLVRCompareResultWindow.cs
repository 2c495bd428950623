/*
 * Shows a delivery comparison result as a read-only text report, and provides a themed, borderless
 * modal dialog that reports which button the user pressed. ShowChoice creates the window, then the
 * three-row layout, the message panel and the button row, and then shows it modally. The ShowInfo
 * overloads call it with a single OK option. A button click stores that option's Key in a captured
 * local and sets DialogResult to true. Escape and the title-bar close button set DialogResult to
 * false, so the caller gets an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Localization;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;

namespace AlnoRex.RibbonButtons.Deliver.UI;

/// <summary>
/// Plain window that puts the whole comparison report in one scrollable text box. The report text
/// is built once in the constructor and does not update later.
/// </summary>
public sealed class DLVRCompareResultWindow : Window
{
    public DLVRCompareResultWindow(string title, DLVRComparisonResult result, string modeMessage)
    {
        // Passes no locale provider. The choice dialog below does pass one, built from the loaded
        // locale.
        ArcDialogHelpRouter.Attach(this, localeProvider: null, dialogId: "deliver.compare.result", uiPath: "Deliver/Compare/Result");
        Title = title;
        Width = 980;
        Height = 680;

        // A WPF TextBox does not wrap by default, so long row-diff lines scroll sideways through
        // the Auto horizontal scrollbar instead of wrapping.
        TextBox textBox = new TextBox
        {
            IsReadOnly = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = BuildText(result, modeMessage)
        };
        Content = textBox;
    }

    /// <summary>
    /// Builds the report in a fixed order: the optional mode message and a blank line, the six
    /// status counts, a per-confidence tally, then one line per row diff followed by its changed
    /// cells.
    /// </summary>
    private static string BuildText(DLVRComparisonResult result, string modeMessage)
    {
        StringBuilder sb = new StringBuilder();
        // A null, empty or whitespace-only message is left out together with its trailing blank
        // line.
        if (!string.IsNullOrWhiteSpace(modeMessage))
        {
            sb.AppendLine(modeMessage);
            sb.AppendLine();
        }

        sb.AppendLine($"Unchanged: {result.UnchangedCount}");
        sb.AppendLine($"Changed: {result.ChangedCount}");
        sb.AppendLine($"Added: {result.AddedCount}");
        sb.AppendLine($"Deleted: {result.DeletedCount}");
        sb.AppendLine($"Repaired: {result.RepairedCount}");
        sb.AppendLine($"Uncertain: {result.UncertainCount}");
        sb.AppendLine();
        sb.AppendLine("Confidence summary:");
        // Groups are sorted by the enum's integer value, not by name, and only confidences that
        // actually occur get a line. If RowDiffs is empty, only the heading is printed. For
        // example, two diffs with one confidence and one with another give two lines reading ": 2"
        // and ": 1", in enum order.
        foreach (IGrouping<DLVRRowPairingConfidence, DLVRRowDiff> grp in result.RowDiffs
            .GroupBy(r => r.PairingConfidence)
            .OrderBy(g => (int)g.Key))
        {
            sb.AppendLine($"- {grp.Key}: {grp.Count()}");
        }

        sb.AppendLine();
        sb.AppendLine("Row diffs:");
        foreach (DLVRRowDiff diff in result.RowDiffs)
        {
            // A missing side prints "-" in place of its row index. For example, OldRow null and
            // NewRow at index 7 prints "old:- new:7" before the message.
            sb.AppendLine($"[{diff.Status}] [{diff.PairingConfidence}] old:{diff.OldRow?.RowIndex.ToString() ?? "-"} new:{diff.NewRow?.RowIndex.ToString() ?? "-"} {diff.Message}");
            // Only cells flagged IsChanged are listed, indented two spaces. For example, column 3
            // changing from a to b prints  c3: "a" -> "b".
            foreach (DLVRCellDiff cell in diff.CellDiffs.Where(c => c.IsChanged))
            {
                sb.AppendLine($"  c{cell.ColumnIndex}: \"{cell.OldText}\" -> \"{cell.NewText}\"");
            }
        }

        return sb.ToString();
    }
}

/// <summary>
/// One button of a choice dialog. Key is the value ShowChoice returns when this button is clicked.
/// Text is the caption, IsDefault and IsCancel are copied onto the Button, and IsPrimary picks the
/// accent style.
/// </summary>
internal sealed class DLVRDialogOption
{
    public string Key { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsCancel { get; set; }
    public bool IsPrimary { get; set; }
}

internal static class DLVRDialogService
{
    /// <summary>
    /// Blocks until the dialog closes. It returns the clicked option's Key, or an empty string when
    /// there are no options or the dialog was dismissed with Escape or the close button. An option
    /// whose Key is empty cannot be told apart from a cancel.
    /// </summary>
    public static string ShowChoice(
        Window? owner,
        DLVRLocalization localization,
        AlnoRexThemeMode themeMode,
        string title,
        string message,
        IReadOnlyList<DLVRDialogOption> options,
        string? dialogId = null,
        string? uiPath = null)
    {
        // No window is created when there is nothing to choose from.
        if (options == null || options.Count == 0)
        {
            return string.Empty;
        }

        // Captured by every button's click callback. It holds the last clicked key and is read
        // only if ShowDialog reports true.
        string selected = string.Empty;
        Window dialog = CreateDialogWindow(owner, title, themeMode, localization, dialogId, uiPath);
        Grid layout = CreateRootGrid(dialog, title, localization);

        Border contentPanel = BuildContentPanel(dialog, message);
        Grid.SetRow(contentPanel, 1);
        layout.Children.Add(contentPanel);

        StackPanel buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 12, 12)
        };
        Button? defaultButton = null;

        // Null entries are skipped. Options with duplicate keys get separate buttons that return
        // the same value.
        foreach (DLVRDialogOption option in options)
        {
            if (option == null)
            {
                continue;
            }

            Button actionButton = CreateDialogButton(option, dialog, key =>
            {
                selected = key;
            });
            buttonPanel.Children.Add(actionButton);
            // Only the first default option gets initial focus. Every default option still gets
            // IsDefault set on its button.
            if (option.IsDefault && defaultButton == null)
            {
                defaultButton = actionButton;
            }
        }

        if (defaultButton != null)
        {
            // Focus is requested on Loaded, because the button cannot take focus before the window
            // is shown.
            dialog.Loaded += (_, _) => defaultButton.Focus();
        }

        Grid.SetRow(buttonPanel, 2);
        layout.Children.Add(buttonPanel);

        dialog.Content = BuildOuterBorder(dialog, layout);
        // DialogResult becomes true only through a button click, so a key is returned only in that
        // case.
        return dialog.ShowDialog() == true ? selected : string.Empty;
    }

    public static void ShowInfo(
        Window? owner,
        DLVRLocalization localization,
        AlnoRexThemeMode themeMode,
        string title,
        string message,
        string? dialogId = null,
        string? uiPath = null)
    {
        // One OK button that is default, cancel and primary, with its caption localized when
        // localization is available. The chosen key is thrown away.
        _ = ShowChoice(
            owner,
            localization,
            themeMode,
            title,
            message,
            new[] { new DLVRDialogOption { Key = "ok", Text = localization?.T("Common.Ok", "OK") ?? "OK", IsDefault = true, IsCancel = true, IsPrimary = true } },
            dialogId,
            uiPath);
    }

    /// <summary>
    /// With no localization, the caption stays "OK", the theme is Auto, and the help locale
    /// provider falls back to Czech in CreateDialogWindow.
    /// </summary>
    public static void ShowInfo(Window? owner, string title, string message, string? dialogId = null, string? uiPath = null)
    {
        _ = ShowChoice(
            owner,
            null,
            AlnoRexThemeMode.Auto,
            title,
            message,
            new[] { new DLVRDialogOption { Key = "ok", Text = "OK", IsDefault = true, IsCancel = true, IsPrimary = true } },
            dialogId,
            uiPath);
    }

    /// <summary>
    /// The window has no system chrome, a transparent background and a fixed size. It is centred on
    /// the owner when there is one, otherwise on the screen.
    /// </summary>
    private static Window CreateDialogWindow(Window? owner, string? title, AlnoRexThemeMode themeMode, DLVRLocalization? localization, string? dialogId, string? uiPath)
    {
        Window dialog = new Window
        {
            Title = title ?? string.Empty,
            Width = 560,
            MinWidth = 460,
            Height = 240,
            MinHeight = 200,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = System.Windows.WindowStyle.None,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            Foreground = System.Windows.Media.Brushes.White
        };

        // The locale lambda runs only when the help router calls it. Blank dialog ids and UI paths
        // are replaced by the generic choice-dialog values.
        ArcDialogHelpRouter.Attach(
            dialog,
            () => AlnoRexLocaleResolver.ToKbLocale(localization?.LoadedLocale ?? AlnoRexLocale.Czech),
            string.IsNullOrWhiteSpace(dialogId) ? "deliver.choice.dialog" : dialogId,
            string.IsNullOrWhiteSpace(uiPath) ? "Deliver/DialogService/Choice" : uiPath);

        // The order matters. Theme brushes must be in the dictionary before EnsureDialogResources
        // reads them to build styles, and FindResource throws if TextBrush is missing. The White
        // foreground set above is only a placeholder until this replaces it.
        AlnoRexThemeService.Apply(dialog.Resources, themeMode);
        EnsureDialogResources(dialog.Resources);
        dialog.Foreground = (System.Windows.Media.Brush)dialog.FindResource("TextBrush");

        // Escape cancels through DialogResult false, so ShowChoice returns an empty string.
        // Marking the key handled stops further processing of that Escape.
        dialog.PreviewKeyDown += (sender, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Escape)
            {
                dialog.DialogResult = false;
                args.Handled = true;
            }
        };

        return dialog;
    }

    /// <summary>
    /// Three rows: a 32-pixel title bar, a star-sized message area and an auto-sized button row.
    /// ShowChoice fills rows 1 and 2.
    /// </summary>
    private static Grid CreateRootGrid(Window dialog, string? title, DLVRLocalization? localization)
    {
        Grid root = new Grid { Background = (System.Windows.Media.Brush)dialog.FindResource("WindowBackgroundBrush") };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid titleBar = new Grid
        {
            Background = (System.Windows.Media.Brush)dialog.FindResource("PanelBackgroundBrush")
        };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The window has no system title bar, so dragging this grid is the only way to move the
        // dialog.
        titleBar.MouseLeftButtonDown += (_, _) => dialog.DragMove();

        titleBar.Children.Add(new TextBlock
        {
            Text = title ?? string.Empty,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Foreground = (System.Windows.Media.Brush)dialog.FindResource("SecondaryTextBrush")
        });

        Button closeButton = new Button
        {
            Content = "×",
            Width = 40,
            Height = 32,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0),
            ToolTip = localization?.T("Common.Cancel", "Cancel") ?? "Cancel",
            Style = (System.Windows.Style)dialog.FindResource("DLVRDialogTitleButtonStyle")
        };
        // Behaves the same as Escape: the dialog closes with no selection.
        closeButton.Click += (_, _) => dialog.DialogResult = false;
        Grid.SetColumn(closeButton, 1);
        titleBar.Children.Add(closeButton);

        Grid.SetRow(titleBar, 0);
        root.Children.Add(titleBar);

        return root;
    }

    /// <summary>
    /// A null message becomes empty text. Long messages wrap inside the rounded, bordered panel.
    /// </summary>
    private static Border BuildContentPanel(Window dialog, string? message)
    {
        TextBlock messageText = new TextBlock
        {
            Text = message ?? string.Empty,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0)
        };

        Border contentPanel = new Border
        {
            Margin = new Thickness(12, 12, 12, 10),
            Padding = new Thickness(12, 10, 12, 10),
            Background = (System.Windows.Media.Brush)dialog.FindResource("PanelBackgroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)dialog.FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = messageText
        };
        return contentPanel;
    }

    /// <summary>
    /// The option's Key is stored in Tag and read back on click. select runs before DialogResult is
    /// set to true, so the captured selection already holds the key when ShowChoice reads it after
    /// ShowDialog returns.
    /// </summary>
    private static Button CreateDialogButton(DLVRDialogOption option, Window dialog, Action<string> select)
    {
        Button actionButton = new Button
        {
            Content = option?.Text ?? string.Empty,
            MinWidth = 110,
            Margin = new Thickness(8, 0, 0, 0),
            IsDefault = option?.IsDefault ?? false,
            IsCancel = option?.IsCancel ?? false,
            Tag = option?.Key ?? string.Empty,
            Style = (System.Windows.Style)dialog.FindResource(option?.IsPrimary == true
                ? "DLVRDialogPrimaryButtonStyle"
                : "DLVRDialogButtonStyle")
        };
        actionButton.Click += (_, _) =>
        {
            select((actionButton.Tag as string) ?? string.Empty);
            dialog.DialogResult = true;
        };
        return actionButton;
    }

    /// <summary>
    /// Draws a one-pixel frame around the whole layout, since the chromeless window has no border
    /// of its own.
    /// </summary>
    private static Border BuildOuterBorder(Window dialog, System.Windows.UIElement child)
    {
        return new Border
        {
            BorderBrush = (System.Windows.Media.Brush)dialog.FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            Background = (System.Windows.Media.Brush)dialog.FindResource("WindowBackgroundBrush"),
            Child = child
        };
    }

    /// <summary>
    /// Adds the three dialog button styles only when their keys are missing. Styles already in the
    /// dictionary, for example from the theme, are kept as they are, and repeated calls do nothing.
    /// </summary>
    private static void EnsureDialogResources(ResourceDictionary? resources)
    {
        if (resources == null)
        {
            return;
        }

        if (!resources.Contains("DLVRDialogButtonStyle"))
        {
            // Builds on the implicit Button style keyed by type, if the theme has one. When there
            // is none, the new style has no base.
            Style? baseButtonStyle = resources[typeof(Button)] as Style;
            Style dialogButtonStyle = new Style(typeof(Button), baseButtonStyle);
            dialogButtonStyle.Setters.Add(new Setter(Button.BackgroundProperty, (System.Windows.Media.Brush)resources["InputBackgroundBrush"]));
            dialogButtonStyle.Setters.Add(new Setter(Button.ForegroundProperty, (System.Windows.Media.Brush)resources["TextBrush"]));
            dialogButtonStyle.Setters.Add(new Setter(Button.BorderBrushProperty, (System.Windows.Media.Brush)resources["BorderBrush"]));
            dialogButtonStyle.Setters.Add(new Setter(Button.BorderThicknessProperty, new Thickness(1)));
            dialogButtonStyle.Setters.Add(new Setter(Button.PaddingProperty, new Thickness(12, 6, 12, 6)));
            // Hover and pressed states reuse the combo-box background brushes. The disabled
            // trigger below fades the button to 45% opacity.
            dialogButtonStyle.Triggers.Add(new Trigger
            {
                Property = Button.IsMouseOverProperty,
                Value = true,
                Setters =
                {
                    new Setter(Button.BackgroundProperty, (System.Windows.Media.Brush)resources["ComboClosedHoverBackgroundBrush"])
                }
            });
            dialogButtonStyle.Triggers.Add(new Trigger
            {
                Property = Button.IsPressedProperty,
                Value = true,
                Setters =
                {
                    new Setter(Button.BackgroundProperty, (System.Windows.Media.Brush)resources["ComboClosedFocusBackgroundBrush"])
                }
            });
            dialogButtonStyle.Triggers.Add(new Trigger
            {
                Property = UIElement.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter(UIElement.OpacityProperty, 0.45)
                }
            });

            resources["DLVRDialogButtonStyle"] = dialogButtonStyle;
        }

        if (!resources.Contains("DLVRDialogPrimaryButtonStyle"))
        {
            // Depends on the block above having registered the base style, or on the dictionary
            // already holding it.
            Style buttonStyle = (Style)resources["DLVRDialogButtonStyle"]!;
            // Inherits the base style's setters and hover, pressed and disabled triggers, but
            // overrides the background, foreground and border with accent colours.
            Style primaryStyle = new Style(typeof(Button), buttonStyle);
            primaryStyle.Setters.Add(new Setter(Button.BackgroundProperty, (System.Windows.Media.Brush)resources["AccentBrush"]));
            primaryStyle.Setters.Add(new Setter(Button.ForegroundProperty, ResolvePrimaryForeground(resources)));
            primaryStyle.Setters.Add(new Setter(Button.BorderBrushProperty, (System.Windows.Media.Brush)resources["AccentBrush"]));
            resources["DLVRDialogPrimaryButtonStyle"] = primaryStyle;
        }

        if (!resources.Contains("DLVRDialogTitleButtonStyle"))
        {
            // Has no base style, so the implicit theme Button style does not affect the title-bar
            // close button.
            Style titleButtonStyle = new Style(typeof(Button));
            titleButtonStyle.Setters.Add(new Setter(Button.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            titleButtonStyle.Setters.Add(new Setter(Button.ForegroundProperty, (System.Windows.Media.Brush)resources["SecondaryTextBrush"]));
            titleButtonStyle.Setters.Add(new Setter(Button.BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
            titleButtonStyle.Setters.Add(new Setter(Button.BorderThicknessProperty, new Thickness(0)));
            titleButtonStyle.Triggers.Add(new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true,
                Setters =
                {
                    new Setter(Button.BackgroundProperty, (System.Windows.Media.Brush)resources["InputBackgroundBrush"]),
                    new Setter(Button.ForegroundProperty, (System.Windows.Media.Brush)resources["TextBrush"])
                }
            });
            resources["DLVRDialogTitleButtonStyle"] = titleButtonStyle;
        }
    }

    /// <summary>
    /// Chooses black or white text for primary buttons from the Rec. 709 luminance of the window
    /// background, not from the accent colour. Black is the fallback when resources are null or the
    /// background is not a SolidColorBrush.
    /// </summary>
    private static System.Windows.Media.Brush ResolvePrimaryForeground(ResourceDictionary? resources)
    {
        if (resources == null)
        {
            return System.Windows.Media.Brushes.Black;
        }

        if (resources["WindowBackgroundBrush"] is System.Windows.Media.SolidColorBrush background)
        {
            // For example, RGB(30,30,30) gives 30/255 ≈ 0.12, which is below 0.5 and returns
            // Black. Pure white gives 1.0 and returns White.
            double luminance = (0.2126 * background.Color.R + 0.7152 * background.Color.G + 0.0722 * background.Color.B) / 255.0;
            return luminance < 0.5 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
        }

        return System.Windows.Media.Brushes.Black;
    }
}
