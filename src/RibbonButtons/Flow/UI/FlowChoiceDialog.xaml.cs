/*
 * Shows a modal dialog whose buttons are built from a list of options, and returns the key of the
 * option the user clicked. The static ShowDialog creates the window, calls Configure to set the
 * title, message and buttons, attaches help routing, then blocks in the modal loop and reads
 * SelectedKey once it returns. Each button carries its option key in Tag, so OptionButton_Click
 * can set SelectedKey directly without looking anything up. The close button, or closing the
 * window without clicking an option, leaves SelectedKey null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using AlnoRex.Licensing;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class FlowChoiceDialog : Window
    {
        /// <summary>
        /// Null until an option button is clicked, and Configure resets it, so a reused instance
        /// starts with no choice.
        /// </summary>
        public string SelectedKey { get; private set; }

        public FlowChoiceDialog()
        {
            InitializeComponent();
            // The fade and slide start on Loaded, so they run when the window first appears rather
            // than at construction.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Returns the clicked option's key, or null when the dialog was dismissed another way. The
        /// owner is set only when one is passed in.
        /// </summary>
        public static string ShowDialog(
            string title,
            string message,
            IEnumerable<FlowChoiceDialogOption> options,
            Func<string> localeProvider = null,
            string dialogId = null,
            string uiPath = null,
            Window owner = null)
        {
            var dlg = new FlowChoiceDialog();
            dlg.Configure(title, message, options);

            ArcDialogHelpRouter.Attach(
                dlg,
                localeProvider,
                string.IsNullOrWhiteSpace(dialogId) ? "flow.choice.dialog" : dialogId,
                uiPath);

            if (owner != null)
                dlg.Owner = owner;

            // Blocks until the window closes, so SelectedKey already holds the final choice on the
            // next line.
            dlg.ShowDialog();
            return dlg.SelectedKey;
        }

        public void Configure(string title, string message, IEnumerable<FlowChoiceDialogOption> options)
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Flow - AlnoRex" : title;
            TitleBarText.Text = Title;
            MessageText.Text = message ?? string.Empty;
            SelectedKey = null;

            // Clearing first lets Configure be called again on the same instance without doubling
            // the buttons.
            ButtonsHost.Children.Clear();

            // A null list becomes empty and null entries are dropped. If nothing is left, a single
            // Cancel option is added that is both default and cancel, so Enter and Escape both
            // pick it and the dialog returns "cancel".
            var normalized = (options ?? Enumerable.Empty<FlowChoiceDialogOption>())
                .Where(x => x != null)
                .ToList();
            if (normalized.Count == 0)
            {
                normalized.Add(new FlowChoiceDialogOption
                {
                    Key = "cancel",
                    Text = "Cancel",
                    IsCancel = true,
                    IsDefault = true
                });
            }

            for (int i = 0; i < normalized.Count; i++)
            {
                var option = normalized[i];
                // FindResource throws if ActionButtonStyle cannot be found from this window. Tag
                // carries the option key through to the click handler.
                var button = new Button
                {
                    Style = (Style)FindResource("ActionButtonStyle"),
                    IsDefault = option.IsDefault,
                    IsCancel = option.IsCancel,
                    Tag = option.Key
                };

                button.Content = new TextBlock
                {
                    Text = option.Text ?? string.Empty,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };
                button.Click += OptionButton_Click;

                // Only the last button's margin is forced to zero, and the others keep the style's
                // margin. For example, with three options, buttons 0 and 1 keep it and button 2
                // gets none.
                if (i == normalized.Count - 1)
                    button.Margin = new Thickness(0);

                ButtonsHost.Children.Add(button);
            }
        }

        private void OptionButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            // An option with a null Key produces null here, which the caller cannot tell apart
            // from a dismissed dialog.
            SelectedKey = button.Tag as string;
            DialogResult = true;
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedKey = null;
            DialogResult = false;
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The opacity goes from 0 to 1 over 150 ms, easing out.
            var fade = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(OpacityProperty, fade);

            // The slide runs only if RootBorder has a TranslateTransform. Y moves from 8 to 0 over
            // 170 ms, so the content settles upward while it fades in. Without that transform,
            // only the fade plays.
            var translate = RootBorder?.RenderTransform as System.Windows.Media.TranslateTransform;
            if (translate != null)
            {
                var slide = new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(170))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                translate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
            }
        }
    }
}
