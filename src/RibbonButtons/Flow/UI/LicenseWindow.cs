/*
 * Shows and manages the licence state in a themed, localized WPF dialog owned by another window.
 * On open it picks light or dark brushes and the logo from the stored theme mode or the host
 * theme, fills in localized labels, then starts a status refresh. Each refresh disables the action
 * buttons, asks ArcLicenseRuntime to re-check the server on a worker thread, and resumes on the UI
 * thread to write the cached dashboard status into the controls. Changing the key, logging out the
 * session and logging out the licence go through ArcLicenseRuntime the same way. Warnings pass
 * through a per-window filter that drops repeats.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using AlnoRex.RibbonButtons.Flow.Localization;
using AlnoRex.RibbonButtons.Flow.Settings;
using AlnoRex.Licensing;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Never null after construction: falls back to the Czech localization, so every later
        /// _loc.T call is safe.
        /// </summary>
        private readonly FlowLocalization _loc;
        /// <summary>
        /// Time and text of the last warning shown; ShowWarningDeduped uses them to drop an
        /// identical warning within five seconds.
        /// </summary>
        private DateTime _lastWarningUtc = DateTime.MinValue;
        private string _lastWarningText = string.Empty;

        /// <summary>
        /// InitializeComponent must run first because every later step writes to named XAML
        /// elements or the window's Resources.
        /// </summary>
        public LicenseWindow(Window owner, FlowLocalization localization)
        {
            InitializeComponent();
            Owner = owner;
            _loc = localization ?? FlowLocalization.Load(FlowLocale.Czech);
            // The locale lambda is evaluated when help is requested, not here, so it reads _loc's
            // loaded locale at that time.
            ArcDialogHelpRouter.Attach(
                this,
                () => ToKbLocale(_loc?.LoadedLocale ?? FlowLocale.Czech),
                null,
                null);
            // Theme brushes are set before the texts and the logo are applied; the logo picks its
            // file from the same dark/light decision.
            ApplyThemeFromRevit();
            ApplyLocalizedTexts();
            TrySetEvreNexLogo();
            // Fire-and-forget: the constructor cannot await, and a failed server check on open is
            // not reported to the user.
            _ = RefreshStatusAsync(showTransientErrors: false);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so other mouse-down states are
            // ignored.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Maps the flow locale to the help router's language code; any locale other than English
        /// or Russian, Czech included, yields "cs".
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

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // User-initiated refresh, so a failed server check that leaves the licence blocked
            // does raise a warning.
            await RefreshStatusAsync(showTransientErrors: true);
        }

        private async void ChangeKeyButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ArcLicenseCredentialPrompt.TryPrompt(
                    _loc.T("license_import_title", "Import licence"),
                    _loc.T("license_import_hint", "Zadejte licenční klíč a e-mail k licenci."),
                    string.Empty,
                    string.Empty,
                    _loc.T("license_prompt_key_label", "Licenční klíč:"),
                    _loc.T("license_prompt_email_label", "E-mail:"),
                    _loc.T("license_prompt_activate_button", "Aktivovat"),
                    _loc.T("license_prompt_cancel_button", "Storno"),
                    out var key,
                    out var email))
            {
                // Cancelling the prompt leaves the licence untouched and the window open.
                return;
            }

            var normalizedKey = (key ?? string.Empty).Trim();
            // A blank or whitespace-only key is silently ignored; no request is sent and no
            // warning is shown.
            if (string.IsNullOrWhiteSpace(normalizedKey))
                return;

            SetActionsEnabled(false);
            // The update runs on a worker thread, and ConfigureAwait(true) resumes on the UI
            // thread so the controls can be touched afterwards. Item1 is the success flag and
            // Item2 the message.
            var result = await System.Threading.Tasks.Task.Run(
                    () => ArcLicenseRuntime.UpdateLicenseCredentialsAsync(normalizedKey, email ?? string.Empty))
                .ConfigureAwait(true);
            SetActionsEnabled(true);

            if (!result.Item1)
            {
                // The failure text is inserted by plain replacement of "{0}", so a translation
                // without that token just omits the server message.
                ShowWarningDeduped(_loc.T(
                    "license_activation_failed",
                    "Aktivace licence selhala:\n{0}").Replace("{0}", result.Item2 ?? string.Empty));
            }

            // Refreshes even after a failed activation, so the dialog reflects whatever state the
            // runtime now holds.
            await RefreshStatusAsync(showTransientErrors: false);

            // The dialog closes only on a successful activation; on failure it stays open to show
            // the refreshed status.
            if (result.Item1)
                Close();
        }

        private async void LogoutSessionButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    this,
                    _loc.T("license_confirm_session_logout", "Opravdu chcete odhlásit relaci?"),
                    _loc.T("license_dialog_title", "Licence"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Both windows close before the logout starts, so the user is not kept waiting on the
            // server call.
            CloseSelfAndMainFlowWindow();
            // Runs detached from the closed windows; a failure can only be logged, because no UI
            // is left to show it.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // false selects session-only logout; the licence button passes true.
                var backgroundResult = await ArcLicenseRuntime.LogoutSessionAsync(false).ConfigureAwait(false);
                if (!backgroundResult.Item1)
                {
                    AlnoRex.Utils.ArcLogger.Warn("Session logout failed after window close: " + (backgroundResult.Item2 ?? string.Empty));
                }
            });
        }

        private async void LogoutLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    this,
                    _loc.T("license_confirm_license_logout", "Opravdu chcete odhlásit licenci?"),
                    _loc.T("license_dialog_title", "Licence"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Same flow as session logout, but passing true to LogoutSessionAsync to log out the
            // licence as well.
            CloseSelfAndMainFlowWindow();
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var backgroundResult = await ArcLicenseRuntime.LogoutSessionAsync(true).ConfigureAwait(false);
                if (!backgroundResult.Item1)
                {
                    AlnoRex.Utils.ArcLogger.Warn("License logout failed after window close: " + (backgroundResult.Item2 ?? string.Empty));
                }
            });
        }

        /// <summary>
        /// Drives every status refresh: disables the actions, refreshes on a worker thread, applies
        /// the cached status, re-enables the actions, then may warn or close.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshStatusAsync(bool showTransientErrors)
        {
            SetActionsEnabled(false);

            // Only the success flag of this result is used; the displayed data comes from
            // GetDashboardStatus afterwards, so a failed refresh still shows the last known state.
            var refresh = await System.Threading.Tasks.Task.Run(() => ArcLicenseRuntime.RefreshDashboardStatusAsync())
                .ConfigureAwait(true);
            var status = ArcLicenseRuntime.GetDashboardStatus();
            ApplyStatus(status);

            SetActionsEnabled(true);

            // Checked after the buttons are re-enabled, so a server-ended session closes the
            // dialog even when it was opened in that state.
            if (ShouldAutoCloseForEndedSession(status))
            {
                ShowWarningDeduped(_loc.T(
                    "license_session_ended_by_server",
                    "Relace byla ukončena serverem. Dialog bude zavřen."));
                Close();
                return;
            }

            // Warns only when the user asked for the refresh, the server check failed and the
            // cached status is not allowed; offline but still-allowed states stay silent.
            if (showTransientErrors && !refresh.Item1 && !status.IsAllowed)
            {
                ShowWarningDeduped(_loc.T(
                    "license_server_verify_failed",
                    "Nepodařilo se ověřit server. Zobrazuji poslední známý stav."));
            }
        }

        /// <summary>
        /// A null or allowed status never closes the dialog.
        /// </summary>
        private static bool ShouldAutoCloseForEndedSession(ArcLicenseDashboardStatus status)
        {
            if (status == null || status.IsAllowed)
                return false;

            // Block reasons are matched exactly after trimming and lowercasing, e.g. "
            // Session_Revoked " matches.
            var blockReason = Normalize(status.BlockReason).ToLowerInvariant();
            if (blockReason == "invalid_session" || blockReason == "session_revoked")
                return true;

            // Without a known block reason, falls back to looking for Czech or English wording
            // about an ended or invalid session in the status message.
            var message = Normalize(status.StatusMessage).ToLowerInvariant();
            if (message.Contains("invalid_session") ||
                (message.Contains("relace") && (message.Contains("ukon") || message.Contains("není aktivní") || message.Contains("neni aktivni"))) ||
                (message.Contains("session") && (message.Contains("revoked") || message.Contains("invalid") || message.Contains("expired"))))
            {
                return true;
            }

            return false;
        }

        private void ApplyStatus(ArcLicenseDashboardStatus status)
        {
            if (status == null)
                return;

            // Free mode is detected either from the operating mode or from an entitlement type of
            // "FREE" in any letter case.
            var isFree = status.OperatingMode == ArcOperatingMode.Free || string.Equals(Normalize(status.EntitlementType), "FREE", StringComparison.OrdinalIgnoreCase);
            var keyOriginal = Normalize(status.LicenseKey);
            // A free licence with no key shows a localized label instead of the "-" MaskKey would
            // give.
            if (isFree && string.IsNullOrWhiteSpace(keyOriginal))
                LicenseValueTextBox.Text = _loc.T("license_free_value", "FREE licence");
            else
                LicenseValueTextBox.Text = MaskKey(keyOriginal);

            // The same label is written to both the top status line and the info grid.
            var statusLabel = ResolveStatusLabel(status, isFree);
            StatusValueTopText.Text = statusLabel;
            StatusValueText.Text = statusLabel;
            ExpiresValueText.Text = FormatDate(status.ExpiresAt);
            GraceValueText.Text = FormatGraceDays(status.GraceUntil);
            // Prefers the last successful contact and falls back to the last heartbeat when that
            // is null.
            LastContactValueText.Text = HumanizeLastContact(status.LastSuccessfulContactUtc ?? status.LastHeartbeatUtc);

            if (isFree)
            {
                SeatsValueText.Text = "∞ / ∞";
            }
            else
            {
                // Counts are shown only when both are present; one missing value gives "- / -".
                SeatsValueText.Text = status.SeatsUsed.HasValue && status.SeatsTotal.HasValue
                    ? $"{status.SeatsUsed.Value} / {status.SeatsTotal.Value}"
                    : "- / -";
            }

            // Hint priority: the server message for a blocked status, then the offline-grace
            // notice, otherwise "-".
            if (!status.IsAllowed && !string.IsNullOrWhiteSpace(status.StatusMessage))
            {
                HintValueText.Text = status.StatusMessage;
            }
            else if (string.Equals(status.RuntimeStatus.ToString(), "TransientFailureUsingGrace", StringComparison.OrdinalIgnoreCase))
            {
                HintValueText.Text = _loc.T("license_offline_hint", "Offline režim - ověření serveru se nepodařilo");
            }
            else
            {
                HintValueText.Text = "-";
            }

            // Free mode hides key changing entirely.
            ChangeKeyButton.Visibility = isFree ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string Normalize(string value)
        {
            // Turns null, empty and whitespace into an empty string and trims the rest, so callers
            // can test and compare without null checks.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private string ResolveStatusLabel(ArcLicenseDashboardStatus status, bool isFree)
        {
            // Free and allowed gives the free label; a blocked free status still reads as blocked.
            if (isFree && status.IsAllowed)
                return _loc.T("license_status_free", "Bezplatný režim");
            return status.IsAllowed
                ? _loc.T("license_status_active", "Aktivní")
                : _loc.T("license_status_blocked", "Blokováno");
        }

        /// <summary>
        /// Keeps only the first and last dash-separated groups: "ABCD-1111-2222-EFGH" becomes
        /// "ABCD-****-****-EFGH", and "A-B-C-D-E" becomes "A-****-****-E". Keys with fewer than
        /// four groups show only "****".
        /// </summary>
        private string MaskKey(string key)
        {
            var k = Normalize(key);
            if (string.IsNullOrWhiteSpace(k))
                return "-";

            var parts = k.Split('-');
            if (parts.Length >= 4)
                return parts[0] + "-" + "****" + "-" + "****" + "-" + parts[parts.Length - 1];

            return "****";
        }

        /// <summary>
        /// Parses with the current culture and converts to UTC before formatting, so a time late in
        /// the day with a positive offset can land on the previous date. Unparseable input gives
        /// "--".
        /// </summary>
        private string FormatDate(string iso)
        {
            var text = Normalize(iso);
            if (string.IsNullOrWhiteSpace(text))
                return "--";
            if (!DateTimeOffset.TryParse(text, out var dto))
                return "--";
            return dto.UtcDateTime.ToString("dd.MM.yyyy");
        }

        private string FormatGraceDays(string graceUntilIso)
        {
            var text = Normalize(graceUntilIso);
            if (string.IsNullOrWhiteSpace(text))
                return "--";
            if (!DateTimeOffset.TryParse(text, out var dto))
                return "--";

            var now = DateTimeOffset.UtcNow;
            // Rounds any part day up: 1.2 days left gives 2, and a past or current date gives 0.
            var days = dto.UtcDateTime <= now.UtcDateTime
                ? 0
                : (int)Math.Ceiling((dto.UtcDateTime - now.UtcDateTime).TotalDays);
            // Three word forms, chosen by count: 1 uses the singular, 2 to 4 the "few" form, and 0
            // or 5 and up the "many" form, so 0 days reads "0 dnů".
            if (days == 1)
                return 1 + " " + _loc.T("license_grace_day_one", "den");
            if (days >= 2 && days <= 4)
                return days + " " + _loc.T("license_grace_day_few", "dny");
            return days + " " + _loc.T("license_grace_day_many", "dnů");
        }

        private string HumanizeLastContact(DateTime? dtUtc)
        {
            if (dtUtc == null)
                return "-";

            // Treats the value as UTC whatever its Kind, so a local-kind value is not shifted.
            var value = DateTime.SpecifyKind(dtUtc.Value, DateTimeKind.Utc);
            var delta = DateTime.UtcNow - value;
            // A contact time in the future, for example from clock skew, is clamped to zero and
            // reads as just now.
            if (delta.TotalSeconds < 0)
                delta = TimeSpan.Zero;

            if (delta.TotalSeconds < 60)
                return _loc.T("license_human_just_now", "před pár sekundami");
            // Counts are truncated: 90 minutes fails the minutes test and, with TotalHours 1.5,
            // gives "1" in the hours text.
            if (delta.TotalMinutes < 60)
                return _loc.T("license_human_minutes_ago", "před {minutes} minutami")
                    .Replace("{minutes}", ((int)delta.TotalMinutes).ToString());
            if (delta.TotalHours < 24)
                return _loc.T("license_human_hours_ago", "před {hours} hodinami")
                    .Replace("{hours}", ((int)delta.TotalHours).ToString());
            return _loc.T("license_human_days_ago", "před {days} dny")
                .Replace("{days}", ((int)delta.TotalDays).ToString());
        }

        /// <summary>
        /// Toggles all five actions together so the user cannot start a second operation while one
        /// is in flight.
        /// </summary>
        private void SetActionsEnabled(bool enabled)
        {
            RefreshButton.IsEnabled = enabled;
            ChangeKeyButton.IsEnabled = enabled;
            LogoutSessionButton.IsEnabled = enabled;
            LogoutLicenseButton.IsEnabled = enabled;
            CloseActionButton.IsEnabled = enabled;
        }

        private void ApplyLocalizedTexts()
        {
            Title = _loc.T("license_window_title", "EvreNex licence");
            TitleBarText.Text = _loc.T("license_dialog_title", "Licence");
            StatusPrefixText.Text = _loc.T("license_state_prefix", "Stav:");
            LicenseGroupBox.Header = _loc.T("license_key_group_title", "Licence");
            CurrentLicenseLabel.Text = _loc.T("license_current_label", "Aktuální licence");
            ChangeKeyButton.Content = _loc.T("license_change_key_button", "Změnit klíč");

            LicenseInfoGroupBox.Header = _loc.T("license_info_group_title", "Informace o licenci");
            StatusLabel.Text = _loc.T("license_status_label", "Stav licence");
            ExpiresLabel.Text = _loc.T("license_expires_label", "Platnost do");
            GraceLabel.Text = _loc.T("license_grace_label", "Grace období");
            SeatsLabel.Text = _loc.T("license_seats_label", "Použito / povoleno");
            LastContactLabel.Text = _loc.T("license_last_contact_label", "Poslední kontakt");

            RefreshButton.Content = _loc.T("license_refresh_button", "Aktualizovat stav");
            LogoutSessionButton.Content = _loc.T("license_logout_session_button", "Odhlásit relaci");
            LogoutLicenseButton.Content = _loc.T("license_logout_license_button", "Odhlásit licenci");
            CloseActionButton.Content = _loc.T("about.btn_close", "Zavřít");
        }

        private void TrySetEvreNexLogo()
        {
            // Picks the logo variant matching the same theme decision used for the brushes.
            var isDark = ResolveIsDarkTheme();
            var fileName = isDark ? "evrenex_about.dark.png" : "evrenex_about.light.png";
            try
            {
                var asmName = Assembly.GetExecutingAssembly().GetName().Name;
                // The pack URI is built from the executing assembly's name, so the image must be a
                // resource under assets in that same assembly.
                var uri = new Uri("pack://application:,,,/" + asmName + ";component/assets/" + fileName, UriKind.Absolute);
                EvreNexLogoImage.Source = System.Windows.Media.Imaging.BitmapFrame.Create(uri);
            }
            catch (Exception ex)
            {
                AlnoRex.Utils.ArcLogger.Warn("LicenseWindow logo load failed: " + ex.Message);
                EvreNexLogoImage.Source = null;
            }
        }

        private void ApplyThemeFromRevit()
        {
            var isDark = ResolveIsDarkTheme();
            // Writes the seven brush keys into this window's own Resources; both branches set the
            // same keys, so switching theme replaces every one.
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

        /// <summary>
        /// Reads the host theme by reflection, so there is no compile-time reference to the host UI
        /// assembly; a missing type or property, or any exception, counts as light.
        /// </summary>
        private static bool IsRevitDarkTheme()
        {
            try
            {
                var themeManagerType = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
                var prop = themeManagerType?.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                var value = prop?.GetValue(null);
                var text = value?.ToString() ?? string.Empty;
                // Any theme name containing "Dark", in any letter case, counts as dark.
                return text.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An explicit Dark setting wins; Auto defers to the host theme; any other mode is light.
        /// </summary>
        private static bool ResolveIsDarkTheme()
        {
            var mode = FlowSettingsStore.GetThemeMode();
            return mode == FlowThemeMode.Dark
                   || (mode == FlowThemeMode.Auto && IsRevitDarkTheme());
        }

        private void SetBrush(string key, string hex)
        {
            // Replaces the resource entry under the key, so each call overwrites the earlier
            // brush.
            Resources[key] = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter()
                .ConvertFromString(hex);
        }

        private void ShowWarningDeduped(string message)
        {
            // An empty or whitespace message is replaced by a generic localized failure text, and
            // other messages are trimmed before comparison.
            var text = string.IsNullOrWhiteSpace(message)
                ? _loc.T("license_operation_failed_generic", "Licenční operace selhala.")
                : message.Trim();
            var now = DateTime.UtcNow;
            // Only an identical text within five seconds is suppressed; a different text, or the
            // same one later, is shown and resets the timer.
            if (string.Equals(_lastWarningText, text, StringComparison.Ordinal) &&
                (now - _lastWarningUtc).TotalSeconds < 5)
            {
                return;
            }

            _lastWarningText = text;
            _lastWarningUtc = now;
            MessageBox.Show(this, text, _loc.T("license_dialog_title", "Licence"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void CloseSelfAndMainFlowWindow()
        {
            try
            {
                // The owner is read into a local before this window closes, and it is closed only
                // if still visible.
                var owner = Owner;
                Close();
                if (owner != null && owner.IsVisible)
                    owner.Close();
            }
            catch (Exception ex)
            {
                AlnoRex.Utils.ArcLogger.Warn("Failed to close license/main window pair: " + ex.Message);
            }
        }

    }
}
