namespace CydeNex
{
    /// <summary>
    /// وضعیت اشتراک DNS کاربر، همان‌طور که API سایت برمی‌گرداند.
    /// </summary>
    public class SubscriptionStatus
    {
        public bool HasSubscription { get; set; }

        public bool Active { get; set; }

        public int RemainingDays { get; set; }

        public string? RemainingLabel { get; set; }

        // هرگز null نیست؛ MainWindow آن را Trim می‌کند.
        public string ExpiresAt { get; set => field = value ?? ""; } = "";

        /// <summary>
        /// Follows the same rule as ExpiresAt: an explicit JSON null becomes "".
        /// </summary>
        public string ExpiresAtShamsi { get; set => field = value ?? ""; } = "";

        public string? Ip { get; set; }
    }

    /// <summary>پاسخ تأیید OTP: نشست به‌همراه وضعیت اشتراک.</summary>
    public class LoginResponse : SubscriptionStatus
    {
        /// <summary>
        /// The verify response carries the status fields too, so LoginWindow stores this object
        /// directly as UserSession.Status.
        /// </summary>
        public string Token { get; set; } = "";

        public string Username { get; set; } = "";

        public string? DisplayName { get; set; }
    }
}
