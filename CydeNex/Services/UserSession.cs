/*
 * Holds the signed-in user's token, names and site in process-wide static properties. Set replaces
 * all four together, Status is assigned directly by callers, and Clear resets everything,
 * including Status, to empty defaults and Site.Default.
 */
namespace CydeNex;

/// <summary>
/// نشست کاربرِ واردشده در حافظه؛ پنجره‌ها وضعیت اشتراک را در Status نگه می‌دارند.
/// </summary>
public static class UserSession
{
    public static string Token { get; private set; } = "";

    public static string Username { get; private set; } = "";

    public static string? DisplayName { get; private set; }

    public static Site Site { get; private set; } = Site.Default;

    public static SubscriptionStatus? Status { get; set; }

    public static void Set(string token, string username, string? displayName, Site site)
    {
        Token = token;
        Username = username;
        DisplayName = displayName;
        Site = site;
    }

    public static void Clear()
    {
        Token = "";
        Username = "";
        DisplayName = null;
        Site = Site.Default;
        Status = null;
    }
}
