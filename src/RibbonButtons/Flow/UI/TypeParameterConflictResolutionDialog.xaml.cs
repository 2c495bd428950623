/*
 * Shows a modal WPF window where, for each conflicting parameter, the user either keeps the
 * current value or picks one of the changed values. The two static entry points differ only in key
 * prefix, help ids and fallback title. Each one builds the dialog, attaches it to an active owner
 * window, shows it modally and copies out the selection map only when Apply was pressed. The
 * constructor localizes texts through a prefix-based key lookup and applies a light or dark brush
 * palette before building two sections of per-item radio groups. Each group seeds the shared
 * `_selectionByKey` with the current internal value and overwrites it from `Checked` handlers.
 * Choice lists are filtered with a loose comparison, so numeric text such as "1,50" and "1.5"
 * counts as the same value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class TypeParameterConflictResolutionDialog : Window
    {
        /// <summary>
        /// May be null; `L` then returns the fallback text, and the help locale falls back to
        /// Czech.
        /// </summary>
        private readonly FlowLocalization _loc;
        private readonly string _keyPrefix;
        /// <summary>
        /// Item key to the internal value of the selected radio button, ordinal and case-sensitive.
        /// Filled while items are built and rewritten by radio `Checked` handlers. Items sharing a
        /// `Key` also share one entry and one radio group name.
        /// </summary>
        private readonly Dictionary<string, string> _selectionByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set to true only by the Apply button. The entry points require it together with a true
        /// `DialogResult` before returning the selections.
        /// </summary>
        private bool _accepted;

        private TypeParameterConflictResolutionDialog(
            FlowLocalization loc,
            IList<TypeParameterConflictItem> notAllChanged,
            IList<TypeParameterConflictItem> inconsistent,
            string keyPrefix,
            string dialogId,
            string uiPath,
            string fallbackTitle)
        {
            InitializeComponent();

            _loc = loc;
            // A blank prefix falls back to the type-conflict prefix, so every `L` lookup still has
            // a usable key stem.
            _keyPrefix = string.IsNullOrWhiteSpace(keyPrefix) ? "import.type_conflict" : keyPrefix;
            // The locale is read through a lambda each time help is requested. A null localization
            // or a null loaded locale ends up as "cs".
            ArcDialogHelpRouter.Attach(this, () => ToKbLocale(loc?.LoadedLocale ?? FlowLocale.Czech), dialogId, uiPath);

            // One localized title feeds both the window title and the custom title bar text.
            var title = L("dialog_title", fallbackTitle);
            Title = title;
            TitleBarText.Text = title;
            Topmost = true;
            ShowActivated = true;
            // Must run before the sections are built: items copy brushes via `FindResource` as
            // plain property values, so they keep whatever brush the resource held at build time.
            ApplyThemeFromSettings();

            IntroText.Text = L("message", "Některé změny parametrů nejsou konzistentní napříč všemi řádky. Zvolte hodnotu, která se má použít pro každý parametr.");
            NotAllGroup.Header = L("not_all_changed.header", "Ne vše změněno");
            InconsistentGroup.Header = L("inconsistent.header", "Nekonzistentní změna");
            ApplyButton.Content = L("apply", "Použít vybrané");
            CancelButton.Content = L("cancel", "Zrušit");

            // Null lists are treated as empty, which renders the "none" placeholder instead of
            // item cards.
            BuildConflictSection(NotAllChangedItemsPanel, notAllChanged ?? Array.Empty<TypeParameterConflictItem>(), false);
            BuildConflictSection(InconsistentItemsPanel, inconsistent ?? Array.Empty<TypeParameterConflictItem>(), true);
        }

        /// <summary>
        /// Returns true only when the user pressed Apply. In every other case the out dictionary is
        /// a new empty one, never null.
        /// </summary>
        public static bool TryResolve(
            FlowLocalization loc,
            IList<TypeParameterConflictItem> notAllChanged,
            IList<TypeParameterConflictItem> inconsistent,
            out Dictionary<string, string> selectionByKey)
        {
            var dialog = new TypeParameterConflictResolutionDialog(
                loc,
                notAllChanged,
                inconsistent,
                "import.type_conflict",
                "flow.import.type_parameter_conflicts",
                "Flow/Import/TypeParameterConflicts",
                "Řešení změn parametrů typu");
            // The guard against owning itself matters because a window cannot be set as its own
            // owner.
            var owner = ResolveOwnerWindow();
            if (owner != null && !ReferenceEquals(owner, dialog))
            {
                dialog.Owner = owner;
            }

            // `ShowDialog` returns a nullable bool, so `== true` treats null as not accepted.
            var ok = dialog.ShowDialog() == true && dialog._accepted;
            selectionByKey = ok
                ? new Dictionary<string, string>(dialog._selectionByKey, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
            return ok;
        }

        /// <summary>
        /// Prefers the first visible and active application window, then the main window. Returns
        /// null when there is no current WPF application.
        /// </summary>
        private static Window ResolveOwnerWindow()
        {
            return Application.Current?
                .Windows
                .OfType<Window>()
                .FirstOrDefault(window => window != null && window.IsVisible && window.IsActive)
                ?? Application.Current?.MainWindow;
        }

        /// <summary>
        /// Same flow as `TryResolve`, but uses the material key prefix, help ids and fallback
        /// title.
        /// </summary>
        public static bool TryResolveMaterial(
            FlowLocalization loc,
            IList<TypeParameterConflictItem> notAllChanged,
            IList<TypeParameterConflictItem> inconsistent,
            out Dictionary<string, string> selectionByKey)
        {
            var dialog = new TypeParameterConflictResolutionDialog(
                loc,
                notAllChanged,
                inconsistent,
                "import.material_conflict",
                "flow.import.material_parameter_conflicts",
                "Flow/Import/MaterialParameterConflicts",
                "Řešení změn parametrů materiálu");
            var owner = ResolveOwnerWindow();
            if (owner != null && !ReferenceEquals(owner, dialog))
            {
                dialog.Owner = owner;
            }

            var ok = dialog.ShowDialog() == true && dialog._accepted;
            selectionByKey = ok
                ? new Dictionary<string, string>(dialog._selectionByKey, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
            return ok;
        }

        /// <summary>
        /// Rebuilds the panel from scratch. A null or empty list shows a single "none" line instead
        /// of cards.
        /// </summary>
        private void BuildConflictSection(StackPanel panel, IList<TypeParameterConflictItem> items, bool isInconsistent)
        {
            if (panel == null)
            {
                return;
            }

            panel.Children.Clear();
            if (items == null || items.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = L("none", "Bez položek."),
                    Margin = new Thickness(0, 0, 0, 2),
                    Foreground = (Brush)FindResource("SecondaryTextBrush")
                });
                return;
            }

            foreach (var item in items)
            {
                panel.Children.Add(BuildConflictItem(item, isInconsistent));
            }
        }

        /// <summary>
        /// Builds one bordered card: header, current value, changed value(s), then a radio group
        /// whose first option keeps the current value and is checked by default.
        /// </summary>
        private UIElement BuildConflictItem(TypeParameterConflictItem item, bool isInconsistent)
        {
            var container = new Border
            {
                BorderBrush = (Brush)FindResource("BorderBrush"),
                Background = (Brush)FindResource("PanelBackgroundBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var stack = new StackPanel();
            container.Child = stack;

            var header = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                Text = BuildHeaderText(item),
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = (Brush)FindResource("TextBrush")
            };
            stack.Children.Add(header);

            var currentText = new TextBlock
            {
                Text = $"- {L("current_value", "current value")}: {item.CurrentValue}",
                Margin = new Thickness(6, 0, 0, 2),
                Foreground = (Brush)FindResource("SecondaryTextBrush")
            };
            stack.Children.Add(currentText);

            // Inconsistent items list every remaining choice as numbered lines, e.g. "changed
            // value1: 10", "changed value2: 12". Not-all-changed items show only one.
            if (isInconsistent)
            {
                var idx = 1;
                foreach (var (display, internalValue) in BuildNormalizedChoices(item, isInconsistent, item.CurrentValue, item.CurrentInternalValue))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = $"- {L("changed_value_n", "changed value")}{idx}: {display}",
                        Margin = new Thickness(6, 0, 0, 2),
                        Foreground = (Brush)FindResource("SecondaryTextBrush")
                    });
                    idx++;
                }
            }
            else
            {
                // Empty when every changed value was filtered out as blank or equal to the current
                // value.
                var changed = BuildNormalizedChoices(item, isInconsistent, item.CurrentValue, item.CurrentInternalValue).Select(choice => choice.Display).FirstOrDefault() ?? string.Empty;
                stack.Children.Add(new TextBlock
                {
                    Text = $"- {L("changed_value", "changed value")}: {changed}",
                    Margin = new Thickness(6, 0, 0, 2),
                    Foreground = (Brush)FindResource("SecondaryTextBrush")
                });
            }

            stack.Children.Add(new TextBlock
            {
                Text = L("choice_row", "Volba:"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 4),
                Foreground = (Brush)FindResource("TextBrush")
            });

            // The group name keeps each item's radio buttons mutually exclusive, independent of
            // the other cards.
            var groupName = "choice_" + item.Key;
            // With no internal value, the display value is stored instead, so the selection map
            // never holds null.
            var currentInternalValue = !string.IsNullOrWhiteSpace(item.CurrentInternalValue)
                ? item.CurrentInternalValue
                : item.CurrentValue ?? string.Empty;
            // Seeding here means an item the user never touches still returns its current value
            // when Apply is pressed.
            _selectionByKey[item.Key] = currentInternalValue;

            var keepCurrent = new RadioButton
            {
                GroupName = groupName,
                Content = L("leave_current", "Ponechat aktuální"),
                Margin = new Thickness(6, 0, 0, 2),
                IsChecked = true,
                Foreground = (Brush)FindResource("TextBrush")
            };
            // Restores the current value if the user switches back to "keep current" after picking
            // a change.
            keepCurrent.Checked += (_, __) => _selectionByKey[item.Key] = currentInternalValue;
            stack.Children.Add(keepCurrent);

            // Shows the display text but stores the internal value, so e.g. a localized label can
            // map to a raw value.
            foreach (var (changedChoice, changedInternal) in BuildNormalizedChoices(item, isInconsistent, item.CurrentValue, currentInternalValue))
            {
                var option = new RadioButton
                {
                    GroupName = groupName,
                    Content = $"{L("apply_value", "Použít hodnotu")}: {changedChoice}",
                    Margin = new Thickness(6, 0, 0, 2),
                    Foreground = (Brush)FindResource("TextBrush")
                };
                option.Checked += (_, __) => _selectionByKey[item.Key] = changedInternal;
                stack.Children.Add(option);
            }

            return container;
        }

        /// <summary>
        /// Pairs changed display and internal values by index. Drops blank pairs and values loosely
        /// equal to the current one, and de-duplicates by normalized value, so the first occurrence
        /// wins.
        /// </summary>
        private static List<(string Display, string InternalValue)> BuildNormalizedChoices(
            TypeParameterConflictItem item,
            bool isInconsistent,
            string currentValue,
            string currentInternalValue)
        {
            var options = new List<(string, string)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Inconsistent items list every changed value; blank pairs are skipped later. Not-all-changed
            // items get exactly one entry, the first changed value, which may be empty and is skipped later.
            var changedValues = isInconsistent
                ? (item?.ChangedValues?.ToList() ?? new List<string>())
                : new List<string> { item?.ChangedValues?.FirstOrDefault() ?? string.Empty };
            var changedInternalValues = isInconsistent
                ? (item?.ChangedInternalValues?.ToList() ?? new List<string>())
                : new List<string> { item?.ChangedInternalValues?.FirstOrDefault() ?? item?.ChangedValues?.FirstOrDefault() ?? string.Empty };

            // Iterates to the longer list, so extra internal values still yield choices with an
            // empty display, e.g. display ["A"] and internal ["a","b"] give ("A","a") and
            // ("","b").
            var count = Math.Max(changedValues.Count, changedInternalValues.Count);
            for (var i = 0; i < count; i++)
            {
                var rawChoice = i < changedValues.Count ? changedValues[i] ?? string.Empty : string.Empty;
                // A null or blank internal entry at a valid index falls back to the display text, so the
                // returned internal value is never null. Display and internal lists are paired by
                // their original index, so a blank on one side does not shift the pairing.
                var rawInternalChoice = i < changedInternalValues.Count && !string.IsNullOrWhiteSpace(changedInternalValues[i]) ? changedInternalValues[i] : rawChoice;

                if (string.IsNullOrWhiteSpace(rawChoice) && string.IsNullOrWhiteSpace(rawInternalChoice))
                {
                    continue;
                }

                // Either side matching counts. A change that only reformats the current value,
                // like "2,0" against "2", is not offered.
                if (AreEquivalentOptionValue(rawInternalChoice, currentInternalValue) || AreEquivalentOptionValue(rawChoice, currentValue))
                {
                    continue;
                }

                // The de-duplication key is case-insensitive through the `HashSet` comparer. "5.0"
                // and "5" both become "NUM:5", so the later one is skipped.
                var comparable = NormalizeOptionComparable(rawInternalChoice);
                if (string.IsNullOrWhiteSpace(comparable))
                {
                    comparable = NormalizeOptionComparable(rawChoice);
                }

                if (!seen.Add(comparable))
                {
                    continue;
                }

                options.Add((rawChoice, rawInternalChoice));
            }

            return options;
        }

        /// <summary>
        /// Compares loosely normalized forms ignoring case. Blank and null both normalize to "TXT:"
        /// and therefore match each other.
        /// </summary>
        private static bool AreEquivalentOptionValue(string left, string right)
        {
            return string.Equals(
                NormalizeLooseComparable(left),
                NormalizeLooseComparable(right),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shares one normalization with `AreEquivalentOptionValue`, so de-duplication and
        /// current-value matching agree on what counts as equal.
        /// </summary>
        private static string NormalizeOptionComparable(string value)
        {
            return NormalizeLooseComparable(value);
        }

        /// <summary>
        /// Removes all regular and no-break spaces, including inner ones, then tags the result.
        /// Example: " 1 000,50 " becomes "1000,50", parses to 1000.50, and `G29` drops the trailing
        /// zero, giving "NUM:1000.5". Non-numbers become "TXT:" plus the stripped text.
        /// </summary>
        private static string NormalizeLooseComparable(string value)
        {
            var trimmed = (value ?? string.Empty)
                .Trim()
                .Replace("\u00A0", string.Empty)
                .Replace(" ", string.Empty);

            if (TryParseStrictSimpleNumber(trimmed, out var parsed))
            {
                return "NUM:" + parsed.ToString("G29", CultureInfo.InvariantCulture);
            }

            return "TXT:" + trimmed;
        }

        /// <summary>
        /// Accepts only an optional leading sign, digits and at most one '.' or ','. Input with
        /// both separators, a thousands separator, an exponent or an inner sign is rejected.
        /// </summary>
        private static bool TryParseStrictSimpleNumber(string value, out decimal parsed)
        {
            parsed = 0m;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var hasDigit = false;
            var hasDecimalSeparator = false;
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (char.IsDigit(ch))
                {
                    hasDigit = true;
                    continue;
                }

                if ((ch == '+' || ch == '-') && i == 0)
                {
                    continue;
                }

                if ((ch == '.' || ch == ',') && !hasDecimalSeparator)
                {
                    hasDecimalSeparator = true;
                    continue;
                }

                return false;
            }

            // Rejects inputs made only of a sign and/or separator, such as "-" or ",".
            if (!hasDigit)
            {
                return false;
            }

            // Any comma is read as the decimal point. A digit string too large for decimal fails
            // here and is therefore treated as text.
            return decimal.TryParse(
                value.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out parsed);
        }

        private static bool TryParseFlexibleDecimal(string value, out decimal parsed)
        {
            parsed = 0m;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var normalized = value.Trim()
                .Replace(" ", string.Empty)
                .Replace("\u00A0", string.Empty);

            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                return true;
            }

            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
            {
                return true;
            }

            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.GetCultureInfo("cs-CZ"), out parsed))
            {
                return true;
            }

            if (decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                return true;
            }

            if (decimal.TryParse(normalized.Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("cs-CZ"), out parsed))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds keys such as "import.type_conflict.apply". Without localization or a translation
        /// the fallback text is shown.
        /// </summary>
        private string L(string suffix, string fallback)
        {
            var key = _keyPrefix + "." + suffix;
            return _loc?.T(key, fallback) ?? fallback;
        }

        /// <summary>
        /// An entity label takes priority, giving "Label ; Param". Otherwise "Family:Type ; Param",
        /// or "Family ; Param" when the type name is blank.
        /// </summary>
        private static string BuildHeaderText(TypeParameterConflictItem item)
        {
            var entityLabel = item?.EntityLabel;
            if (!string.IsNullOrWhiteSpace(entityLabel))
            {
                return $"{entityLabel} ; {item?.ParameterName}";
            }

            var family = item?.FamilyName ?? string.Empty;
            var type = item?.TypeName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(type))
            {
                return $"{family} ; {item?.ParameterName}";
            }

            return $"{family}:{type} ; {item?.ParameterName}";
        }

        /// <summary>
        /// Any locale other than English or Russian maps to "cs".
        /// </summary>
        private static string ToKbLocale(FlowLocale locale)
        {
            return locale switch
            {
                FlowLocale.English => "en",
                FlowLocale.Russian => "ru",
                _ => "cs"
            };
        }

        /// <summary>
        /// Overwrites the window-level brush resources with a dark or a light palette, using the
        /// same seven keys in both.
        /// </summary>
        private void ApplyThemeFromSettings()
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
                return;
            }

            SetBrush("WindowBackgroundBrush", "#FFF0F2F5");
            SetBrush("PanelBackgroundBrush", "#FFFFFFFF");
            SetBrush("InputBackgroundBrush", "#FFF7F9FC");
            SetBrush("BorderBrush", "#FFD0D7E2");
            SetBrush("TextBrush", "#FF1F2733");
            SetBrush("SecondaryTextBrush", "#FF5B6472");
            SetBrush("AccentBrush", "#FF2F9E64");
        }

        /// <summary>
        /// Dark mode is forced by the setting, or followed from Revit when the mode is Auto. Any
        /// other mode gives the light palette.
        /// </summary>
        private static bool ResolveIsDarkTheme()
        {
            var mode = FlowSettingsStore.GetThemeMode();
            return mode == FlowThemeMode.Dark || (mode == FlowThemeMode.Auto && IsRevitDarkTheme());
        }

        /// <summary>
        /// Looks up Revit's theme manager by name at runtime. If the type or property is missing,
        /// or reading it throws, the result is false (light).
        /// </summary>
        private static bool IsRevitDarkTheme()
        {
            try
            {
                var managerType = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                var currentThemeProperty = managerType?.GetProperty(
                    "CurrentTheme",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                var currentTheme = currentThemeProperty?.GetValue(null);
                var name = currentTheme?.ToString() ?? string.Empty;
                return name.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each call creates a new brush and replaces the resource under that key in this window
        /// only.
        /// </summary>
        private void SetBrush(string key, string hex)
        {
            Resources[key] = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// The window uses a custom title bar, so dragging is done here, and only while the button
        /// is held.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Closing through the title bar counts as cancel, so the caller receives an empty
        /// selection map.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _accepted = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The only path that sets `_accepted`, letting the entry points return the selections.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            _accepted = true;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _accepted = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Escape is caught in the preview phase, before focused controls see it, and is handled
        /// like Cancel. Other keys pass to the base handler.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _accepted = false;
                DialogResult = false;
                Close();
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }
    }
}
