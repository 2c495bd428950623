/*
 * Code-behind for a borderless licence dialog that shows the current licence status and lets the
 * user refresh it, enter new credentials, or log out the session or the whole licence. All licence
 * work goes through ArcLicenseRuntime: server calls run via Task.Run and resume on the UI thread,
 * and then ApplyStatus renders the locally held dashboard status. While a call is in flight,
 * SetActionsEnabled disables the action buttons. Warnings go through ShowWarningDeduped, which
 * shares the last-warning fields. The dialog closes itself when the status shows the server ended
 * the session.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows.Threading;
using AlnoRex.RibbonButtons.Shared.Localization;
using AlnoRex.RibbonButtons.Shared.Settings;
using AlnoRex.RibbonButtons.Shared.Theming;
using AlnoRex.Utils;
using AlnoRex.Licensing;

namespace AlnoRex.RibbonButtons.Shared.UI
{
    public partial class LicenseWindow : Window
    {
        private readonly AlnoRexLocalization _loc;
        private readonly IAppUiSettingsStore _settingsStore;
        /// <summary>
        /// Together with _lastWarningText, remembers the last warning shown so ShowWarningDeduped
        /// can drop a repeat within five seconds. MinValue makes sure the first warning always
        /// shows.
        /// </summary>
        private DateTime _lastWarningUtc = DateTime.MinValue;
        private string _lastWarningText = string.Empty;

        /// <summary>
        /// A null localization falls back to the Czech locale, and a null settings store means the
        /// Auto theme. The first status refresh is fire-and-forget, so the window appears before
        /// the server answers and transient errors from that refresh are not reported.
        /// </summary>
        public LicenseWindow(Window owner, AlnoRexLocalization localization, IAppUiSettingsStore settingsStore)
        {
            InitializeComponent();
            Owner = owner;
            _loc = localization ?? AlnoRexLocalization.Load(AlnoRexLocale.Czech, "flow");
            _settingsStore = settingsStore;
            // The locale is passed as a delegate, so it is read each time help is requested. Any
            // locale other than Russian or English maps to "cs".
            ArcDialogHelpRouter.Attach(this, () => ToKbLocale(_loc?.LoadedLocale ?? AlnoRexLocale.Czech));
            ApplyTheme();
            ApplyLocalizedTexts();
            TrySetEvreNexLogo();
            _ = RefreshStatusAsync(showTransientErrors: false);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the custom title bar move the window; DragMove is called only while the button
            // reports pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string ToKbLocale(AlnoRexLocale locale)
        {
            return locale switch
            {
                AlnoRexLocale.Russian => "ru",
                AlnoRexLocale.English => "en",
                _ => "cs"
            };
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // This refresh is started by the user, so a server failure combined with a blocked
            // status is reported.
            await RefreshStatusAsync(showTransientErrors: true).ConfigureAwait(true);
        }

        private async void ChangeKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the prompt returns with no changes. The key is then trimmed, and an empty
            // key also returns, leaving the dialog open.
            if (!ArcLicenseCredentialPrompt.TryPrompt(
                    _loc.T("license_import_title", "Import licence"),
                    _loc.T("license_import_hint", "Zadejte licenční klíč a e-mail k licenci."),
                    string.Empty,
                    string.Empty,
                    _loc.T("license_prompt_key_label", "Licenční klíč:"),
                    _loc.T("license_prompt_email_label", "E-mail:"),
                    _loc.T("license_prompt_activate_button", "Aktivovat"),
                    _loc.T("license_prompt_cancel_button", "Storno"),
                    out var licenseKey,
                    out var licenseEmail))
            {
                return;
            }

            var normalizedKey = (licenseKey ?? string.Empty).Trim();

            // UI guard: if empty, stay open and do nothing.
            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                return;
            }

            // The buttons stay disabled during the server update, so no second activation or
            // logout can be started from this dialog meanwhile.
            SetActionsEnabled(false);
            var result = await Task.Run(() =>
                    ArcLicenseRuntime.UpdateLicenseCredentialsAsync(normalizedKey, licenseEmail ?? string.Empty))
                .ConfigureAwait(true);
            SetActionsEnabled(true);

            if (!result.Success)
            {
                ShowWarningDeduped(_loc.T("license_activation_failed", "Aktivace licence selhala:\n{0}")
                    .Replace("{0}", result.ErrorMessage ?? string.Empty));
            }

            // Status is refreshed after both success and failure, so the dialog shows what the
            // runtime now holds. Only after a success does the dialog then close, once that
            // refresh has finished.
            await RefreshStatusAsync(showTransientErrors: false).ConfigureAwait(true);

            if (result.Success)
                Close();
        }

        private void LogoutSessionButton_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                this,
                _loc.T("license_confirm_session_logout", "Opravdu chcete odhlásit relaci?"),
                _loc.T("license_dialog_title", "Licence"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            // This dialog and its owner close before the logout starts. The logout then runs on a
            // pool thread with no UI left to update, so a failure is only logged. Passing false
            // ends the session without requesting licence deactivation.
            CloseSelfAndMainFlowWindow();
            _ = Task.Run(async () =>
            {
                var result = await ArcLicenseRuntime.LogoutSessionAsync(includeLicenseDeactivation: false)
                    .ConfigureAwait(false);
                if (!result.Success)
                {
                    ArcLogger.Warn("Session logout failed after window close: " + (result.ErrorMessage ?? string.Empty));
                }
            });
        }

        private void LogoutLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                this,
                _loc.T("license_confirm_license_logout", "Opravdu chcete odhlásit licenci?"),
                _loc.T("license_dialog_title", "Licence"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            CloseSelfAndMainFlowWindow();
            _ = Task.Run(async () =>
            {
                // Same flow as the session logout, but this call also requests licence
                // deactivation.
                var result = await ArcLicenseRuntime.LogoutSessionAsync(includeLicenseDeactivation: true)
                    .ConfigureAwait(false);
                if (!result.Success)
                {
                    ArcLogger.Warn("License logout failed after window close: " + (result.ErrorMessage ?? string.Empty));
                }
            });
        }

        private async Task RefreshStatusAsync(bool showTransientErrors)
        {
            SetActionsEnabled(false);
            // The server result is used only to decide on the transient warning. The UI always
            // renders the local dashboard status read afterwards, so a failed server call still
            // shows the last known state.
            var serverResult = await Task.Run(() => ArcLicenseRuntime.RefreshDashboardStatusAsync())
                .ConfigureAwait(true);
            var localStatus = ArcLicenseRuntime.GetDashboardStatus();
            ApplyStatus(localStatus);
            SetActionsEnabled(true);

            // An ended session closes the dialog after a warning, even during the first refresh
            // started by the constructor.
            if (ShouldAutoCloseForEndedSession(localStatus))
            {
                ShowWarningDeduped(_loc.T("license_session_ended_by_server", "Relace byla ukončena serverem. Dialog bude zavřen."));
                Close();
                return;
            }

            // The verification warning appears only for user refreshes where the server call
            // failed and the local status is blocked; an allowed cached status stays silent.
            if (showTransientErrors && !serverResult.Success && !localStatus.IsAllowed)
            {
                ShowWarningDeduped(_loc.T("license_server_verify_failed", "Nepodařilo se ověřit server. Zobrazuji poslední známý stav."));
            }
        }

        /// <summary>
        /// Only blocked statuses qualify. The checks run in order: a block reason equal to one of
        /// two session codes, then the lower-cased status message for the same code or for
        /// session-ended phrasing in Czech or English. For example, "Session expired" becomes
        /// "session expired", which matches "session" plus "expired".
        /// </summary>
        private static bool ShouldAutoCloseForEndedSession(ArcLicenseDashboardStatus status)
        {
            if (status == null || status.IsAllowed)
            {
                return false;
            }

            var blockReason = Normalize(status.BlockReason).ToLowerInvariant();
            if (blockReason == "invalid_session" || blockReason == "session_revoked")
            {
                return true;
            }

            var message = Normalize(status.StatusMessage).ToLowerInvariant();
            if (message.Contains("invalid_session"))
            {
                return true;
            }

            if (message.Contains("relace") && (message.Contains("ukon") || message.Contains("není aktivní") || message.Contains("neni aktivni")))
            {
                return true;
            }

            return message.Contains("session") && (message.Contains("revoked") || message.Contains("invalid") || message.Contains("expired"));
        }

        private void ApplyStatus(ArcLicenseDashboardStatus status)
        {
            if (status == null)
                return;

            // Free mode is set either by the operating mode or by an entitlement type of FREE in
            // any letter case. A free status without a key shows a fixed label instead of a masked
            // key. Free mode also hides the change-key button and shows unlimited seats.
            var isFreeMode = status.OperatingMode == ArcOperatingMode.Free ||
                             string.Equals(Normalize(status.EntitlementType), "FREE", StringComparison.OrdinalIgnoreCase);
            var keyText = Normalize(status.LicenseKey);
            if (isFreeMode && string.IsNullOrWhiteSpace(keyText))
            {
                LicenseValueTextBox.Text = _loc.T("license_free_value", "FREE licence");
            }
            else
            {
                LicenseValueTextBox.Text = MaskKey(keyText);
            }

            var statusLabel = ResolveStatusLabel(status, isFreeMode);
            StatusValueTopText.Text = statusLabel;
            StatusValueText.Text = statusLabel;

            ExpiresValueText.Text = FormatDate(status.ExpiresAt);
            GraceValueText.Text = FormatGraceDays(status.GraceUntil);
            // The last successful contact time is preferred; the heartbeat time is used only when
            // that is null.
            LastContactValueText.Text = HumanizeLastContact(status.LastSuccessfulContactUtc ?? status.LastHeartbeatUtc);

            if (isFreeMode)
            {
                SeatsValueText.Text = "∞ / ∞";
            }
            else if (status.SeatsUsed.HasValue && status.SeatsTotal.HasValue)
            {
                SeatsValueText.Text = $"{status.SeatsUsed.Value} / {status.SeatsTotal.Value}";
            }
            else
            {
                SeatsValueText.Text = "- / -";
            }

            // A blocked status with a message shows that message. Otherwise the offline hint is
            // chosen by comparing the enum member's name as text, so renaming that runtime status
            // member would stop it matching.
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

            ChangeKeyButton.Visibility = isFreeMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Turns null, empty and whitespace-only input into an empty string and trims everything
        /// else, so callers can compare and split the value without null checks.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Free counts only when the status is also allowed; a blocked free status shows as
        /// blocked.
        /// </summary>
        private string ResolveStatusLabel(ArcLicenseDashboardStatus status, bool isFree)
        {
            if (isFree && status.IsAllowed)
                return _loc.T("license_status_free", "Bezplatný režim");
            if (status.IsAllowed)
                return _loc.T("license_status_active", "Aktivní");
            return _loc.T("license_status_blocked", "Blokováno");
        }

        /// <summary>
        /// Keeps the first and last dash-separated groups: "AB12-CD34-EF56-GH78" gives
        /// "AB12-****-****-GH78", and with five groups the middle three still collapse into two
        /// masked groups. A key with fewer than four groups is hidden entirely as "****", and an
        /// empty key gives "-".
        /// </summary>
        private string MaskKey(string key)
        {
            var normalized = Normalize(key);
            if (string.IsNullOrWhiteSpace(normalized))
                return "-";

            var parts = normalized.Split('-');
            if (parts.Length >= 4)
            {
                return parts[0] + "-****-****-" + parts[parts.Length - 1];
            }

            return "****";
        }

        /// <summary>
        /// Parses with the current culture's rules, converts to UTC and prints day.month.year.
        /// Input that cannot be parsed shows "--".
        /// </summary>
        private string FormatDate(string iso)
        {
            var normalized = Normalize(iso);
            if (string.IsNullOrWhiteSpace(normalized))
                return "--";

            if (!DateTimeOffset.TryParse(normalized, out var parsed))
                return "--";

            return parsed.UtcDateTime.ToString("dd.MM.yyyy");
        }

        private string FormatGraceDays(string graceUntilIso)
        {
            var normalized = Normalize(graceUntilIso);
            if (string.IsNullOrWhiteSpace(normalized))
                return "--";

            if (!DateTimeOffset.TryParse(normalized, out var graceUntil))
                return "--";

            // Remaining days round up, so 1.2 days left shows 2, and an end time that is now or
            // past gives 0. The suffix follows Czech plural rules: 1 takes the singular, 2 to 4
            // the few form, and 0 or 5 and above the many form.
            var now = DateTimeOffset.UtcNow;
            var days = graceUntil.UtcDateTime <= now.UtcDateTime
                ? 0
                : (int)Math.Ceiling((graceUntil.UtcDateTime - now.UtcDateTime).TotalDays);

            if (days == 1)
                return "1 " + _loc.T("license_grace_day_one", "den");
            if (days >= 2 && days <= 4)
                return days + " " + _loc.T("license_grace_day_few", "dny");
            return days + " " + _loc.T("license_grace_day_many", "dnů");
        }

        private string HumanizeLastContact(DateTime? dtUtc)
        {
            if (!dtUtc.HasValue)
                return "-";

            // The stored value is treated as UTC whatever its Kind, and a future timestamp is
            // clamped to zero so it reads as just now. Units truncate: 90 minutes ago gives 1
            // hour, and 59 seconds gives just now.
            var diff = DateTime.UtcNow - DateTime.SpecifyKind(dtUtc.Value, DateTimeKind.Utc);
            if (diff.TotalSeconds < 0)
                diff = TimeSpan.Zero;

            if (diff.TotalSeconds < 60)
                return _loc.T("license_human_just_now", "před pár sekundami");
            if (diff.TotalMinutes < 60)
                return _loc.T("license_human_minutes_ago", "před {minutes} minutami").Replace("{minutes}", ((int)diff.TotalMinutes).ToString());
            if (diff.TotalHours < 24)
                return _loc.T("license_human_hours_ago", "před {hours} hodinami").Replace("{hours}", ((int)diff.TotalHours).ToString());
            return _loc.T("license_human_days_ago", "před {days} dny").Replace("{days}", ((int)diff.TotalDays).ToString());
        }

        private void SetActionsEnabled(bool enabled)
        {
            // This list includes the close action button, so that button cannot close the dialog
            // while a refresh or activation is running.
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
            // Picks the dark or light logo with the same resolution the theme uses; a null store
            // means Auto.
            var isDark = AlnoRexThemeService.ResolveIsDark(_settingsStore?.GetThemeMode() ?? AlnoRexThemeMode.Auto);
            var fileName = isDark ? "evrenex_about.dark.png" : "evrenex_about.light.png";

            try
            {
                var asm = Assembly.GetExecutingAssembly().GetName().Name;
                // Pack URI into this assembly's embedded resources. If the image cannot be loaded,
                // the error is logged and the image is left empty instead of failing the window.
                var uri = new Uri($"pack://application:,,,/{asm};component/assets/{fileName}", UriKind.Absolute);
                EvreNexLogoImage.Source = BitmapFrame.Create(uri);
            }
            catch (Exception ex)
            {
                ArcLogger.Warn("LicenseWindow logo load failed: " + ex.Message);
                EvreNexLogoImage.Source = null;
            }
        }

        private void ApplyTheme()
        {
            AlnoRexThemeService.Apply(Resources, _settingsStore?.GetThemeMode() ?? AlnoRexThemeMode.Auto);
        }

        private void ShowWarningDeduped(string message)
        {
            // A blank message becomes a generic text. A warning equal to the last one, compared
            // ordinally after trimming, is dropped if that one was shown less than five seconds
            // ago, so repeated identical failures in that window appear once.
            var text = string.IsNullOrWhiteSpace(message) ? _loc.T("license_operation_failed_generic", "Licenční operace selhala.") : message.Trim();
            var now = DateTime.UtcNow;
            if (string.Equals(_lastWarningText, text, StringComparison.Ordinal) &&
                (now - _lastWarningUtc).TotalSeconds < 5.0)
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
                // The owner is read before Close, and the owner is closed only if it is still
                // visible. Any exception is logged so the caller's logout still goes ahead.
                var owner = Owner;
                Close();
                if (owner != null && owner.IsVisible)
                    owner.Close();
            }
            catch (Exception ex)
            {
                ArcLogger.Warn("Failed to close license/main window pair: " + ex.Message);
            }
        }
    }
}
