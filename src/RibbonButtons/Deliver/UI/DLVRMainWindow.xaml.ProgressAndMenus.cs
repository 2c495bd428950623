/*
 * Runs the Deliver window's operation progress panel and its About and Settings menus.
 * StartOperationProgressNow shows the panel, locks the inputs and starts a moving gradient;
 * AnimateProgressTo moves the bar; FinishOperationProgress sets the final value and unlocks the
 * inputs. The first user input after that schedules a delayed fade-out, which ends in
 * ResetProgressToIdle. The methods share _isOperationInProgress, _lastProgressPercent,
 * _hideProgressPendingUserAction and _progressHideCts. Project-settings saves and project resets
 * are queued on _apiEventHandler and run only after _apiEvent is raised, and their UI updates come
 * back through the Dispatcher.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlnoRex.RibbonButtons.Deliver.UI;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.UI;
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace AlnoRex.RibbonButtons.Deliver.UI
{
    public partial class DLVRMainWindow : Window
    {
        /// <summary>
        /// Starts a visible operation at once. The pending hide is cancelled so that a fade-out
        /// timer left from the previous operation cannot collapse the panel while this one runs.
        /// </summary>
        private void StartOperationProgressNow(string statusText)
        {
            ShowProgressPanel();
            CancelScheduledProgressHide();
            ProgressStatusText.Text = statusText;
            // Removes the held animation on Value. Without this, the HoldEnd value from the last
            // AnimateProgressTo would keep overriding the local reset to 0.
            OperationProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
            OperationProgressBar.Value = 0;
            _lastProgressPercent = 0;
            SetOperationInProgress(true);
        }
        private void FinishOperationProgress(string statusText, bool success)
        {
            ProgressStatusText.Text = statusText;
            // Success always ends at 100. A failure freezes at the last target but never below 65,
            // so failing at 30 shows 65 and failing at 80 shows 80.
            AnimateProgressTo(success ? 100d : Math.Max(_lastProgressPercent, 65d));
            SetOperationInProgress(false);
            // The panel stays visible here. DLVRMainWindow_PreviewUserAction sees this flag on the
            // next user input and starts the delayed hide.
            _hideProgressPendingUserAction = true;
        }
        /// <summary>
        /// Locks or unlocks every input that could start or change an operation, and starts or
        /// stops the gradient wave to match.
        /// </summary>
        private void SetOperationInProgress(bool inProgress)
        {
            _isOperationInProgress = inProgress;
            SearchBox.IsEnabled = !inProgress;
            ActiveScheduleCheckBox.IsEnabled = !inProgress;
            ReloadSchedulesButton.IsEnabled = !inProgress;
            ScheduleList.IsEnabled = !inProgress;
            ExportFormattedButton.IsEnabled = !inProgress;
            Settings_button.IsEnabled = !inProgress;
            AboutButton.IsEnabled = !inProgress;
            if (inProgress)
            {
                DeselectSchedulesButton.IsEnabled = false;
                DeselectCompareButton.IsEnabled = false;
            }
            else
            {
                // When the operation ends, the two deselect buttons are not simply re-enabled.
                // They are recomputed from the current check and compare state.
                UpdateBulkActionButtonsState();
            }
            if (inProgress)
            {
                // Builds the wave storyboard here only if ConfigureProgressBarVisuals has not
                // built it yet. This relies on _progressWaveBrush already holding three gradient
                // stops.
                if (_progressWaveStoryboard == null)
                {
                    _progressWaveStoryboard = new Storyboard
                    {
                        RepeatBehavior = RepeatBehavior.Forever
                    };
                    // Each stop moves 0.55 in offset over 900 ms (0→0.55, 0.2→0.75, 0.4→0.95).
                    // This keeps the 0.2 spacing, so the bright middle band slides across the bar,
                    // and the storyboard repeats forever.
                    var centerAnimation = new DoubleAnimation(0.0d, 0.55d, TimeSpan.FromMilliseconds(900d))
                    {
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    Storyboard.SetTarget(centerAnimation, _progressWaveBrush.GradientStops[0]);
                    Storyboard.SetTargetProperty(centerAnimation, new PropertyPath(GradientStop.OffsetProperty));
                    _progressWaveStoryboard.Children.Add(centerAnimation);
                    var middleAnimation = new DoubleAnimation(0.2d, 0.75d, TimeSpan.FromMilliseconds(900d))
                    {
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    Storyboard.SetTarget(middleAnimation, _progressWaveBrush.GradientStops[1]);
                    Storyboard.SetTargetProperty(middleAnimation, new PropertyPath(GradientStop.OffsetProperty));
                    _progressWaveStoryboard.Children.Add(middleAnimation);
                    var rightAnimation = new DoubleAnimation(0.4d, 0.95d, TimeSpan.FromMilliseconds(900d))
                    {
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    Storyboard.SetTarget(rightAnimation, _progressWaveBrush.GradientStops[2]);
                    Storyboard.SetTargetProperty(rightAnimation, new PropertyPath(GradientStop.OffsetProperty));
                    _progressWaveStoryboard.Children.Add(rightAnimation);
                }
                StartProgressWaveAnimation();
                return;
            }
            StopProgressWaveAnimation();
        }
        /// <summary>
        /// Clamps the target into 0–100, so 130 becomes 100 and −5 becomes 0, then eases the bar
        /// there over 220 ms.
        /// </summary>
        private void AnimateProgressTo(double targetPercent)
        {
            double clampedTarget = Math.Max(0d, Math.Min(100d, targetPercent));
            var valueAnimation = new DoubleAnimation
            {
                To = clampedTarget,
                Duration = TimeSpan.FromMilliseconds(220d),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            // SnapshotAndReplace starts from the value currently shown, so a new call during a
            // running animation continues smoothly instead of jumping.
            OperationProgressBar.BeginAnimation(RangeBase.ValueProperty, valueAnimation, HandoffBehavior.SnapshotAndReplace);
            // Records the target, not the value on screen mid-animation. FinishOperationProgress
            // uses this number for its failure floor.
            _lastProgressPercent = clampedTarget;
        }
        /// <summary>
        /// The guard keeps the storyboard from being begun twice. Begin with the controllable flag
        /// is what lets StopProgressWaveAnimation later stop and remove it through the same window.
        /// </summary>
        private void StartProgressWaveAnimation()
        {
            if (_progressWaveStoryboard == null || _isProgressWaveRunning)
            {
                return;
            }
            _progressWaveStoryboard.Begin(this, true);
            _isProgressWaveRunning = true;
        }
        /// <summary>
        /// Restores the idle text and an empty determinate bar but leaves visibility alone.
        /// Clearing the pending flag stops any later input from scheduling another hide.
        /// </summary>
        private void ResetProgressToIdle()
        {
            ProgressStatusText.Text = _loc.T("feature.progress.idle", "Připraveno.");
            OperationProgressBar.IsIndeterminate = false;
            OperationProgressBar.Maximum = 100d;
            OperationProgressBar.Value = 0d;
            _lastProgressPercent = 0d;
            _hideProgressPendingUserAction = false;
        }
        /// <summary>
        /// Builds the horizontal green three-stop brush used as the bar's foreground and the
        /// storyboard that animates those exact stop objects. Because the storyboard targets these
        /// stops, a new brush also needs a new storyboard, which is why both are built together
        /// here.
        /// </summary>
        private void ConfigureProgressBarVisuals()
        {
            OperationProgressBar.IsIndeterminate = false;
            OperationProgressBar.Minimum = 0d;
            OperationProgressBar.Maximum = 100d;
            _progressWaveBrush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0d, 0.5d),
                EndPoint = new System.Windows.Point(1d, 0.5d),
                MappingMode = BrushMappingMode.RelativeToBoundingBox
            };
            _progressWaveBrush.GradientStops.Add(new GradientStop((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FF3EA373"), 0.0d));
            _progressWaveBrush.GradientStops.Add(new GradientStop((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FF7DDEAF"), 0.2d));
            _progressWaveBrush.GradientStops.Add(new GradientStop((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FF3EA373"), 0.4d));
            OperationProgressBar.Foreground = _progressWaveBrush;
            _progressWaveStoryboard = new Storyboard
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            // Same timings and offsets as the lazy build in SetOperationInProgress, so the wave
            // looks the same whichever path creates it.
            var gradientCenterAnimation = new DoubleAnimation(0.0d, 0.55d, TimeSpan.FromMilliseconds(900d))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(gradientCenterAnimation, _progressWaveBrush.GradientStops[0]);
            Storyboard.SetTargetProperty(gradientCenterAnimation, new PropertyPath(GradientStop.OffsetProperty));
            _progressWaveStoryboard.Children.Add(gradientCenterAnimation);
            var gradientMiddleAnimation = new DoubleAnimation(0.2d, 0.75d, TimeSpan.FromMilliseconds(900d))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(gradientMiddleAnimation, _progressWaveBrush.GradientStops[1]);
            Storyboard.SetTargetProperty(gradientMiddleAnimation, new PropertyPath(GradientStop.OffsetProperty));
            _progressWaveStoryboard.Children.Add(gradientMiddleAnimation);
            var gradientRightAnimation = new DoubleAnimation(0.4d, 0.95d, TimeSpan.FromMilliseconds(900d))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(gradientRightAnimation, _progressWaveBrush.GradientStops[2]);
            Storyboard.SetTargetProperty(gradientRightAnimation, new PropertyPath(GradientStop.OffsetProperty));
            _progressWaveStoryboard.Children.Add(gradientRightAnimation);
        }
        /// <summary>
        /// Stop halts the clocks and Remove detaches them, so the stop offsets fall back to their
        /// base values of 0, 0.2 and 0.4. The running flag is cleared so StartProgressWaveAnimation
        /// can begin the wave again.
        /// </summary>
        private void StopProgressWaveAnimation()
        {
            if (_progressWaveStoryboard == null || !_isProgressWaveRunning)
            {
                return;
            }
            _progressWaveStoryboard.Stop(this);
            _progressWaveStoryboard.Remove(this);
            _isProgressWaveRunning = false;
        }
        private void ShowProgressPanel()
        {
            // Skips the work when the panel is already fully shown.
            if (ProgressPanel.Visibility == Visibility.Visible && ProgressPanel.Opacity >= 1d)
            {
                return;
            }
            // Clearing the opacity animation first ends any fade-out in progress. Otherwise its
            // animated value would override the Opacity of 1 set below.
            ProgressPanel.BeginAnimation(UIElement.OpacityProperty, null);
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressPanel.Opacity = 1.0d;
        }
        /// <summary>
        /// A fire-and-forget delayed fade-out. Its token source is stored in _progressHideCts so
        /// that CancelScheduledProgressHide or a later call can cancel it.
        /// </summary>
        private async void ScheduleProgressHide(TimeSpan delay)
        {
            var cts = new CancellationTokenSource();
            _progressHideCts = cts;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which is needed to touch
                // ProgressPanel afterwards. A cancellation during the wait ends the method quietly
                // through the catch.
                await System.Threading.Tasks.Task.Delay(delay, cts.Token).ConfigureAwait(true);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            // Covers a cancellation that arrives after the delay finished but before this
            // continuation ran, and an operation that started in the meantime.
            if (cts.IsCancellationRequested || _isOperationInProgress)
            {
                return;
            }
            // Fades from the current opacity, which may be partial, to 0 over 280 ms.
            var fadeOutAnimation = new DoubleAnimation
            {
                From = ProgressPanel.Opacity,
                To = 0d,
                Duration = TimeSpan.FromMilliseconds(280d),
                FillBehavior = FillBehavior.Stop
            };
            // FillBehavior.Stop would snap opacity back to its local value when the animation
            // ends. This handler sets the local value to 0 and collapses the panel, so it does not
            // flash back.
            fadeOutAnimation.Completed += (_, _) =>
            {
                ProgressPanel.BeginAnimation(UIElement.OpacityProperty, null);
                ProgressPanel.Opacity = 0d;
                ProgressPanel.Visibility = Visibility.Collapsed;
                ResetProgressToIdle();
            };
            ProgressPanel.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
        }
        /// <summary>
        /// Only the most recent hide timer is tracked. It is cancelled, disposed and cleared so the
        /// next ScheduleProgressHide gets a fresh source.
        /// </summary>
        private void CancelScheduledProgressHide()
        {
            if (_progressHideCts == null)
            {
                return;
            }
            _progressHideCts.Cancel();
            _progressHideCts.Dispose();
            _progressHideCts = null;
        }
        /// <summary>
        /// Acts once per finished operation, because the flag is cleared at once. The hide delay is
        /// therefore counted from the first user input after the finish, not from the finish
        /// itself.
        /// </summary>
        private void DLVRMainWindow_PreviewUserAction(object sender, InputEventArgs e)
        {
            if (!_hideProgressPendingUserAction || _isOperationInProgress)
            {
                return;
            }
            _hideProgressPendingUserAction = false;
            CancelScheduledProgressHide();
            ScheduleProgressHide(_progressHideDelay);
        }
        /// <summary>
        /// Returns false when the dialog is cancelled, with value left empty. It also returns false
        /// when the entered name is blank, after telling the user.
        /// </summary>
        private bool TryPromptSnapshotName(string title, string initialValue, out string value)
        {
            value = string.Empty;
            var dialog = new DLVRSnapshotNameDialog(this, _loc, _currentThemeMode, title, initialValue);
            if (dialog.ShowDialog() != true)
            {
                return false;
            }
            value = dialog.SnapshotName;
            if (string.IsNullOrWhiteSpace(value))
            {
                DLVRDialogService.ShowInfo(
                    this,
                    _loc,
                    _currentThemeMode,
                    _loc.T("DLVR_MainWindow_Title", "AlnoRex Deliver"),
                    _loc.T("SavedSnapshots.EmptyName", "Snapshot name cannot be empty."),
                    "deliver.saved-snapshots.empty-name",
                    "Deliver/SavedSnapshots/EmptyName");
                return false;
            }
            // Surrounding whitespace is dropped, so " v2 " is stored as "v2".
            value = value.Trim();
            return true;
        }
        /// <summary>
        /// Quietly does nothing if the buttons do not exist yet.
        /// </summary>
        private void UpdateBulkActionButtonsState()
        {
            if (DeselectSchedulesButton == null || DeselectCompareButton == null)
            {
                return;
            }
            if (_isOperationInProgress)
            {
                DeselectSchedulesButton.IsEnabled = false;
                DeselectCompareButton.IsEnabled = false;
                return;
            }
            // Only schedules currently visible count. A schedule that is checked but filtered out
            // of the list does not enable the deselect button.
            var visibleKeys = new HashSet<long>(_visibleSchedules.Select(schedule => GetElementIdKey(schedule.Id)));
            // A key missing from _checkedSchedules or _compareModeBySchedule counts as false.
            bool hasCheckedSchedules = visibleKeys.Any(key => _checkedSchedules.TryGetValue(key, out bool checkedValue) && checkedValue);
            bool hasSelectedSchedules = ScheduleList?.SelectedItems?.Count > 0;
            bool hasCompareEnabledSchedules = visibleKeys.Any(key => _compareModeBySchedule.TryGetValue(key, out bool compareEnabled) && compareEnabled);
            // Deselect stays usable while any visible schedule is checked or any list row is
            // selected. The compare button is usable only while some visible schedule has compare
            // mode on.
            DeselectSchedulesButton.IsEnabled = hasCheckedSchedules || hasSelectedSchedules;
            DeselectCompareButton.IsEnabled = hasCompareEnabledSchedules;
        }
        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            // The same button both opens and closes the menu popup.
            AboutPopup.IsOpen = !AboutPopup.IsOpen;
        }
        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Closes the popup before the modal window opens. The tool localization is loaded
            // fresh on each click for the current locale.
            AboutPopup.IsOpen = false;
            var appInfo = CreateDLVRAppUiInfo();
            var toolLocalization = AlnoRexLocalization.Load(_loc.LoadedLocale, "dlvr");
            var aboutWindow = new AboutWindow(
                this,
                appInfo,
                toolLocalization,
                _deliverUiSettingsStore);
            aboutWindow.ShowDialog();
        }
        /// <summary>
        /// An async void handler. Every exception is caught and logged, so none can escape the
        /// event handler.
        /// </summary>
        private async void CheckUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutPopup.IsOpen = false;
            global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.OperationStart("check-updates");
            try
            {
                var flowLocale = ToFlowLocale(_loc.LoadedLocale);
                // The window locale is turned into a Flow locale and then into the file suffix
                // that the update check uses to pick release notes.
                var releaseLocale = global::AlnoRex.RibbonButtons.Flow.Localization.FlowLocaleResolver.ToFileSuffix(flowLocale);
                var toolLocalization = AlnoRexLocalization.Load(_loc.LoadedLocale, "dlvr");
                await AboutWindow.RunManualUpdateCheckAsync(this, toolLocalization, releaseLocale, CancellationToken.None).ConfigureAwait(true);
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.OperationSuccess("check-updates");
            }
            catch (Exception ex)
            {
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.OperationFailure("check-updates", ex);
            }
        }
        private void FeedbackMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutPopup.IsOpen = false;
            var appInfo = CreateDLVRAppUiInfo();
            var toolLocalization = AlnoRexLocalization.Load(_loc.LoadedLocale, "dlvr");
            var feedbackWindow = new FeedbackWindow(this, toolLocalization, _deliverUiSettingsStore, appInfo);
            feedbackWindow.ShowDialog();
        }
        private void LicenseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutPopup.IsOpen = false;
            var toolLocalization = AlnoRexLocalization.Load(_loc.LoadedLocale, "dlvr");
            var licenseWindow = new LicenseWindow(this, toolLocalization, _deliverUiSettingsStore);
            licenseWindow.ShowDialog();
        }
        /// <summary>
        /// Opens the shared Settings window in Deliver mode. Applied settings win over a confirmed
        /// reset; with neither, the close is only logged.
        /// </summary>
        private void Settings_button_Click(object sender, RoutedEventArgs e)
        {
            global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.OperationStart("settings-open");
            var flowLocale = ToFlowLocale(_loc.LoadedLocale);
            var flowLocalization = FlowLocalization.Load(flowLocale);
            var settingsWindow = new SettingsWindow(
                this,
                flowLocalization,
                flowLocale,
                _document,
                _localSettingsService,
                _localSettings,
                SettingsWindowMode.Deliver);
            settingsWindow.ShowDialog();
            if (settingsWindow.AppliedSettings != null)
            {
                if (settingsWindow.AppliedProjectSettings != null)
                {
                    PersistProjectSettingsFromDialog(settingsWindow.AppliedProjectSettings);
                    // The dialog's project settings are used in memory at once, before the queued
                    // save runs. The queued handler later replaces them with whatever it reloads
                    // from the document.
                    _loadedProjectSettings = settingsWindow.AppliedProjectSettings;
                }
                ApplyDLVRSettings(settingsWindow.AppliedSettings);
                return;
            }
            if (settingsWindow.ResetProjectConfirmed)
            {
                ExecuteResetProject();
                return;
            }
            global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Info("Deliver settings dialog closed without applying changes.");
        }
        /// <summary>
        /// Does nothing but log when the API event or its handler is missing.
        /// </summary>
        private void ExecuteResetProject()
        {
            if (_apiEventHandler == null || _apiEvent == null)
            {
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Warn("Deliver project reset skipped: ExternalEvent is not initialized.");
                return;
            }
            // This work runs later, when Revit processes the raised event in an API context. Its
            // UI steps are therefore sent back through Dispatcher.BeginInvoke instead of being
            // done directly.
            _apiEventHandler.Enqueue(_ =>
            {
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Info($"[Deliver][Reset] Executing project reset for '{_document?.Title}'.");
                var resetService = new DLVRProjectResetService();
                bool success = resetService.TryResetProject(_document!, out var resetError);
                if (success)
                {
                    // After a successful reset, defaults are built for the document and pushed
                    // into the formatted-export session cache.
                    _loadedProjectSettings = DLVRDefaultProjectSettingsProvider.CreateDefaultProjectSettings(_document!);
                    DeliverFormattedExportSettingsStore.PrimeSessionCache(_document!, _loadedProjectSettings);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _viewSchedules = _scheduleResolver.GetSchedules(_document!);
                        _scheduleResolver.Invalidate(_document!);
                        // Reloads the list using the active-schedule checkbox state at the time
                        // this UI step runs.
                        LoadSchedules(ActiveScheduleCheckBox.IsChecked == true);
                        DLVRDialogService.ShowInfo(
                            this,
                            _loc,
                            _currentThemeMode,
                            _loc.T("DLVR_ProjectSettings", "Project Settings"),
                            _loc.T("DLVR_ResetProjectData_Success", "Project data has been reset."),
                            "deliver.reset-project.success",
                            "Deliver/Settings/ResetProjectSuccess");
                    }));
                    global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.OperationSuccess("project-reset", $"Project data reset completed for '{_document?.Title}'.");
                    return;
                }
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Warn($"[Deliver][Reset] Project reset failed: {resetError}");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DLVRDialogService.ShowInfo(
                        this,
                        _loc,
                        _currentThemeMode,
                        _loc.T("DLVR_ProjectSettings", "Project Settings"),
                        string.Format(_loc.T("DLVR_ResetProjectData_Failed", "Project data reset failed: {0}"), resetError ?? string.Empty),
                        "deliver.reset-project.failed",
                        "Deliver/Settings/ResetProjectFailed");
                }));
            });
            // The request is only raised here. If Revit does not accept it, the user is told the
            // reset could not be scheduled.
            var request = _apiEvent.Raise();
            if (request != ExternalEventRequest.Accepted)
            {
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Warn("Deliver project reset: ExternalEvent.Raise was not accepted.");
                DLVRDialogService.ShowInfo(
                    this,
                    _loc,
                    _currentThemeMode,
                    _loc.T("DLVR_ProjectSettings", "Project Settings"),
                    _loc.T("DLVR_ResetProjectData_NotAccepted", "Reset request could not be scheduled. Please try again."),
                    "deliver.reset-project.not-accepted",
                    "Deliver/Settings/ResetProjectNotAccepted");
            }
        }
        /// <summary>
        /// Queues a save of the dialog's project settings and then a reload. A null argument or an
        /// uninitialised event skips the save.
        /// </summary>
        private void PersistProjectSettingsFromDialog(DLVRProjectSettings updatedProjectSettings)
        {
            if (updatedProjectSettings == null)
            {
                return;
            }
            if (_apiEventHandler == null || _apiEvent == null)
            {
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Warn("Deliver project settings save skipped: Deliver API event is not initialized.");
                return;
            }
            _apiEventHandler.Enqueue(_ =>
            {
                // Logs the export-format JSON length and the compare fill colours that are about
                // to be saved, so the log can be checked against what was saved.
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Info("Deliver project settings save request from dialog. " +
                    $"exportFormattingJsonLength={updatedProjectSettings?.FormattedExportStyleSettingsJson?.Length ?? 0}, " +
                    $"compareChangedCell='{updatedProjectSettings?.CompareFormatting?.ChangedCellStyle?.FillColor}', " +
                    $"compareChangedRow='{updatedProjectSettings?.CompareFormatting?.ChangedRowStyle?.FillColor}', " +
                    $"compareAddedRow='{updatedProjectSettings?.CompareFormatting?.AddedRowStyle?.FillColor}', " +
                    $"compareDeletedRow='{updatedProjectSettings?.CompareFormatting?.DeletedRowStyle?.FillColor}'.");
                if (!_projectSettingsService.TrySave(_document!, updatedProjectSettings!, out var saveError))
                {
                    global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Warn($"Deliver project settings save failed from settings dialog: {saveError}");
                }
                else
                {
                    global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Info("Deliver project settings saved from settings dialog via ExternalEvent.");
                }
                // The reload runs whether or not the save succeeded, so the in-memory settings
                // match what the document actually holds. If the reload fails, the values the
                // caller already set stay in place.
                if (!_projectSettingsService.TryLoad(_document!, out var reloadedProjectSettings, out var reloadError))
                {
                    global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Warn($"Deliver project settings reload failed after settings dialog save: {reloadError}");
                    return;
                }
                _loadedProjectSettings = reloadedProjectSettings;
                // Keeps the formatted-export session cache in step with the reloaded settings.
                DeliverFormattedExportSettingsStore.PrimeSessionCache(_document!, reloadedProjectSettings);
            });
            var request = _apiEvent.Raise();
            if (request != ExternalEventRequest.Accepted)
            {
                global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.Warn("Deliver project settings save failed: ExternalEvent.Raise was not accepted.");
            }
        }
        /// <summary>
        /// Logs a failed operation with its schedule context and ends the progress display as a
        /// failure.
        /// </summary>
        private void FailOperationWithLog(
            string operationName,
            DLVRSnapshotManagerRequest request,
            Exception? ex,
            string details,
            string? scheduleNameOverride = null,
            string? snapshotId = null)
        {
            // A snapshot id is appended only when given, so "write failed" with id "abc" becomes
            // "write failed | snapshotId=abc".
            string composedDetails = string.IsNullOrWhiteSpace(snapshotId)
                ? details
                : $"{details} | snapshotId={snapshotId}";
            // With no exception, one is built from the details, or from "Operation failed." when
            // the details are null. scheduleNameOverride is preferred over the request's schedule
            // name.
            global::AlnoRex.RibbonButtons.Deliver.Services.DLVRLogService.OperationFailure(
                operationName: operationName,
                ex: ex ?? new InvalidOperationException(details ?? "Operation failed."),
                scheduleName: scheduleNameOverride ?? request?.ScheduleName,
                scheduleUniqueId: request?.ScheduleUniqueId,
                scheduleId: request?.ScheduleId?.Value.ToString(),
                details: composedDetails);
            // Shows the localized failure text. The bar holds at 65 or at the last target if
            // higher, and the controls are unlocked.
            FinishOperationProgress(_loc.T("DLVR_Status_OperationFailedSeeLog", "Operation failed. See log for details."), false);
        }
    }
}
