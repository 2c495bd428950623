/*
 * Shows a small, non-activating overlay that summarizes the dialogs auto-resolved in one batch and
 * anchors it to the bottom-right corner of an owner window's client area. The constructor applies
 * the theme, wires the timers and mouse handlers, and fills the content through UpdateBatch, which
 * later calls can repeat with new batches. PositionToOwnerBottomRight stores the owner handle, and
 * ComputeAnchoredTop and ResolveMaxOverlayHeight read it later so that expanding, collapsing and
 * reflowing keep the bottom edge fixed above the owner's client bottom. Each button click passes a
 * focus token to the open-history callback and then closes through CloseWithAnimation, which also
 * stops both timers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.Services;

namespace AlnoRex.RibbonButtons.Silencer.UI
{
    public partial class SilencerActiveHistoryOverlayWindow : Window
    {
        /// <summary>
        /// Matches identifiers with at least three dot-separated parts and an optional backtick
        /// arity, so "System.IO.IOException" is removed but "Foo.Bar" stays.
        /// </summary>
        private static readonly Regex QualifiedTypeNameRegex = new Regex(
            @"\b(?:[A-Za-z_][A-Za-z0-9_]*\.){2,}[A-Za-z_][A-Za-z0-9_]*(?:`\d+)?\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Receives the focus token of the clicked row, or an empty string when no particular row
        /// is meant.
        /// </summary>
        private readonly Action<string> _openHistory;
        /// <summary>
        /// Fires every minute and closes the overlay, but only on a tick where the mouse is not
        /// over it.
        /// </summary>
        private readonly DispatcherTimer _autoHideTimer;
        /// <summary>
        /// Collapses the expanded details 12 seconds after expansion unless the mouse is over the
        /// overlay.
        /// </summary>
        private readonly DispatcherTimer _detailsAutoCollapseTimer;
        private readonly AlnoRexLocalization _loc;
        private readonly string _showText;
        private readonly string _hideText;
        /// <summary>
        /// Cached so ProjectText can be reassigned whenever the details are shown or hidden.
        /// </summary>
        private string _projectLine;
        private readonly ObservableCollection<OverlayDialogRow> _dialogRows;
        /// <summary>
        /// Read by PlayShowAnimation to choose the opacity the fade-in ends at.
        /// </summary>
        private bool _isHovered;
        /// <summary>
        /// Makes CloseWithAnimation run once, so repeated clicks or timer ticks cannot start a
        /// second close.
        /// </summary>
        private bool _isAnimatingClose;
        private bool _detailsVisible;
        /// <summary>
        /// Stays zero until PositionToOwnerBottomRight gets a nonzero handle; while zero, height
        /// changes keep the current Top and the height cap falls back to the screen work area.
        /// </summary>
        private IntPtr _lastOwnerHandle;
        private const double CollapsedHeight = 48d;
        private const double MinExpandedHeight = 92d;
        private const double IdleOpacity = 0.28d;
        private const double HoverOpacity = 0.96d;
        private const double SlideOffsetY = 16d;
        /// <summary>
        /// These offsets are subtracted straight from the owner's screen coordinates; TopOffsetPx
        /// only limits the maximum height.
        /// </summary>
        private const int RightOffsetPx = 30;
        private const int BottomOffsetPx = 55;
        private const int TopOffsetPx = 10;
        private const double MinRowsScrollHeight = 84d;

        /// <summary>
        /// Sets ShowActivated to false so showing the overlay does not take focus from the owner.
        /// The theme is applied before the dark-mode row brushes so those overrides win. The row
        /// collection and texts must exist before the final UpdateBatch call, which passes false
        /// because the Loaded handler starts the auto-hide timer.
        /// </summary>
        internal SilencerActiveHistoryOverlayWindow(
            AlnoRexLocalization loc,
            DialogResolutionBatch batch,
            ActiveProjectInfo project,
            Action<string> openHistory)
        {
            InitializeComponent();
            ShowActivated = false;
            _openHistory = openHistory;
            _loc = loc;
            AlnoRexThemeMode themeMode = SilencerUiSettings.GetThemeMode();
            AlnoRexThemeService.Apply(Resources, themeMode, false);
            ApplyDialogRowThemeOverrides(AlnoRexThemeService.ResolveIsDark(themeMode));
            _showText = loc.T("active_history_preview.show", "Show");
            _hideText = loc.T("active_history_preview.hide", "Hide");
            Height = CollapsedHeight;
            _projectLine = string.Empty;
            _dialogRows = new ObservableCollection<OverlayDialogRow>();
            _detailsVisible = false;
            OpenHistoryButton.Content = loc.T("active_history_preview.open", "Open history");
            ToggleDetailsButton.Content = _showText;
            CloseButton.Content = loc.T("active_history_preview.close", "Close");
            CaughtDialogsList.ItemsSource = _dialogRows;

            _autoHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1d) };
            _autoHideTimer.Tick += delegate(object _, EventArgs __)
            {
                // While hovered the timer keeps running, so the close is retried on the next
                // one-minute tick.
                if (IsMouseOver)
                    return;
                _autoHideTimer.Stop();
                CloseWithAnimation();
            };
            _detailsAutoCollapseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12d) };
            _detailsAutoCollapseTimer.Tick += delegate(object _, EventArgs __)
            {
                // Also skips ticks while the details are already collapsed, so a manual collapse
                // leaves nothing to undo.
                if (IsMouseOver || !_detailsVisible)
                    return;
                _detailsAutoCollapseTimer.Stop();
                // Collapsing here restarts the auto-hide timer, which gives the overlay another
                // full minute after the details fold away.
                SetDetailsVisible(false, restartTimer: true);
            };
            MouseEnter += Overlay_MouseEnter;
            MouseLeave += Overlay_MouseLeave;
            Loaded += delegate(object _, RoutedEventArgs __)
            {
                PlayShowAnimation();
                RestartVisibilityTimer();
            };
            // Stops both timers so no tick can act on a closed window.
            Closed += delegate(object _, EventArgs __)
            {
                _autoHideTimer.Stop();
                _detailsAutoCollapseTimer.Stop();
            };

            UpdateBatch(batch, project, restartVisibilityTimer: false);
        }

        /// <summary>
        /// In light mode the row brushes stay as the theme service and XAML provide them; only dark
        /// mode replaces these seven resources.
        /// </summary>
        private void ApplyDialogRowThemeOverrides(bool isDark)
        {
            if (!isDark)
                return;
            SetBrush("DialogRowBackgroundBrush", "#1F2A2D33");
            SetBrush("DialogRowBorderBrush", "#5C56C38A");
            SetBrush("DialogRowHoverBackgroundBrush", "#FFCBEFD3");
            SetBrush("DialogRowHoverBorderBrush", "#FF2E9A60");
            SetBrush("DialogRowHighlightBackgroundBrush", "#FFCBEFD3");
            SetBrush("DialogRowHighlightBorderBrush", "#FF2E9A60");
            SetBrush("DialogRowHighlightTextBrush", "#FF0F0F0F");
        }

        /// <summary>
        /// The hex strings are ARGB; the resource is replaced only when conversion produces a
        /// SolidColorBrush.
        /// </summary>
        private void SetBrush(string key, string hex)
        {
            SolidColorBrush? brush = new BrushConverter().ConvertFromString(hex) as SolidColorBrush;
            if (brush != null)
                Resources[key] = brush;
        }

        /// <summary>
        /// Example: client origin at screen (100, 200), client size 1200×800, Width 360, Height 48
        /// gives Left = 100+1200−360−30 = 910 and Top = 200+800−48−55 = 897. The handle is stored
        /// before the Win32 calls, so a failed lookup still leaves it for later anchoring.
        /// </summary>
        public void PositionToOwnerBottomRight(IntPtr ownerHandle)
        {
            if (ownerHandle == IntPtr.Zero)
                return;
            _lastOwnerHandle = ownerHandle;
            if (!GetClientRect(ownerHandle, out RECT rect))
                return;
            POINT point = new POINT { X = 0, Y = 0 };
            if (!ClientToScreen(ownerHandle, ref point))
                return;
            int clientWidth = rect.Right - rect.Left;
            int clientHeight = rect.Bottom - rect.Top;
            Left = point.X + clientWidth - Width - RightOffsetPx;
            // Clearing any running Top animation is required, otherwise the animated value would
            // hide the Top assigned next.
            BeginAnimation(TopProperty, null);
            Top = point.Y + clientHeight - Height - BottomOffsetPx;
        }

        /// <summary>
        /// Returns without changes on a null batch. Calling it again replaces all rows, resizes the
        /// list cap, repositions against the stored owner and, when expanded, animates to the new
        /// height.
        /// </summary>
        internal void UpdateBatch(DialogResolutionBatch batch, ActiveProjectInfo project, bool restartVisibilityTimer)
        {
            if (batch == null)
                return;
            string projectName = project?.DisplayName ?? string.Empty;
            SilencerSessionHistory? session = DialogHistoryService.CurrentSession;
            // Indexes of zero or below are dropped; if none remain, entries are matched by BatchId
            // instead.
            HashSet<int> entryIndexSet = new HashSet<int>((batch.EntryIndexes ?? new List<int>()).Where(x => x > 0));
            List<DialogHistoryEntry> role = session?.Entries ?? new List<DialogHistoryEntry>();
            // Keeps only auto-resolved entries of this batch, newest first, from the current
            // session; with no session the list is empty.
            List<DialogHistoryEntry> caughtDialogs = role
                .Where(x =>
                    x.ResolvedBy == DialogResolvedBy.Auto
                    && ((entryIndexSet.Count > 0 && entryIndexSet.Contains(x.Index)) || (entryIndexSet.Count == 0 && string.Equals(x.BatchId, batch.BatchId, StringComparison.Ordinal))))
                .OrderByDescending(x => x.UtcTimestamp)
                .ToList();
            // Falls back to the normalized message when the raw one is blank, and drops messages
            // left empty after sanitizing.
            List<string> dialogNames = caughtDialogs
                .Select(x => string.IsNullOrWhiteSpace(x.RawMessage) ? x.NormalizedMessage : x.RawMessage)
                .Select(SanitizeOverlayMessage)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            // The count uses every matched entry, so it can exceed the number of rows when some
            // messages sanitize to nothing.
            string summaryText = string.Format(_loc.T("active_history_preview.count", "Auto-resolved: {0} dialogs"), caughtDialogs.Count);
            string projectLine = string.Format(_loc.T("active_history_preview.project", "Project: {0}"), string.IsNullOrWhiteSpace(projectName) ? "-" : projectName);
            _projectLine = projectLine;
            // The list cap is set before rows change so the next measure already respects it.
            DialogRowsScrollViewer.MaxHeight = ResolveMaxRowsScrollHeight();
            _dialogRows.Clear();
            if (dialogNames.Count == 0)
            {
                // A placeholder row with an empty focus token, so clicking it opens the history
                // without a target.
                _dialogRows.Add(new OverlayDialogRow("-", string.Empty));
            }
            else
            {
                foreach (string dialog in dialogNames)
                    _dialogRows.Add(new OverlayDialogRow($"• {dialog}", dialog));
            }
            SummaryText.Text = summaryText;
            ProjectText.Text = _projectLine;
            if (restartVisibilityTimer)
                RestartVisibilityTimer();
            // The position is recomputed against the last owner, because the owner may have
            // moved.
            if (_lastOwnerHandle != IntPtr.Zero)
                PositionToOwnerBottomRight(_lastOwnerHandle);
            // Only an expanded overlay has to grow or shrink to fit the new rows; the collapsed
            // height is fixed.
            if (_detailsVisible)
                ReflowExpandedHeight(animate: true);
        }

        private void OpenHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The finally block closes the overlay even when the callback throws.
                _openHistory?.Invoke(string.Empty);
            }
            finally
            {
                CloseWithAnimation();
            }
        }

        private void DialogRowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A string Tag on the clicked element is passed on as the focus token; any other
                // sender opens the history with an empty token.
                if (sender is FrameworkElement element && element.Tag is string focusToken)
                {
                    _openHistory?.Invoke(focusToken);
                    return;
                }
                _openHistory?.Invoke(string.Empty);
            }
            finally
            {
                CloseWithAnimation();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void ToggleDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            SetDetailsVisible(!_detailsVisible, restartTimer: true);
        }

        private void Overlay_MouseEnter(object sender, MouseEventArgs e)
        {
            _isHovered = true;
            AnimateWindowOpacity(HoverOpacity, TimeSpan.FromMilliseconds(120d));
        }

        private void Overlay_MouseLeave(object sender, MouseEventArgs e)
        {
            _isHovered = false;
            AnimateWindowOpacity(IdleOpacity, TimeSpan.FromMilliseconds(180d));
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Height and Top animate together so the bottom
        /// edge stays put: with the client bottom at screen Y 1000, collapsed Top is 1000−48−55 =
        /// 897, and expanding to 200 moves Top to 745.
        /// </summary>
        private void SetDetailsVisible(bool visible, bool restartTimer)
        {
            if (_detailsVisible == visible)
                return;
            _detailsVisible = visible;
            ToggleDetailsButton.Content = _detailsVisible ? _hideText : _showText;
            if (_detailsVisible)
            {
                // The container has to be visible, and the layout updated, before
                // ResolveExpandedHeight measures; otherwise the details would not count toward the
                // height.
                DetailsContainer.Visibility = Visibility.Visible;
                DetailsContainer.Opacity = 0d;
                ProjectText.Text = _projectLine;
                UpdateLayout();
            }
            double targetHeight = _detailsVisible ? ResolveExpandedHeight() : CollapsedHeight;
            double targetTop = _lastOwnerHandle != IntPtr.Zero
                ? ComputeAnchoredTop(_lastOwnerHandle, targetHeight)
                : Top;
            TimeSpan duration = TimeSpan.FromMilliseconds(_detailsVisible ? 360d : 320d);
            if (_detailsVisible)
            {
                ProjectText.Text = _projectLine;
            }
            DoubleAnimation opacityAnimation = new DoubleAnimation
            {
                To = _detailsVisible ? 1d : 0d,
                Duration = TimeSpan.FromMilliseconds(_detailsVisible ? 280d : 180d),
                EasingFunction = new QuadraticEase { EasingMode = _detailsVisible ? EasingMode.EaseOut : EasingMode.EaseIn }
            };
            DetailsContainer.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
            DoubleAnimation heightAnimation = new DoubleAnimation
            {
                To = targetHeight,
                Duration = duration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            // Collapses the container only after the shrink finishes; the flag is checked again so
            // a re-expand during the animation is not undone.
            heightAnimation.Completed += delegate(object _, EventArgs __)
            {
                if (!_detailsVisible)
                    DetailsContainer.Visibility = Visibility.Collapsed;
            };
            BeginAnimation(HeightProperty, heightAnimation);
            DoubleAnimation topAnimation = new DoubleAnimation
            {
                To = targetTop,
                Duration = duration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            BeginAnimation(TopProperty, topAnimation);
            // Expanding restarts the 12-second collapse countdown; collapsing cancels it.
            if (_detailsVisible)
            {
                _detailsAutoCollapseTimer.Stop();
                _detailsAutoCollapseTimer.Start();
            }
            else
            {
                _detailsAutoCollapseTimer.Stop();
                ProjectText.Text = _projectLine;
            }
            if (restartTimer)
                RestartVisibilityTimer();
        }

        /// <summary>
        /// Measures at the current width with unlimited height, rounds up and adds 2, caps at the
        /// maximum overlay height and never goes below 92. Example: desired 180.3 gives 182;
        /// desired 60 gives 62, raised to 92.
        /// </summary>
        private double ResolveExpandedHeight()
        {
            RootBorder.Measure(new Size(Width, double.PositiveInfinity));
            double desiredHeight = Math.Min(Math.Ceiling(RootBorder.DesiredSize.Height) + 2d, ResolveMaxOverlayHeight());
            return Math.Max(MinExpandedHeight, desiredHeight);
        }

        /// <summary>
        /// Example: an 800-high owner client area gives 800−55−10 = 735; without a usable owner,
        /// the screen work area height is used the same way.
        /// </summary>
        private double ResolveMaxOverlayHeight()
        {
            if (_lastOwnerHandle != IntPtr.Zero && GetClientRect(_lastOwnerHandle, out RECT rect))
            {
                int clientHeight = rect.Bottom - rect.Top;
                return Math.Max(MinExpandedHeight, clientHeight - BottomOffsetPx - TopOffsetPx);
            }
            double workAreaHeight = SystemParameters.WorkArea.Height;
            return Math.Max(MinExpandedHeight, workAreaHeight - BottomOffsetPx - TopOffsetPx);
        }

        /// <summary>
        /// Leaves 132 for everything except the list: a 735 maximum gives a 603 list cap, and the
        /// cap is never below 84.
        /// </summary>
        private double ResolveMaxRowsScrollHeight()
        {
            const double nonListChromeHeight = 132d;
            double available = ResolveMaxOverlayHeight() - nonListChromeHeight;
            return Math.Max(MinRowsScrollHeight, available);
        }

        /// <summary>
        /// Recomputes the expanded height for new content without touching opacity; it returns at
        /// once when the details are collapsed.
        /// </summary>
        private void ReflowExpandedHeight(bool animate)
        {
            if (!_detailsVisible)
                return;
            DetailsContainer.Visibility = Visibility.Visible;
            UpdateLayout();
            double targetHeight = ResolveExpandedHeight();
            double targetTop = _lastOwnerHandle != IntPtr.Zero
                ? ComputeAnchoredTop(_lastOwnerHandle, targetHeight)
                : Top;
            if (!animate)
            {
                Height = targetHeight;
                Top = targetTop;
                return;
            }
            TimeSpan duration = TimeSpan.FromMilliseconds(180d);
            DoubleAnimation heightAnimation = new DoubleAnimation
            {
                To = targetHeight,
                Duration = duration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(HeightProperty, heightAnimation);
            DoubleAnimation topAnimation = new DoubleAnimation
            {
                To = targetTop,
                Duration = duration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(TopProperty, topAnimation);
        }

        /// <summary>
        /// Example: "Error in Foo.Bar.Baz occurred" loses the type name, which leaves a double
        /// space that is collapsed into "Error in occurred".
        /// </summary>
        private static string SanitizeOverlayMessage(string message)
        {
            string normalized = DialogMessageNormalizer.NormalizeInline(message);
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;
            string withoutQualifiedTypes = QualifiedTypeNameRegex.Replace(normalized, string.Empty);
            return Regex.Replace(withoutQualifiedTypes, @"\s{2,}", " ").Trim();
        }

        /// <summary>
        /// Clears any opacity animation so the window can start from 0, then fades in while sliding
        /// up 16 units. It ends at hover opacity if the mouse is already over it, otherwise at idle
        /// opacity.
        /// </summary>
        private void PlayShowAnimation()
        {
            BeginAnimation(OpacityProperty, null);
            Opacity = 0d;
            SlideTransform.Y = SlideOffsetY;
            DoubleAnimation opacityAnimation = new DoubleAnimation
            {
                To = _isHovered ? HoverOpacity : IdleOpacity,
                Duration = TimeSpan.FromMilliseconds(430d),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(OpacityProperty, opacityAnimation);
            DoubleAnimation slideAnimation = new DoubleAnimation
            {
                To = 0d,
                Duration = TimeSpan.FromMilliseconds(520d),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            SlideTransform.BeginAnimation(TranslateTransform.YProperty, slideAnimation);
        }

        /// <summary>
        /// Returns the current Top when either Win32 call fails, so a height animation then leaves
        /// the vertical position unchanged.
        /// </summary>
        private double ComputeAnchoredTop(IntPtr ownerHandle, double windowHeight)
        {
            if (!GetClientRect(ownerHandle, out RECT rect))
                return Top;
            POINT point = new POINT { X = 0, Y = 0 };
            if (!ClientToScreen(ownerHandle, ref point))
                return Top;
            int clientHeight = rect.Bottom - rect.Top;
            return point.Y + clientHeight - windowHeight - BottomOffsetPx;
        }

        /// <summary>
        /// Replaces any running opacity animation, continuing from the current value.
        /// </summary>
        private void AnimateWindowOpacity(double targetOpacity, TimeSpan duration)
        {
            DoubleAnimation animation = new DoubleAnimation
            {
                To = targetOpacity,
                Duration = duration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(OpacityProperty, animation);
        }

        private void RestartVisibilityTimer()
        {
            _autoHideTimer.Stop();
            _autoHideTimer.Start();
        }

        /// <summary>
        /// The window closes when the 170 ms slide ends, after the 160 ms fade has finished, so it
        /// is invisible when it closes.
        /// </summary>
        private void CloseWithAnimation()
        {
            if (_isAnimatingClose)
                return;
            _isAnimatingClose = true;
            _autoHideTimer.Stop();
            _detailsAutoCollapseTimer.Stop();
            DoubleAnimation fadeOut = new DoubleAnimation
            {
                To = 0d,
                Duration = TimeSpan.FromMilliseconds(160d),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            DoubleAnimation slideOut = new DoubleAnimation
            {
                To = SlideOffsetY,
                Duration = TimeSpan.FromMilliseconds(170d),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            slideOut.Completed += delegate(object _, EventArgs __)
            {
                Close();
            };
            BeginAnimation(OpacityProperty, fadeOut);
            SlideTransform.BeginAnimation(TranslateTransform.YProperty, slideOut);
        }

        /// <summary>
        /// GetClientRect returns client coordinates, so the width and height come from the
        /// differences of opposite edges.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Converts the client origin (0, 0) into screen coordinates for anchoring.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        /// <summary>
        /// Field order follows the Win32 RECT layout that the interop call writes into.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Item bound to the dialog list: display text plus the token passed to the callback, with
        /// nulls turned into empty strings.
        /// </summary>
        private sealed class OverlayDialogRow
        {
            public OverlayDialogRow(string displayText, string focusToken)
            {
                DisplayText = displayText ?? string.Empty;
                FocusToken = focusToken ?? string.Empty;
            }

            public string DisplayText { get; }

            public string FocusToken { get; }
        }
    }
}
