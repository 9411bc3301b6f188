/*
 * Drives a two-step phone login: a phone number requests a one-time code from AccountApi, then the
 * entered code is verified and the returned session is stored in UserSession and TokenStore before
 * the dialog closes with a true result. A resend cooldown is kept as an absolute UTC moment and
 * written to a per-site file under local application data, so it survives reopening the window. A
 * one-second timer recomputes the remaining seconds and refreshes the buttons. The _busy flag, set
 * through SetBusy around each await, makes the click handlers return early while a request is in
 * flight. Switching site resets the code step and reloads that site's cooldown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CydeNex.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Built on each read, so it follows whichever site is currently selected.
    /// </summary>
    private static string RegisterUrl => "https://" + SiteSelection.Current.Host + "/my-account/dns-management/";

    private bool _busy;
    /// <summary>
    /// Empty until a code request succeeds, then passed back to VerifyOtpAsync; cleared when the
    /// phone number or site changes.
    /// </summary>
    private string _otpChallengeId = "";
    /// <summary>
    /// Taken from the server's reported code length, clamped to 4..8, and used as the code box's
    /// MaxLength.
    /// </summary>
    private int _otpCodeLength = 6;
    /// <summary>
    /// Whole seconds left before another code may be requested, where 0 means allowed;
    /// RefreshResendCooldown derives it from _resendAvailableAtUtc.
    /// </summary>
    private int _resendCooldown;
    private readonly DispatcherTimer _resendTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// DateTime.MinValue means no cooldown is pending.
    /// </summary>
    private DateTime _resendAvailableAtUtc;

    /// <summary>
    /// One file per site id, so each site keeps its own cooldown.
    /// </summary>
    private static string CooldownStoreFile =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CydeNex",
            "otp-cooldown-" + SiteSelection.Current.Id + ".txt");

    /// <summary>True when the user logged in successfully (Site + credentials saved).</summary>
    public bool LoginSucceeded { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        // Cooldown restore and UI setup wait for Loaded because they touch named controls and
        // start storyboards.
        Loaded += OnLoaded;
        _resendTimer.Tick += ResendTimer_Tick;
    }

    private void StartResendCooldown(int seconds)
    {
        // Stored as an absolute moment rather than a counter, so the remaining time stays correct
        // across restarts and uneven timer ticks.
        _resendAvailableAtUtc = DateTime.UtcNow.AddSeconds(seconds);
        SaveResendCooldown();
        RefreshResendCooldown();
    }

    private void RestoreResendCooldown()
    {
        try
        {
            // A missing file or a read error clears the cooldown, while contents that fail to
            // parse leave the earlier value unchanged.
            if (!System.IO.File.Exists(CooldownStoreFile))
            {
                _resendAvailableAtUtc = DateTime.MinValue;
            }
            else if (long.TryParse(System.IO.File.ReadAllText(CooldownStoreFile).Trim(), out var ticks))
            {
                // The ticks were written from a UTC value, so they are tagged Utc again to compare
                // correctly with DateTime.UtcNow.
                _resendAvailableAtUtc = new DateTime(ticks, DateTimeKind.Utc);
            }
        }
        catch
        {
            _resendAvailableAtUtc = DateTime.MinValue;
        }

        // Runs even after a failed read, so the timer and buttons match whatever value is now
        // held.
        RefreshResendCooldown();
    }

    private void SaveResendCooldown()
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(CooldownStoreFile)!;
            Directory.CreateDirectory(dir);
            // Written as a plain integer string of ticks, the form RestoreResendCooldown parses
            // back.
            File.WriteAllText(CooldownStoreFile, _resendAvailableAtUtc.Ticks.ToString());
        }
        catch
        {
            // Persistence is best-effort; the in-memory cooldown still applies.
        }
    }

    private void RefreshResendCooldown()
    {
        // Rounds up so a partial second still counts: 59.2 seconds left shows 60 and 0.3 shows 1,
        // while a past moment gives a negative value that is clamped to 0.
        _resendCooldown = Math.Max(0, (int)Math.Ceiling((_resendAvailableAtUtc - DateTime.UtcNow).TotalSeconds));
        if (_resendCooldown > 0)
        {
            // Keeps ticking once a second until the count reaches 0.
            _resendTimer.Start();
        }
        else
        {
            _resendTimer.Stop();
            // Once the cooldown expires, both the stored moment and the file are dropped so a
            // later restore finds nothing pending.
            _resendAvailableAtUtc = DateTime.MinValue;
            try
            {
                if (System.IO.File.Exists(CooldownStoreFile))
                {
                    System.IO.File.Delete(CooldownStoreFile);
                }
            }
            catch
            {
                // Best-effort cleanup.
            }
        }

        UpdateSendButtonForCooldown();
    }

    private void ResendTimer_Tick(object? sender, EventArgs e)
    {
        RefreshResendCooldown();
    }

    private void UpdateSendButtonForCooldown()
    {
        // While the code panel is shown, the cooldown governs the resend link; otherwise it
        // governs the send button.
        if (OtpPanel.Visibility == Visibility.Visible)
        {
            if (_resendCooldown > 0)
            {
                ResendLink.IsEnabled = false;
                ResendText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                CooldownText.Text = $"ارسال مجدد کد تا {_resendCooldown} ثانیه دیگر";
                CooldownText.Visibility = Visibility.Visible;
            }
            else
            {
                ResendLink.IsEnabled = true;
                ResendText.Foreground = new SolidColorBrush(Color.FromRgb(0, 168, 90));
                CooldownText.Visibility = Visibility.Collapsed;
            }

            return;
        }

        CooldownText.Visibility = Visibility.Collapsed;
        // While busy, SetBusy owns the send button's text and enabled state, so they are left
        // alone here.
        if (_busy)
        {
            return;
        }

        if (_resendCooldown > 0)
        {
            SendOtpBtn.IsEnabled = false;
            SendOtpBtn.Content = $"ارسال دوباره تا {_resendCooldown} ثانیه";
        }
        else
        {
            SendOtpBtn.IsEnabled = true;
            SendOtpBtn.Content = "ارسال کد ورود";
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Play("WindowFadeIn");
        Play("RingSpin");
        VersionText.Text = "v" + UpdateChecker.CurrentVersion;
        UpdateSiteSelectionUi();
        // Restoring on load keeps a cooldown started in an earlier window for the same site.
        RestoreResendCooldown();
        PhoneInput.Focus();
    }

    // ── Site selection ──────────────────────────────────────────────

    private void SelectSite_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // The site id comes from the clicked button's Tag string.
        if (sender is not Button btn || btn.Tag is not string id)
        {
            return;
        }

        var site = Site.FromId(id);
        // Reselecting the current site does nothing, so any code step in progress is kept.
        if (site.Id == SiteSelection.Current.Id)
        {
            return;
        }

        SiteSelection.Select(site);
        // A challenge belongs to one site, so the code step is discarded and the form returns to
        // the phone step.
        _otpChallengeId = "";
        OtpInput.Clear();
        OtpPanel.Visibility = Visibility.Collapsed;
        SendOtpBtn.Visibility = Visibility.Visible;
        PhoneInput.IsEnabled = true;
        HideMessage();
        // Loads the newly selected site's cooldown, since the file path depends on
        // SiteSelection.Current.
        RestoreResendCooldown();
        UpdateSiteSelectionUi();
    }

    private void UpdateSiteSelectionUi()
    {
        // Exactly one of the two buttons is styled as selected; any id other than this one marks
        // the second button.
        var isQuavator = SiteSelection.Current.Id == Site.Quavator.Id;
        StyleSiteButton(SiteQuavatorBtn, isQuavator);
        StyleSiteButton(SiteWelviroBtn, !isQuavator);
    }

    private static void StyleSiteButton(Button btn, bool selected)
    {
        if (selected)
        {
            btn.Background = new SolidColorBrush(Color.FromArgb(38, 0, 255, 136));
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 255, 136));
            btn.Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 136));
        }
        else
        {
            btn.Background = System.Windows.Media.Brushes.Transparent;
            btn.BorderBrush = new SolidColorBrush(Color.FromArgb(43, 255, 255, 255));
            btn.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        }
    }

    // ── Login flow ──────────────────────────────────────────────────

    private async void SendOtp_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Checked before the phone number is read, so a pending cooldown blocks the request even
        // if the number has changed.
        if (_resendCooldown > 0)
        {
            ShowMessage($"لطفاً {_resendCooldown} ثانیه صبر کنید و دوباره تلاش کنید.");
            return;
        }

        var phone = PhoneInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            ShowMessage("شماره موبایل خود را وارد کنید.");
            PhoneInput.Focus();
            return;
        }

        // Set before the await, so repeated clicks or Enter presses return early until the reply
        // arrives.
        SetBusy(true, "در حال ارسال کد...");
        var result = await AccountApi.RequestOtpAsync(phone);

        // On failure the form stays on the phone step, the error text from the result is shown,
        // and no cooldown starts.
        if (!result.Success || result.Data == null)
        {
            SetBusy(false);
            ShowMessage(result.Error);
            PhoneInput.Focus();
            return;
        }

        _otpChallengeId = result.Data.ChallengeId;
        // A reported length of 10 becomes 8, and 2 becomes 4.
        _otpCodeLength = Math.Clamp(result.Data.CodeLength, 4, 8);
        OtpInput.MaxLength = _otpCodeLength;

        OtpPanel.Visibility = Visibility.Visible;
        PhoneInput.IsEnabled = false;
        SendOtpBtn.Visibility = Visibility.Collapsed;

        SetBusy(false);
        // The 60-second cooldown starts only after a successful request, and it is saved to the
        // site's file.
        StartResendCooldown(60);
        ShowMessage("کد ورود پیامک شد. آن را وارد کنید.", isError: false);
        OtpInput.Focus();
    }

    private async void VerifyOtp_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var code = OtpInput.Text.Trim();
        // Only a minimum of 4 characters is checked here; the upper bound comes from
        // OtpInput.MaxLength.
        if (code.Length < 4)
        {
            ShowMessage("کد پیامک\u200cشده را کامل وارد کنید.");
            OtpInput.Focus();
            return;
        }

        SetBusy(true, "در حال تأیید کد...");
        var result = await AccountApi.VerifyOtpAsync(_otpChallengeId, code);

        if (!result.Success || result.Data == null)
        {
            SetBusy(false);
            ShowMessage(result.Error);
            // A rejected code is cleared so a fresh one can be typed, and the challenge id is kept
            // for another attempt.
            OtpInput.Clear();
            OtpInput.Focus();
            return;
        }

        SaveSessionAndClose(result.Data);
    }

    private void ChangePhone_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Unlike a site change, this keeps the cooldown, so the send button on the phone step
        // still shows the remaining wait.
        _otpChallengeId = "";
        OtpInput.Clear();
        OtpPanel.Visibility = Visibility.Collapsed;
        PhoneInput.IsEnabled = true;
        SendOtpBtn.Visibility = Visibility.Visible;
        HideMessage();
        UpdateSendButtonForCooldown();
        PhoneInput.Focus();
    }

    private void SaveSessionAndClose(LoginResponse data)
    {
        // The session is set in memory and saved through TokenStore before DialogResult is set,
        // because setting DialogResult closes the dialog.
        UserSession.Set(data.Token, data.Username, data.DisplayName, SiteSelection.Current);
        UserSession.Status = data;
        TokenStore.Save(data.Token, data.Username, data.DisplayName);

        LoginSucceeded = true;
        DialogResult = true;
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is routed by the visible step, so one handler serves both input boxes.
        if (OtpPanel.Visibility == Visibility.Visible)
        {
            VerifyOtp_Click(sender, e);
        }
        else
        {
            SendOtp_Click(sender, e);
        }
    }

    // ── UI helpers ──────────────────────────────────────────────────

    private void SetBusy(bool busy, string? text = null)
    {
        _busy = busy;
        // The phone box stays locked while the code panel is shown, even when not busy.
        PhoneInput.IsEnabled = !busy && OtpPanel.Visibility != Visibility.Visible;
        SendOtpBtn.IsEnabled = !busy;
        VerifyOtpBtn.IsEnabled = !busy;
        OtpInput.IsEnabled = !busy;

        // The busy text goes on whichever button belongs to the visible step; otherwise the send
        // button shows the cooldown count or its normal label.
        SendOtpBtn.Content = busy && OtpPanel.Visibility != Visibility.Visible
            ? text ?? "لطفاً صبر کنید..."
            : _resendCooldown > 0
                ? $"ارسال دوباره تا {_resendCooldown} ثانیه"
                : "ارسال کد ورود";

        // Once a request finishes, this disables the send button again if a cooldown is running,
        // overriding the enable just above.
        if (!busy && _resendCooldown > 0)
        {
            SendOtpBtn.IsEnabled = false;
        }

        VerifyOtpBtn.Content = busy && OtpPanel.Visibility == Visibility.Visible
            ? text ?? "لطفاً صبر کنید..."
            : "تأیید و ورود";

        if (busy)
        {
            // Clears any earlier message when a request starts, since each result then shows its
            // own.
            HideMessage();
        }
    }

    /// <summary>
    /// isError picks the red palette, otherwise green, for the text, fill and border alike.
    /// </summary>
    private void ShowMessage(string message, bool isError = true)
    {
        ErrorText.Text = message;
        ErrorText.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
            : new SolidColorBrush(Color.FromRgb(0, 255, 136));

        ErrorBox.Background = isError
            ? new SolidColorBrush(Color.FromArgb(38, 248, 113, 113))
            : new SolidColorBrush(Color.FromArgb(38, 0, 255, 136));

        ErrorBox.BorderBrush = isError
            ? new SolidColorBrush(Color.FromArgb(89, 248, 113, 113))
            : new SolidColorBrush(Color.FromArgb(89, 0, 255, 136));

        ErrorBox.Visibility = Visibility.Visible;
    }

    private void HideMessage() => ErrorBox.Visibility = Visibility.Collapsed;

    private void Play(string key)
    {
        // A missing key, or a resource that is not a Storyboard, is ignored.
        if (Resources[key] is Storyboard sb)
        {
            sb.Begin(this, true);
        }
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // Lets the window be dragged with a left press anywhere that reaches this handler.
            DragMove();
        }
    }

    /// <summary>
    /// A false DialogResult closes the dialog with LoginSucceeded still false.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser, and any failure
            // is ignored.
            Process.Start(new ProcessStartInfo(RegisterUrl) { UseShellExecute = true });
        }
        catch
        {
            // non-critical
        }
    }
}
