/*
 * Runs the main window of a Windows DNS switching client. It shows the signed-in account's
 * subscription card, lets the user pick DNS servers, and on the power button changes system
 * networking through temporary PowerShell scripts. On load it renders any cached
 * UserSession.Status, then fetches a fresh one from AccountApi and again every 15 minutes;
 * _loadingStatus and _statusRequestVersion keep overlapping fetches from applying stale results.
 * Connecting flushes the resolver cache, turns off IPv6, then points every up adapter at the
 * servers chosen by _mode; disconnecting reverses those steps and resets DNS to automatic.
 * _processing and _connected gate the power, picker and refresh controls. Log and status updates
 * go through Dispatcher.Invoke so they can be called from any thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CydeNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set true only after the DNS script succeeds in ConnectAsync and cleared at the end of
    /// DisconnectAsync. The power button reads it to choose between connecting and disconnecting.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// True while connect or disconnect scripts run. The power button, the DNS picker, the server
    /// refresh and the logout-time disconnect all check it, so two network changes do not start
    /// together.
    /// </summary>
    private bool _processing;
    /// <summary>
    /// Chosen by DnsOption_Checked for the fixed servers and by ApplyCustomDns_Click for custom
    /// addresses. It is read by BuildDnsCmd and by both log message builders.
    /// </summary>
    private DnsMode _mode;
    /// <summary>
    /// Assigned only after ApplyCustomDns_Click validates them. The second value is null when its
    /// box was left blank, and BuildDnsCmd then sends a single address.
    /// </summary>
    private string? _customDns1, _customDns2;

    /// <summary>
    /// Seeded from the loader defaults so a connect before the remote config arrives still has
    /// addresses. LoadRemoteDnsConfigAsync overwrites both fields.
    /// </summary>
    private string _dns1Primary   = DnsConfigLoader.DefaultConfig.Server1Primary;
    private string _dns1Secondary = DnsConfigLoader.DefaultConfig.Server1Secondary;

    /// <summary>
    /// Created in OnLoaded and stopped in ReopenLoginAndClose, so a window being replaced stops
    /// polling the account API.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _statusTimer;
    /// <summary>
    /// Re-entry guard: a second LoadSubscriptionAsync call returns at once while one is awaiting
    /// the server.
    /// </summary>
    private bool   _loadingStatus;
    /// <summary>
    /// Blocks repeat clicks of RegisterIpBtn while detection and registration await.
    /// RenderSubscriptionCard also reads it so a re-render does not re-enable the button
    /// mid-request.
    /// </summary>
    private bool   _registeringIp;
    /// <summary>
    /// Both the status fetch and IP registration can report an expired session. This flag lets only
    /// the first of them schedule ForceReLogin.
    /// </summary>
    private bool   _reLoginPending;
    /// <summary>
    /// Incremented by each status fetch. A response is applied, and the loading flag released, only
    /// if no later fetch has started since.
    /// </summary>
    private long   _statusRequestVersion;

    /// <summary>
    /// Bound to LogList as its item source. An ObservableCollection bound this way must change on
    /// the UI thread, which is why Log marshals through Dispatcher.Invoke.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<LogEntry> _logs = new();

    public MainWindow()
    {
        InitializeComponent();
        // Bound before Loaded fires so the first entries written in OnLoaded appear in the list.
        LogList.ItemsSource = _logs;
        Loaded += OnLoaded;
    }

    // ================================================================ صفحه‌بندی & ورود

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Play only starts storyboards found in Resources, so a missing key leaves the window
        // static instead of throwing.
        Play("WindowFadeIn");
        Play("RingSpin");

        Log("نرم‌افزار بارگذاری شد. آماده دریافت دستورات.", BrushInfo);

        // Falls back to the username when no display name is set, the same rule each card state
        // uses.
        AccountName.Text = string.IsNullOrWhiteSpace(UserSession.DisplayName)
            ? UserSession.Username
            : UserSession.DisplayName;
        // A status cached at login is drawn at once, so the card is not blank while the network
        // request runs.
        if (UserSession.Status is not null)
        {
            RenderSubscriptionCard(UserSession.Status, GetCardState(UserSession.Status));
        }
        else
        {
            RenderSubscriptionCard(null, SubscriptionCardState.Loading);
        }
        // Not awaited. The fetch is silent when a cached card is already showing, and it logs
        // progress only when the card started in the loading state.
        _ = LoadSubscriptionAsync(silent: UserSession.Status is not null);
        // Loaded silently at startup. On failure, the defaults or the last stored config stay in
        // the DNS fields.
        _ = LoadRemoteDnsConfigAsync(silent: true);
        UpdateChecker.CheckAsync(true);
        _statusTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(15)
        };
        // Each tick starts a silent refresh. The _loadingStatus guard drops a tick that lands
        // while a manual refresh is still running.
        _statusTimer.Tick += (_, _) => _ = LoadSubscriptionAsync(silent: true);
        _statusTimer.Start();
    }

    /// <summary>
    /// Fetches the subscription status and redraws the card. An expired session schedules a forced
    /// re-login. Other failures keep the existing card when one exists and log the error only on
    /// non-silent calls.
    /// </summary>
    private async Task LoadSubscriptionAsync(bool silent)
    {
        if (_loadingStatus) return;
        _loadingStatus = true;
        // The version is captured before the await, so the checks after it can tell whether a
        // newer fetch began meanwhile.
        var requestVersion = ++_statusRequestVersion;
        RefreshAccountBtn.IsEnabled = false;

        // The loading state is shown only when nothing is cached, so a background refresh keeps
        // the old card visible until new data arrives.
        if (UserSession.Status is null)
            RenderSubscriptionCard(null, SubscriptionCardState.Loading);

        try
        {
            if (!silent)
                Log("در حال دریافت وضعیت اشتراک...", BrushInfo);

            var result = await AccountApi.GetStatusAsync(UserSession.Token);
            // Drops this response if a newer request was started, so an older answer cannot
            // overwrite fresher data.
            if (requestVersion != _statusRequestVersion) return;

            if (result.Success && result.Data is not null)
            {
                UserSession.Status = result.Data;
                RenderSubscriptionCard(result.Data, GetCardState(result.Data));
                if (!silent)
                    Log(result.Data.HasSubscription && result.Data.Active
                        ? $"اشتراک فعال — {result.Data.RemainingDays} روز باقی‌مانده"
                        : "اشتراک فعالی برای حساب شما ثبت نشده است.",
                        result.Data.HasSubscription && result.Data.Active ? BrushSuccess : BrushWarning);
            }
            else
            {
                // Only the first unauthorized result acts. Later ones fall to the else branch and
                // leave the card as it is.
                if (result.Unauthorized && !_reLoginPending)
                {
                    _reLoginPending = true;
                    RenderSubscriptionCard(null, SubscriptionCardState.Unavailable, "نشست منقضی شده است");
                    Log("نشست شما منقضی شده است. لطفاً دوباره وارد شوید.", BrushError);
                    // Queued rather than called directly, so this method and its finally block
                    // finish before the window is closed and replaced.
                    Dispatcher.BeginInvoke(ForceReLogin);
                }
                else
                {
                    // When a status is already cached, a failed refresh leaves that card on screen
                    // instead of replacing it with an error.
                    if (UserSession.Status is null)
                        RenderSubscriptionCard(null, SubscriptionCardState.Unavailable, "دریافت وضعیت ناموفق بود");
                    if (!silent) Log("دریافت وضعیت اشتراک ناموفق بود: " + result.Error, BrushWarning);
                }
            }
        }
        finally
        {
            // Only the latest request releases the guard and re-enables the refresh button.
            if (requestVersion == _statusRequestVersion)
            {
                _loadingStatus = false;
                RefreshAccountBtn.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Visual states of the account card. Active is drawn by the default branch of
    /// RenderSubscriptionCard's switch.
    /// </summary>
    private enum SubscriptionCardState { Loading, Active, Expiring, Inactive, Unavailable }

    /// <summary>
    /// Example: an active subscription with 10 days left maps to Active. One with 7 days maps to
    /// Expiring. One with RemainingDays of -2 is clamped to 0 and also maps to Expiring. A missing
    /// or inactive subscription maps to Inactive.
    /// </summary>
    private static SubscriptionCardState GetCardState(SubscriptionStatus status)
    {
        if (!status.HasSubscription || !status.Active) return SubscriptionCardState.Inactive;
        return GetDisplayRemainingDays(status) > 7 ? SubscriptionCardState.Active : SubscriptionCardState.Expiring;
    }

    /// <summary>
    /// Clamps negative day counts to zero, so an already lapsed but still active status reads as
    /// ending today.
    /// </summary>
    private static int GetDisplayRemainingDays(SubscriptionStatus status)
    {
        return Math.Max(0, status.RemainingDays);
    }

    /// <summary>
    /// Example: 0 gives the ends-today text and 1 gives a fixed one-day text. 12 gives the number
    /// in Persian digits followed by the remaining-days suffix.
    /// </summary>
    private static string GetRemainingDaysText(int days)
    {
        return days switch
        {
            0 => "امروز پایان می‌یابد",
            1 => "۱ روز باقی‌مانده",
            _ => ToPersianDigits(days.ToString()) + " روز باقی‌مانده"
        };
    }

    /// <summary>
    /// Splits the badge into number and unit. When the clamped day count is zero, it tries the
    /// server's RemainingLabel, so a label of "5 hours" becomes ("۵", "hours"). .NET's \d also
    /// matches non-ASCII decimal digits, which ToPersianDigits leaves unchanged.
    /// </summary>
    private static (string Number, string Unit) GetDaysBadgeParts(SubscriptionStatus status, int displayDays)
    {
        if (displayDays > 0)
            return (ToPersianDigits(displayDays.ToString()), "روز باقی‌مانده");

        var label = status.RemainingLabel?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(label))
        {
            var match = System.Text.RegularExpressions.Regex.Match(label, "^(\\d+)\\s+(.+)$");
            if (match.Success)
                return (ToPersianDigits(match.Groups[1].Value), match.Groups[2].Value);
            // A label without a leading number goes whole into the unit slot with an empty number.
            return ("", label);
        }

        // With no days and no label, the badge shows a Persian zero with the days unit.
        return ("۰", "روز باقی‌مانده");
    }

    /// <summary>
    /// Picks the card subtitle in priority order: a formatted expiry date, then the server label,
    /// then the computed remaining-days text.
    /// </summary>
    private static string GetSubscriptionSubtitle(SubscriptionStatus status, int displayDays)
    {
        var expiry = GetExpiryDisplay(status);
        if (!string.IsNullOrWhiteSpace(expiry))
            return "تاریخ انقضا: " + ToPersianDigits(expiry);

        if (!string.IsNullOrWhiteSpace(status.RemainingLabel))
            return status.RemainingLabel!;

        return GetRemainingDaysText(displayDays);
    }

    /// <summary>
    /// Prefers the Shamsi expiry string and falls back to ExpiresAt. A null status yields an empty
    /// string, which RenderSubscriptionCard relies on for the loading and unavailable states.
    /// </summary>
    private static string GetExpiryDisplay(SubscriptionStatus status)
    {
        if (status is null) return "";

        if (string.IsNullOrWhiteSpace(status.ExpiresAtShamsi))
            return status.ExpiresAt.Trim();

        return status.ExpiresAtShamsi.Trim();
    }

    /// <summary>
    /// Chooses colours and texts for the given state in the switch, then applies them all to the
    /// card controls in one pass. Active and Expiring dereference status, so callers pass a
    /// non-null status for those two states. unavailableMessage is used only by the Unavailable
    /// state.
    /// </summary>
    private void RenderSubscriptionCard(
        SubscriptionStatus? status,
        SubscriptionCardState state,
        string? unavailableMessage = null)
    {
        Color daysColor, daysSoft, badgeBg, badgeBorder, stateBg, stateBorder;
        string stateText, name, subscriptionInfo, ipText;
        // Zero when no status is supplied. Only the Active and Expiring branches and the badge
        // tooltip read it.
        var displayDays = status is null ? 0 : GetDisplayRemainingDays(status);
        // Set only by the Active and Expiring branches. It decides whether the IP registration
        // button is shown.
        var showDaysBadge = false;

        switch (state)
        {
            case SubscriptionCardState.Loading:
                daysColor   = Color.FromRgb(0x94, 0xA3, 0xB8);
                daysSoft    = Color.FromRgb(0xCB, 0xD5, 0xE1);
                badgeBg     = Color.FromRgb(0x16, 0x1D, 0x25);
                badgeBorder = Color.FromRgb(0x33, 0x41, 0x55);
                stateBg     = Color.FromRgb(0x16, 0x1D, 0x25);
                stateBorder = Color.FromRgb(0x33, 0x41, 0x55);
                stateText   = "در حال بررسی";
                name        = string.IsNullOrWhiteSpace(UserSession.DisplayName) ? UserSession.Username : UserSession.DisplayName!;
                subscriptionInfo = "دریافت وضعیت اشتراک…";
                ipText      = "";
                DaysNumber.Text = "";
                DaysUnit.Text = "";
                break;

            case SubscriptionCardState.Unavailable:
                daysColor   = Color.FromRgb(0xFB, 0xBF, 0x24);
                daysSoft    = Color.FromRgb(0xFD, 0xE6, 0x8A);
                badgeBg     = Color.FromRgb(0x2A, 0x22, 0x0D);
                badgeBorder = Color.FromRgb(0x92, 0x6C, 0x0B);
                stateBg     = Color.FromRgb(0x2A, 0x22, 0x0D);
                stateBorder = Color.FromRgb(0x92, 0x6C, 0x0B);
                stateText   = "اتصال ناموفق";
                name        = string.IsNullOrWhiteSpace(UserSession.DisplayName) ? UserSession.Username : UserSession.DisplayName!;
                subscriptionInfo = string.IsNullOrWhiteSpace(unavailableMessage)
                    ? "وضعیت اشتراک قابل دریافت نیست — بروزرسانی کنید"
                    : unavailableMessage;
                ipText      = "";
                DaysNumber.Text = "";
                DaysUnit.Text = "";
                break;

            case SubscriptionCardState.Inactive:
                daysColor   = Color.FromRgb(0xF8, 0x71, 0x71);
                daysSoft    = Color.FromRgb(0xFC, 0xA5, 0xA5);
                badgeBg     = Color.FromRgb(0x2A, 0x12, 0x15);
                badgeBorder = Color.FromRgb(0x7F, 0x1D, 0x1D);
                stateBg     = Color.FromRgb(0x2A, 0x12, 0x15);
                stateBorder = Color.FromRgb(0x7F, 0x1D, 0x1D);
                stateText   = "بدون اشتراک";
                name        = string.IsNullOrWhiteSpace(UserSession.DisplayName) ? UserSession.Username : UserSession.DisplayName!;
                subscriptionInfo = "برای خرید یا تمدید، مدیریت DNS را باز کنید";
                ipText      = "";
                DaysNumber.Text = "";
                DaysUnit.Text = "";
                break;

            case SubscriptionCardState.Expiring:
                // Three days or fewer uses the red palette and the running-out text. For example,
                // 5 days stays amber with the needs-renewal text.
                daysColor   = displayDays <= 3 ? Color.FromRgb(0xF8, 0x71, 0x71) : Color.FromRgb(0xFB, 0xBF, 0x24);
                daysSoft    = displayDays <= 3 ? Color.FromRgb(0xFC, 0xA5, 0xA5) : Color.FromRgb(0xFD, 0xE6, 0x8A);
                badgeBg     = displayDays <= 3 ? Color.FromRgb(0x2A, 0x12, 0x15) : Color.FromRgb(0x2A, 0x22, 0x0D);
                badgeBorder = displayDays <= 3 ? Color.FromRgb(0x7F, 0x1D, 0x1D) : Color.FromRgb(0x92, 0x6C, 0x0B);
                // The state badge reuses the days-badge colours, so both badges switch between red
                // and amber together.
                stateBg     = badgeBg;
                stateBorder = badgeBorder;
                stateText   = displayDays <= 3 ? "رو به اتمام" : "نیاز به تمدید";
                name        = string.IsNullOrWhiteSpace(UserSession.DisplayName) ? UserSession.Username : UserSession.DisplayName!;
                subscriptionInfo = GetSubscriptionSubtitle(status!, displayDays);
                // When no IP is registered, the text prompts the user to press the location icon.
                // Otherwise it shows the stored address.
                ipText      = string.IsNullOrWhiteSpace(status!.Ip)
                    ? "IP اینترنت ثبت نشده — آیکون موقعیت را بزنید"
                    : "IP ثبت‌شده: " + status.Ip;
                (DaysNumber.Text, DaysUnit.Text) = GetDaysBadgeParts(status!, displayDays);
                showDaysBadge = true;
                break;

            // Covers SubscriptionCardState.Active. It uses a separate green palette whose
            // state-badge colours differ slightly from the days badge.
            default:
                daysColor   = Color.FromRgb(0x34, 0xD3, 0x99);
                daysSoft    = Color.FromRgb(0x86, 0xEF, 0xAC);
                badgeBg     = Color.FromRgb(0x0F, 0x2E, 0x1F);
                badgeBorder = Color.FromRgb(0x06, 0x5F, 0x46);
                stateBg     = Color.FromRgb(0x12, 0x35, 0x25);
                stateBorder = Color.FromRgb(0x1A, 0x5C, 0x3D);
                stateText   = "اشتراک فعال";
                name        = string.IsNullOrWhiteSpace(UserSession.DisplayName) ? UserSession.Username : UserSession.DisplayName!;
                subscriptionInfo = GetSubscriptionSubtitle(status!, displayDays);
                ipText      = string.IsNullOrWhiteSpace(status!.Ip)
                    ? "IP اینترنت ثبت نشده — آیکون موقعیت را بزنید"
                    : "IP ثبت‌شده: " + status.Ip;
                (DaysNumber.Text, DaysUnit.Text) = GetDaysBadgeParts(status!, displayDays);
                showDaysBadge = true;
                break;
        }

        // In the two subscribed states, a non-empty expiry date replaces the subtitle line. The
        // full subtitle stays available as the tooltip.
        var showExpiry = state is SubscriptionCardState.Active or SubscriptionCardState.Expiring;

        AccountName.Text = string.IsNullOrWhiteSpace(name) ? "حساب کاربری" : name;
        // Safe to call with a null status, because GetExpiryDisplay returns an empty string for
        // it.
        var expiryText = ToPersianDigits(GetExpiryDisplay(status!));
        AccountSub.Text = showExpiry
            ? (string.IsNullOrWhiteSpace(expiryText) ? subscriptionInfo : expiryText)
            : subscriptionInfo;
        AccountSub.ToolTip = subscriptionInfo;
        AccountSub.TextAlignment = TextAlignment.Right;
        DaysCaption.Visibility = Visibility.Collapsed;
        AccountIp.Text = ipText;
        AccountIp.Visibility = string.IsNullOrWhiteSpace(ipText) ? Visibility.Collapsed : Visibility.Visible;
        // The registered-address line is laid out left to right so the dotted IP reads in order.
        // The Persian hint stays right to left.
        AccountIp.FlowDirection = ipText.StartsWith("IP ثبت‌شده:") ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        // New brushes are built on every render from the colours chosen above.
        var daysBrush = new SolidColorBrush(daysColor);
        var daysSoftBrush = new SolidColorBrush(daysSoft);

        DaysNumber.Foreground    = daysBrush;
        DaysUnit.Foreground      = daysSoftBrush;
        DaysBadge.Background     = new SolidColorBrush(badgeBg);
        DaysBadge.BorderBrush    = new SolidColorBrush(badgeBorder);
        DaysRing.Stroke          = daysBrush;
        AccountCard.BorderBrush  = new SolidColorBrush(badgeBorder);
        AccountAccentLine.Background = new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
        AccountSub.Foreground    = new SolidColorBrush(state == SubscriptionCardState.Inactive
            ? Color.FromRgb(0xFC, 0xA5, 0xA5)
            : Color.FromRgb(0xC1, 0xCC, 0xD9));
        AccountIp.Foreground     = new SolidColorBrush(
            state is SubscriptionCardState.Loading or SubscriptionCardState.Unavailable
                ? Color.FromRgb(0x94, 0xA3, 0xB8)
                : Color.FromRgb(0x64, 0x74, 0x8B));

        AccountStateText.Text       = stateText;
        AccountStateText.Foreground = new SolidColorBrush(daysSoft);
        AccountStateDot.Fill        = daysBrush;
        AccountStateBadge.Background  = new SolidColorBrush(stateBg);
        AccountStateBadge.BorderBrush = new SolidColorBrush(stateBorder);

        // Matches showDaysBadge, because both are true only for Active and Expiring.
        var showDaysPanel = state is SubscriptionCardState.Active or SubscriptionCardState.Expiring;
        DaysBadge.Visibility = showDaysPanel ? Visibility.Visible : Visibility.Collapsed;
        DaysBadge.ToolTip = showDaysPanel ? GetRemainingDaysText(displayDays) : null;
        RegisterIpBtn.Visibility = showDaysBadge ? Visibility.Visible : Visibility.Collapsed;
        // Stays disabled while a registration is in flight, even if a status refresh redraws the
        // card.
        RegisterIpBtn.IsEnabled = showDaysBadge && !_registeringIp;
    }

    /// <summary>
    /// Redraws the card for a status and the state derived from it. Used after IP registration
    /// returns fresh data.
    /// </summary>
    private void ApplySubscriptionStatus(SubscriptionStatus status)
    {
        RenderSubscriptionCard(status, GetCardState(status));
    }

    /// <summary>
    /// Maps each ASCII digit to the Persian digit at the same offset and copies every other
    /// character unchanged. For example, "1403/05/12" keeps its slashes and converts only the
    /// digits.
    /// </summary>
    private static string ToPersianDigits(string input)
    {
        char[] persian = { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
        var sb = new StringBuilder(input.Length);
        foreach (char c in input)
            sb.Append(c >= '0' && c <= '9' ? persian[c - '0'] : c);
        return sb.ToString();
    }

    // ================================================================ حساب کاربری & ورود/خروج

    async void RefreshAccount_Click(object sender, RoutedEventArgs e) => await LoadSubscriptionAsync(silent: false);

    /// <summary>
    /// Runs a chain of checks: an active subscription, no VPN, a detected public IP, agreement
    /// between detectors, and user confirmation. It then registers the IP with the server. Every
    /// early exit resets _registeringIp and re-enables the button before returning.
    /// </summary>
    async void RegisterIp_Click(object sender, RoutedEventArgs e)
    {
        // Covers the awaits below: a second click while detection or registration is pending is
        // ignored.
        if (_registeringIp) return;

        var status = UserSession.Status;
        if (status is null || !status.HasSubscription || !status.Active)
        {
            Log("برای ثبت IP باید اشتراک فعال داشته باشید.", BrushError);
            return;
        }

        _registeringIp = true;
        RegisterIpBtn.IsEnabled = false;

        // Checked before any network call. The dialog's result is ignored, because both of its
        // buttons only dismiss it.
        if (AccountApi.IsVpnLikelyActive())
        {
            _registeringIp = false;
            RegisterIpBtn.IsEnabled = true;
            Log("به‌نظر می‌رسد VPN یا پروکسی فعال است. برای ثبت آی‌پی درست، آن را کامل قطع کنید.", BrushError);
            GlassDialog.Confirm(this, "VPN فعال است",
                "یک اتصال VPN/پروکسی فعال روی سیستم شما شناسایی شد.\n\n" +
                "تا وقتی VPN کامل قطع نشود، آی‌پی درست تشخیص داده نمی‌شود. لطفاً VPN را ببندید و دوباره تلاش کنید.",
                "باشه", "انصراف", GlassDialogKind.Question);
            return;
        }

        Log("در حال تشخیص آی‌پی فعلی اینترنت شما...", BrushInfo);
        // The result carries the chosen IP, whether the detection sources agreed, and the list of
        // values seen.
        var detected = await AccountApi.GetPublicIpDetailedAsync();

        if (string.IsNullOrWhiteSpace(detected.Ip))
        {
            _registeringIp = false;
            RegisterIpBtn.IsEnabled = true;
            Log("تشخیص آی‌پی ناموفق بود. اتصال اینترنت را بررسی کنید و VPN را خاموش کنید.", BrushError);
            GlassDialog.Confirm(this, "تشخیص آی‌پی",
                "آی‌پی عمومی شما قابل تشخیص نبود.\n\nلطفاً VPN را خاموش کرده و دوباره تلاش کنید.",
                "باشه", "انصراف", GlassDialogKind.Question);
            return;
        }

        // گام امنیتی: اگر چند سرویس تشخیص آی‌پی به نتیجه مشترک نرسیده‌اند (مثلاً به‌خاطر
        // VPN که آی‌پی خودِ تونل را برمی‌گرداند)، ثبت را حتا در صورت زدن «تأیید» نیز انجام نده.
        if (!detected.Consistent)
        {
            _registeringIp = false;
            RegisterIpBtn.IsEnabled = true;
            // The values seen are joined for both the log line and the dialog, so the user can see
            // which addresses disagreed.
            var details = string.Join("  |  ", detected.Seen);
            Log("آی‌پی ناسازگار تشخیص داده شد (" + details + "). احتمالاً VPN روشن است — ثبت انجام نشد.", BrushError);
            GlassDialog.Confirm(this, "آی‌پی نامطمئن",
                "چند آی‌پی متفاوت تشخیص داده شد که نشانه‌ی روشن‌بودن VPN است:\n\n"
                + details + "\n\n" +
                "لطفاً VPN را کامل قطع کنید و دوباره تلاش کنید.",
                "باشه", "انصراف", GlassDialogKind.Question);
            return;
        }

        var ip = detected.Ip;

        // Registration goes ahead only if the user accepts the shown address. Cancelling logs a
        // warning and re-enables the button.
        var confirmed = GlassDialog.Confirm(this, "ثبت آی‌پی",
            "آی‌پی تشخیص داده‌شده:\n" + ip + "\n\nاگر این آی‌پی درست است تأیید کنید. (در صورت روشن‌بودن VPN، آی‌پی اشتباه خواهد بود.)\n\nهمین آی‌پی ثبت شود؟",
            "ثبت آی‌پی", "انصراف", GlassDialogKind.Question);

        if (!confirmed)
        {
            _registeringIp = false;
            RegisterIpBtn.IsEnabled = true;
            Log("ثبت آی‌پی لغو شد.", BrushWarning);
            return;
        }

        Log($"در حال ثبت آی‌پی {ip} ...", BrushInfo);
        // The session token authorises the call. An unauthorized answer is handled like an expired
        // session in LoadSubscriptionAsync.
        var result = await AccountApi.RegisterIpAsync(UserSession.Token, ip);

        if (result.Success && result.Data is not null)
        {
            // The server answers with the updated status, which is cached and drawn so the card
            // shows the new IP without another fetch.
            UserSession.Status = result.Data;
            ApplySubscriptionStatus(result.Data);
            Log("آی‌پی شما ثبت شد ✓  " + result.Data.Ip, BrushSuccess);
            Log("همگام‌سازی با سرور DNS تا چند دقیقه انجام می‌شود.", BrushInfo);
        }
        else if (result.Unauthorized && !_reLoginPending)
        {
            _reLoginPending = true;
            Log("نشست شما منقضی شده است. لطفاً دوباره وارد شوید.", BrushError);
            Dispatcher.BeginInvoke(ForceReLogin);
        }
        else
        {
            Log("ثبت آی‌پی ناموفق بود: " + result.Error, BrushError);
        }

        // Reached after success, failure and the re-login case alike. The re-login path closes
        // this window later, through the dispatcher queue.
        _registeringIp = false;
        RegisterIpBtn.IsEnabled = true;
    }

    /// <summary>
    /// Confirms, restores the network if connected, clears the stored session and token, then swaps
    /// this window for a fresh login dialog.
    /// </summary>
    async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (!GlassDialog.Confirm(this, "خروج از حساب", "از حساب کاربری خارج می‌شوید؟", "خروج", "انصراف", GlassDialogKind.Question))
            return;

        // اگر اتصال DNS برقرار است، بازگردانی شبکه باید قبل از بستن نرم‌افزار انجام شود؛
        // در غیر این صورت بازگردانی پس از خروج اجرا نمی‌شود.
        if (_connected && !_processing)
            await DisconnectAsync();

        // Read before UserSession.Clear, so LogoutAsync receives the token this session was using.
        var token = UserSession.Token;
        UserSession.Clear();
        TokenStore.Clear();
        // Not awaited, so the login dialog opens without waiting for the server to respond.
        _ = AccountApi.LogoutAsync(token);
        ReopenLoginAndClose();
    }

    /// <summary>
    /// Same teardown as logout but without a confirmation, a network restore or a server logout
    /// call. It is queued when the server rejects the token.
    /// </summary>
    void ForceReLogin()
    {
        UserSession.Clear();
        TokenStore.Clear();
        ReopenLoginAndClose();
    }

    /// <summary>
    /// Shows the login dialog modally over this window. On success it opens a new MainWindow and
    /// closes this one; otherwise the application exits.
    /// </summary>
    void ReopenLoginAndClose()
    {
        _statusTimer?.Stop();
        // Prevents the application from ending if the last window closes while the login dialog
        // and main windows are being swapped.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var login = new LoginWindow();
        // Both the dialog result and LoginSucceeded must be true. The normal shutdown mode is
        // restored before the new window is shown.
        if (login.ShowDialog() == true && login.LoginSucceeded)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
            new MainWindow().Show();
            Close();
        }
        else
        {
            Application.Current.Shutdown();
        }
    }

    // ================================================================ تنظیمات DNS از سرور

    async Task LoadRemoteDnsConfigAsync(bool silent = false)
    {
        // Silent calls skip the refresh button state and all logging, and update only the Server2
        // label.
        if (!silent)
        {
            SetRefreshState(loading: true);
            Log("در حال دریافت آخرین تنظیمات DNS از سرور...", BrushInfo);
        }

        // The loader returns a config even when the server is unreachable. isLive says whether it
        // came fresh from the server.
        var (config, isLive) = await DnsConfigLoader.LoadAsync();

        // Applied whether or not the data is live, so a fallback config also replaces the current
        // addresses.
        _dns1Primary   = config.Server1Primary;
        _dns1Secondary = config.Server1Secondary;

        if (!silent)
        {
            if (isLive)
            {
                Log($"تنظیمات DNS بروز شد ✓  سرور ۱: {_dns1Primary}  |  سرور ۲: {_dns1Secondary}", BrushSuccess);
                if (!string.IsNullOrEmpty(config.Message))
                    Log("پیام مدیر: " + config.Message, BrushWarning);
            }
            else
            {
                var reason = DnsConfigLoader.LastError ?? "سرور در دسترس نیست";
                Log($"{reason} — از آخرین تنظیمات ذخیره‌شده استفاده می‌شود.", BrushWarning);
            }
            // In Server2 mode the picker label shows the secondary address, so it is rewritten to
            // reflect any new value.
            if (_mode == DnsMode.Server2)
                DnsPickerLabel.Text = $"سرور ۲  —  {_dns1Secondary}";
            SetRefreshState(loading: false);
            return;
        }

        // The silent path refreshes the label only for live data, since the fallback normally
        // matches what is already shown.
        if (isLive && _mode == DnsMode.Server2)
            Dispatcher.Invoke(() => DnsPickerLabel.Text = $"سرور ۲  —  {_dns1Secondary}");
    }

    /// <summary>
    /// Refused while connected or busy, so the addresses cannot change between connecting and the
    /// DNS settings applied at that moment.
    /// </summary>
    async void RefreshServers_Click(object sender, RoutedEventArgs e)
    {
        if (_processing || _connected) return;
        await LoadRemoteDnsConfigAsync(silent: false);
    }

    /// <summary>
    /// Disables the refresh button and swaps its caption while a load runs. Dispatcher.Invoke lets
    /// it be called from any thread.
    /// </summary>
    void SetRefreshState(bool loading)
    {
        Dispatcher.Invoke(() =>
        {
            RefreshBtn.IsEnabled = !loading;
            RefreshBtn.Content   = loading ? "در حال بروزرسانی..." : "بروزرسانی لیست سرورها";
        });
    }

    // ================================================================ کنترل‌های پنجره

    void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A left-button press anywhere not handled by a child control drags the window.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    /// <summary>
    /// Shuts down the whole application rather than closing only this window.
    /// </summary>
    void Close_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
    void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    // ================================================================ انتخاب سرور DNS

    void DnsPickerBtn_Click(object sender, MouseButtonEventArgs e)
    {
        // The picker is locked while connected or busy, so _mode cannot change under an applied
        // DNS configuration.
        if (_connected || _processing) return;
        DnsPopup.IsOpen = !DnsPopup.IsOpen;
    }

    void DnsOption_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still building the tree, before
        // these named elements exist.
        if (DnsPickerLabel is null || Check1 is null) return;

        if (OptServer1?.IsChecked == true)
        {
            _mode = DnsMode.Server1;
            DnsPickerLabel.Text = "سرور ۱  —  WELVIRO PC";
            Check1.Visibility = Visibility.Visible; Check2.Visibility = Visibility.Hidden;
            CheckBoth.Visibility = Visibility.Hidden; CheckCustom.Visibility = Visibility.Hidden;
            CustomDnsPanel.Visibility = Visibility.Collapsed;
            DnsPopup.IsOpen = false;
        }
        else if (OptServer2?.IsChecked == true)
        {
            _mode = DnsMode.Server2;
            DnsPickerLabel.Text = $"سرور ۲  —  {_dns1Secondary}";
            Check1.Visibility = Visibility.Hidden; Check2.Visibility = Visibility.Visible;
            CheckBoth.Visibility = Visibility.Hidden; CheckCustom.Visibility = Visibility.Hidden;
            CustomDnsPanel.Visibility = Visibility.Collapsed;
            DnsPopup.IsOpen = false;
        }
        else if (OptBoth?.IsChecked == true)
        {
            _mode = DnsMode.Both;
            DnsPickerLabel.Text = "هر دو سرور  —  WELVIRO";
            Check1.Visibility = Visibility.Hidden; Check2.Visibility = Visibility.Hidden;
            CheckBoth.Visibility = Visibility.Visible; CheckCustom.Visibility = Visibility.Hidden;
            CustomDnsPanel.Visibility = Visibility.Collapsed;
            DnsPopup.IsOpen = false;
        }
        else if (OptCustom?.IsChecked == true)
        {
            Check1.Visibility = Visibility.Hidden; Check2.Visibility = Visibility.Hidden;
            CheckBoth.Visibility = Visibility.Hidden; CheckCustom.Visibility = Visibility.Visible;
            CustomDnsPanel.Visibility = Visibility.Visible;
            CustomDns1Input.Focus();
        }
    }

    /// <summary>
    /// The primary address is required and the secondary is optional. Invalid input turns the
    /// offending box's border red and leaves the mode unchanged.
    /// </summary>
    void ApplyCustomDns_Click(object sender, RoutedEventArgs e)
    {
        var d1 = CustomDns1Input.Text.Trim();
        var d2 = CustomDns2Input.Text.Trim();

        if (string.IsNullOrEmpty(d1))
        {
            CustomDns1Input.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
            return;
        }
        if (!IsValidIp(d1))
        {
            Log($"آدرس DNS اصلی نامعتبر: {d1}", BrushError);
            CustomDns1Input.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
            return;
        }
        if (!string.IsNullOrEmpty(d2) && !IsValidIp(d2))
        {
            Log($"آدرس DNS ثانویه نامعتبر: {d2}", BrushError);
            CustomDns2Input.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
            return;
        }

        // Both borders return to the normal colour once validation passes, clearing any earlier
        // red marking.
        CustomDns1Input.BorderBrush = new SolidColorBrush(Color.FromRgb(0x23, 0x2E, 0x29));
        CustomDns2Input.BorderBrush = new SolidColorBrush(Color.FromRgb(0x23, 0x2E, 0x29));

        _mode         = DnsMode.Custom;
        _customDns1   = d1;
        _customDns2   = string.IsNullOrEmpty(d2) ? null : d2;

        DnsPickerLabel.Text = string.IsNullOrEmpty(d2) ? $"دلخواه  —  {d1}" : $"دلخواه  —  {d1} / {d2}";
        DnsPopup.IsOpen = false;
    }

    /// <summary>
    /// Enter in either box applies the same validation as the apply button.
    /// </summary>
    void CustomDnsInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) ApplyCustomDns_Click(sender, e);
    }

    /// <summary>
    /// Accepts any literal IPAddress.TryParse can parse, so IPv6 addresses also pass.
    /// </summary>
    static bool IsValidIp(string ip) => IPAddress.TryParse(ip, out _);

    // ================================================================ دکمه اتصال/قطع

    async void PowerBtn_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a change is running. Otherwise it toggles on _connected.
        if (_processing) return;
        if (!_connected) await ConnectAsync(); else await DisconnectAsync();
    }

    /// <summary>
    /// Checks the preconditions, then flushes the cache, disables IPv6 and sets DNS. Only the DNS
    /// step's result decides success. On failure it calls DisconnectAsync to undo the IPv6 changes.
    /// </summary>
    async Task ConnectAsync()
    {
        // Custom mode needs ApplyCustomDns_Click to have run first. Picking the Custom option
        // alone leaves _customDns1 empty.
        if (_mode == DnsMode.Custom && string.IsNullOrEmpty(_customDns1))
        {
            Log("ابتدا یک DNS دلخواه از منوی انتخاب سرور وارد کنید.", BrushError);
            return;
        }

        // اشتراک فقط برای سرورهای WELVIRO الزامی است؛ در حالت دلخواه اشتراکی لازم نیست.
        if (_mode != DnsMode.Custom)
        {
            var subscriptionStatus = UserSession.Status;
            if (subscriptionStatus is null || !subscriptionStatus.Active)
            {
                Log("اشتراک فعالی ندارید. برای استفاده از سرورهای WELVIRO اشتراک تهیه کنید.", BrushError);
                Log("برای خرید یا تمدید روی «مدیریت DNS» در پایین صفحه بزنید.", BrushWarning);
                return;
            }

            // A missing registered IP only warns, and the connection still proceeds.
            if (string.IsNullOrWhiteSpace(subscriptionStatus.Ip))
            {
                Log("هنوز IP اینترنت خود را ثبت نکرده‌اید. بدون ثبت IP سرویس کار نمی‌کند.", BrushWarning);
                Log("با VPN خاموش، از «مدیریت DNS» آی‌پی خود را ثبت کنید.", BrushWarning);
            }
        }

        // Set before the first await, so a repeat click on the power button returns immediately.
        _processing = true;
        PowerBtn.IsEnabled = false;
        SetStatus("در حال بهینه‌سازی...", "#FBBF24");
        Play("GlowPulse");
        Log("شروع ارتباط امن با سرورهای WELVIRO...", BrushInfo);

        // Flush DNS
        Log("پاکسازی کش DNS...", BrushInfo);
        // The flush result is only reported. A failure here does not stop the connection.
        bool flushOk = await RunPS("ipconfig /flushdns");
        Log(flushOk ? "کش DNS پاکسازی شد ✓" : "خطا در پاکسازی کش", flushOk ? BrushSuccess : BrushWarning);

        // IPv6
        Log("غیرفعال کردن IPv6...", BrushInfo);
        // IPv6 is turned off in three steps: unbind it from every adapter, set DisabledComponents
        // to 0xFF in the registry, then disable the Teredo, 6to4 and ISATAP tunnels.
        // DisconnectAsync runs the mirror of each step.
        await RunPS(@"
Get-NetAdapter | ForEach-Object {
    Disable-NetAdapterBinding -Name $_.Name -ComponentID ms_tcpip6 -ErrorAction SilentlyContinue
}");
        await RunPS(@"
Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters' `
    -Name 'DisabledComponents' -Value 0xFF -Type DWord -Force");
        await RunPS(@"
netsh interface teredo set state disabled
netsh interface 6to4 set state disabled
netsh interface isatap set state disabled");
        Log("IPv6 غیرفعال شد ✓", BrushSuccess);

        // DNS
        Log(DnsLogMessage(), BrushInfo);
        // Only this script's exit code decides whether the connection counts as made.
        bool dnsOk = await RunPS(BuildDnsCmd());
        // Flushed again after the change, so answers cached from the previous servers are dropped.
        await RunPS("ipconfig /flushdns");

        if (dnsOk)
        {
            Log(DnsSuccessMessage(), BrushSuccess);
            Log("سیستم شما بهینه‌سازی شد ✓", BrushSuccess);
            _connected = true;
            SetConnectedUI(true);
        }
        else
        {
            Log("خطا در تنظیم DNS — برنامه را با دسترسی Administrator اجرا کنید.", BrushError);
            await DisconnectAsync(); // IPv6 غیرفعال‌شده بازگردانده شود
            SetStatus("آماده برای اتصال", "#6B7280");
            StopAnim("GlowPulse");
        }

        // Reached on both outcomes. On failure, the nested DisconnectAsync has already reset these
        // flags, so this repeats that reset.
        _processing = false;
        PowerBtn.IsEnabled = true;
    }

    /// <summary>
    /// Restores the network: re-enables IPv6 bindings, the registry value and the tunnels, then
    /// resets DNS on up adapters and flushes the cache. Logout also calls it before the session
    /// ends.
    /// </summary>
    async Task DisconnectAsync()
    {
        _processing = true;
        PowerBtn.IsEnabled = false;
        SetStatus("در حال بازگردانی...", "#FBBF24");

        Log("بازگردانی شبکه به حالت اولیه...", BrushInfo);

        // IPv6
        Log("فعال‌سازی مجدد IPv6...", BrushInfo);
        await RunPS(@"
Get-NetAdapter | ForEach-Object {
    Enable-NetAdapterBinding -Name $_.Name -ComponentID ms_tcpip6 -ErrorAction SilentlyContinue
}");
        await RunPS(@"
Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters' `
    -Name 'DisabledComponents' -Value 0x00 -Type DWord -Force");
        await RunPS(@"
netsh interface teredo set state default
netsh interface 6to4 set state default
netsh interface isatap set state default");
        Log("IPv6 فعال شد ✓", BrushSuccess);

        // DNS reset
        Log("بازنشانی DNS به حالت خودکار...", BrushInfo);
        // ResetServerAddresses returns each adapter to automatically assigned (DHCP) DNS servers
        // instead of a fixed list.
        await RunPS(@"
Get-NetAdapter | Where-Object { $_.Status -eq 'Up' } |
    Set-DnsClientServerAddress -ResetServerAddresses");
        await RunPS("ipconfig /flushdns");
        Log("DNS به DHCP بازگشت ✓", BrushSuccess);

        Log("اتصال قطع شد — شبکه به حالت پیش‌فرض بازگشت.", BrushInfo);

        // Cleared after the scripts run, so the power button keeps its disabled state until the
        // restore has finished.
        _connected = false;
        SetConnectedUI(false);
        _processing = false;
        PowerBtn.IsEnabled = true;
    }

    // ================================================================ PowerShell

    static string PsQuote(string? value) =>
        "'" + System.Text.RegularExpressions.Regex.Replace(value ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";

    string BuildDnsCmd()
    {
        string? servers = _mode switch
        {
            DnsMode.Server1 => PsQuote(_dns1Primary),
            DnsMode.Server2 => PsQuote(_dns1Secondary),
            DnsMode.Both    => $"{PsQuote(_dns1Primary)}, {PsQuote(_dns1Secondary)}",
            DnsMode.Custom  => string.IsNullOrEmpty(_customDns2)
                ? PsQuote(_customDns1)
                : $"{PsQuote(_customDns1)}, {PsQuote(_customDns2)}",
            _ => PsQuote(_dns1Primary),
        };

        // Doubled braces in the interpolated string produce literal braces for PowerShell. Only
        // adapters that are up when the script runs receive the servers.
        return $@"
$adapters = Get-NetAdapter | Where-Object {{ $_.Status -eq 'Up' }}
foreach ($a in $adapters) {{
    Set-DnsClientServerAddress -InterfaceIndex $a.InterfaceIndex -ServerAddresses ({servers})
}}";
    }

    /// <summary>
    /// Builds the progress line logged before the DNS change, naming the addresses the current mode
    /// will apply.
    /// </summary>
    string DnsLogMessage() => _mode switch
    {
        DnsMode.Server1 => $"تنظیم DNS — سرور ۱ (Primary): {_dns1Primary}",
        DnsMode.Server2 => $"تنظیم DNS — سرور ۲ (Secondary): {_dns1Secondary}",
        DnsMode.Both    => $"تنظیم DNS — هر دو سرور: {_dns1Primary} / {_dns1Secondary}",
        DnsMode.Custom  => $"تنظیم DNS دلخواه: {_customDns1}{(string.IsNullOrEmpty(_customDns2) ? "" : " / " + _customDns2)}",
        _ => "",
    };

    /// <summary>
    /// Builds the success line. The Custom case omits the addresses, since the progress line
    /// already listed them.
    /// </summary>
    string DnsSuccessMessage() => _mode switch
    {
        DnsMode.Server1 => $"DNS سرور ۱ تنظیم شد: {_dns1Primary} ✓",
        DnsMode.Server2 => $"DNS سرور ۲ تنظیم شد: {_dns1Secondary} ✓",
        DnsMode.Both    => $"هر دو DNS تنظیم شدند: {_dns1Primary} / {_dns1Secondary} ✓",
        DnsMode.Custom  => "DNS دلخواه تنظیم شد ✓",
        _ => "",
    };

    /// <summary>
    /// Writes the script to a uniquely named temporary .ps1 file and runs it with a hidden,
    /// profile-free PowerShell process on a worker thread. Success means exit code 0. Encoding.UTF8
    /// writes a byte order mark, which Windows PowerShell uses to read the file as UTF-8.
    /// </summary>
    static async Task<bool> RunPS(string script)
    {
        return await Task.Run(() =>
        {
            string? scriptPath = null;
            try
            {
                scriptPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ps1");
                File.WriteAllText(scriptPath, script, Encoding.UTF8);
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                // If the process has not exited after 30 seconds, reading ExitCode throws and the
                // catch returns false. A null process makes the comparison false as well.
                process?.WaitForExit(30000);
                return process?.ExitCode == 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The temporary script is deleted whether the run succeeded, failed or threw.
                if (scriptPath is not null && File.Exists(scriptPath))
                    File.Delete(scriptPath);
            }
        });
    }

    // ================================================================ لاگ & وضعیت

    void Log(string msg, Brush color)
    {
        // Adds the entry on the UI thread with an HH:mm:ss time stamp, then scrolls so the newest
        // line stays visible.
        Dispatcher.Invoke(() =>
        {
            _logs.Add(new LogEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Message = msg, Color = color });
            LogScroll.ScrollToEnd();
        });
    }

    void ClearLog_Click(object sender, RoutedEventArgs e) => _logs.Clear();

    /// <summary>
    /// hex is parsed by ColorConverter, so callers pass strings such as "#FBBF24".
    /// </summary>
    void SetStatus(string text, string hex)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = text;
            StatusText.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
        });
    }

    /// <summary>
    /// Stops both animations first, so only ConnectedGlow runs afterwards and only in the connected
    /// state.
    /// </summary>
    void SetConnectedUI(bool on)
    {
        Dispatcher.Invoke(() =>
        {
            StopAnim("GlowPulse"); StopAnim("ConnectedGlow");

            if (on)
            {
                PowerBtn.Background    = new SolidColorBrush(Color.FromRgb(0x0D, 0x22, 0x1B));
                PowerBtn.BorderBrush   = new SolidColorBrush(Color.FromRgb(0x00, 0xFF, 0x88));
                PowerIcon.Stroke       = new SolidColorBrush(Color.FromRgb(0x00, 0xFF, 0x88));
                StatusDot.Fill         = new SolidColorBrush(Color.FromRgb(0x00, 0xFF, 0x88));
                StatusBadge.BorderBrush= new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0xFF, 0x88));
                StatusBadge.Background = new SolidColorBrush(Color.FromArgb(0x26, 0x00, 0xFF, 0x88));
                PowerRing.Stroke       = new SolidColorBrush(Color.FromArgb(0x80, 0x00, 0xFF, 0x88));
                // This call is already on the UI thread, so the nested Dispatcher.Invoke inside
                // SetStatus runs inline.
                SetStatus("سیستم ایمن و متصل است", "#00FF88");
                Play("ConnectedGlow");
            }
            else
            {
                PowerBtn.Background    = new SolidColorBrush(Color.FromRgb(0x10, 0x16, 0x20));
                PowerBtn.BorderBrush   = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55));
                PowerIcon.Stroke       = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                StatusDot.Fill         = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
                StatusBadge.BorderBrush= new SolidColorBrush(Color.FromRgb(0x26, 0x34, 0x49));
                StatusBadge.Background = new SolidColorBrush(Color.FromArgb(0x66, 0x14, 0x1B, 0x26));
                PowerRing.Stroke       = new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
                SetStatus("آماده برای اتصال", "#94A3B8");
            }
        });
    }

    // ================================================================ انیمیشن

    void Play(string key)
    {
        // Started as controllable, which StopAnim needs for Storyboard.Stop to have any effect.
        if (Resources[key] is System.Windows.Media.Animation.Storyboard sb)
            sb.Begin(this, true);
    }

    void StopAnim(string key)
    {
        // Errors from stopping a storyboard are swallowed, so a cleanup call cannot break the
        // connect or disconnect flow.
        try
        {
            if (Resources[key] is System.Windows.Media.Animation.Storyboard sb)
                sb.Stop(this);
        }
        catch { }
    }

    /// <summary>
    /// Opens the link with the system's default handler and marks the event handled.
    /// </summary>
    void Hyperlink_Navigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>
    /// The account page's host comes from SiteSelection, so it follows whichever site is currently
    /// selected.
    /// </summary>
    void DnsManagement_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://" + SiteSelection.Current.Host + "/my-account/dns-management/") { UseShellExecute = true });

    /// <summary>
    /// Opens the support chat link with the shell's default handler.
    /// </summary>
    void Support_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://t.me/SampleDnsSupport") { UseShellExecute = true });

    /// <summary>
    /// The update badge opens the same account page as the DNS management button.
    /// </summary>
    void UpdateBadge_Click(object sender, MouseButtonEventArgs e)
        => Process.Start(new ProcessStartInfo("https://" + SiteSelection.Current.Host + "/my-account/dns-management/") { UseShellExecute = true });

    /// <summary>
    /// Shared log colours, used both by Log and as log-entry colours everywhere in this window.
    /// </summary>
    static readonly Brush BrushInfo    = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0));
    static readonly Brush BrushSuccess = new SolidColorBrush(Color.FromRgb(0x00, 0xFF, 0x88));
    static readonly Brush BrushWarning = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
    static readonly Brush BrushError   = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
}
