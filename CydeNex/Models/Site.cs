using System;

namespace CydeNex
{
    /// <summary>
    /// A business site this tool can serve. Every site exposes the same
    /// wp-json API, so switching only changes the base URL and identity.
    /// Add a new entry here to onboard another company.
    /// </summary>
    public sealed class Site
    {
        /// <summary>Stable key persisted for the user's choice.</summary>
        public string Id { get; }

        /// <summary>User-facing name shown on the site picker.</summary>
        public string DisplayName { get; }

        /// <summary>Host for wording (e.g. "نصب روی سایت &lt;host&gt;").</summary>
        public string Host { get; }

        /// <summary>Plugin base URL, trailing slash.</summary>
        public string ApiBaseUrl { get; }

        /// <summary>Public DNS-config JSON URL (read-only, no API key).</summary>
        public string DnsConfigUrl { get; }

        private Site(string id, string displayName, string host, string apiBaseUrl, string dnsConfigUrl)
        {
            Id = id;
            DisplayName = displayName;
            Host = host;
            ApiBaseUrl = apiBaseUrl;
            DnsConfigUrl = dnsConfigUrl;
        }

        /// <summary>
        /// One site requires an international mobile number for OTP delivery;
        /// the other accepts local numbers. Site-scoped so the
        /// stricter rule never leaks to other providers.
        /// </summary>
        public bool RequiresInternationalOtpPhone => Id == Welviro.Id;

        /// <summary>
        /// Any id not in All, including null or a stale stored value, falls back to Default. The
        /// caller therefore always gets a usable site.
        /// </summary>
        public static Site FromId(string? id)
            => Array.Find(All, s => s.Id == id) ?? Default;

        // هر دو سایت به یک فایلِ عمومیِ یکسان اشاره می‌کنند تا نیازی به دانلود
        // نسخه جدید ابزار برای تغییر آدرس DNS نباشد.
        public static readonly Site Quavator = new(
            id: "quavator",
            displayName: "portal-a.example",
            host: "portal-a.example",
            apiBaseUrl: "https://portal-a.example/wp-json/dns/v1/app/",
            dnsConfigUrl: "https://portal-a.example/wp-content/uploads/cydenex/dns-config.json");

        /// <summary>
        /// Static readonly initializers run in textual order. Both sites must stay declared above
        /// All and Default, or those would capture null.
        /// </summary>
        public static readonly Site Welviro = new(
            id: "welviro",
            displayName: "portal-b.example",
            host: "portal-b.example",
            apiBaseUrl: "https://portal-b.example/wp-json/dns/v1/app/",
            dnsConfigUrl: "https://portal-a.example/wp-content/uploads/cydenex/dns-config.json");

        /// <summary>
        /// Array.Find returns the first match, so each Id must be unique here.
        /// </summary>
        public static readonly Site[] All = { Quavator, Welviro };
        public static readonly Site Default = Quavator;
    }

    /// <summary>
    /// Persists which site this installation serves, under %LocalAppData%.
    /// </summary>
    public static class SiteSelection
    {
        /// <summary>
        /// Holds Default until Init reads the stored choice.
        /// </summary>
        public static Site Current { get; private set; } = Site.Default;

        private static readonly string StoreFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CydeNex", "selected-site.json");

        public static void Init()
        {
            // A missing, unreadable or malformed store file leaves or resets the selection to
            // Default and never throws.
            try
            {
                if (System.IO.File.Exists(StoreFile))
                {
                    var stored = System.Text.Json.JsonSerializer
                        .Deserialize<Stored>(System.IO.File.ReadAllText(StoreFile));
                    // The file may contain JSON null, and then stored is null. FromId handles that
                    // case.
                    Current = Site.FromId(stored?.Id);
                }
            }
            catch { Current = Site.Default; }
        }

        public static void Select(Site site)
        {
            // The in-memory choice applies even if persisting below fails, though it will not
            // survive a restart.
            Current = site;
            try
            {
                // Needed on first run. CreateDirectory does nothing when the folder already
                // exists.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StoreFile)!);
                System.IO.File.WriteAllText(StoreFile,
                    System.Text.Json.JsonSerializer.Serialize(new Stored { Id = site.Id }));
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// A missing "Id" property deserializes as "", which matches no site, so Default is used.
        /// </summary>
        private class Stored { public string Id { get; set; } = ""; }
    }
}
