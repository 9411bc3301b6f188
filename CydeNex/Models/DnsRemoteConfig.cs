/*
 * Fetches the DNS server pair for the selected site, falling back to a cached copy and then to
 * built-in defaults. LoadAsync runs under a lock: it tries a fresh GET, parses and validates the
 * JSON, and saves the raw body to a per-site cache file on success. Otherwise it reads that cache
 * before returning DefaultConfig. IsLive is true only for a validated live response, and LastError
 * keeps the reason the live step failed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CydeNex
{
    /// <summary>
    /// تنظیمات DNS سرور ۱ که مدیر از سایت اعمال می‌کند.
    /// </summary>
    public class DnsRemoteConfig
    {
        /// <summary>
        /// Property initializers survive deserialization, so a JSON body that omits this field
        /// still gets this address and passes IsValid.
        /// </summary>
        public string Server1Primary { get; set; } = "203.0.113.10";

        public string Server1Secondary { get; set; } = "203.0.113.11";

        /// <summary>پیام اطلاع‌رسانی از سمت مدیر سایت (اختیاری).</summary>
        public string? Message { get; set; }

        public string? UpdatedAt { get; set; }
    }

    /// <summary>
    /// خواندن از سایت (هر بار تازه) با نقش پشتیبان محلی
    /// و thread-safe؛ فقط GET.
    /// </summary>
    public static class DnsConfigLoader
    {
        /// <summary>
        /// Read on every call from SiteSelection.Current, so a site switch takes effect at the next
        /// LoadAsync.
        /// </summary>
        private static string RemoteUrl => SiteSelection.Current.DnsConfigUrl;

        // Separate cache per site.
        private static string CacheFile =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CydeNex", "dns-config-cache-" + SiteSelection.Current.Id + ".json");

        /// <summary>
        /// This single-slot semaphore makes concurrent LoadAsync calls run one at a time, so cache
        /// writes and LastError updates do not interleave.
        /// </summary>
        private static readonly SemaphoreSlim LoadLock = new(1, 1);

        public static readonly DnsRemoteConfig DefaultConfig = new()
        {
            Server1Primary = "203.0.113.10",
            Server1Secondary = "203.0.113.11"
        };

        /// <summary>
        /// Returns config from the site and whether it is live.
        /// Order: live site → cached site → hardcoded defaults.
        /// </summary>
        public static async Task<(DnsRemoteConfig Config, bool IsLive)> LoadAsync()
        {
            await LoadLock.WaitAsync();
            try
            {
                // ۱) دریافت تازه از سایت
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                    client.DefaultRequestHeaders.Add("User-Agent", "CydeNex/" + UpdateChecker.CurrentVersion);
                    // Cache-buster + request-level no-cache directives (defense beyond server headers).
                    string url = $"{RemoteUrl}?_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    // The millisecond query value and the no-cache, no-store and max-age 0
                    // directives keep intermediate caches from answering, so an admin change is
                    // seen on the next load.
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                    {
                        NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero
                    };
                    request.Headers.Pragma.Add(new System.Net.Http.Headers.NameValueHeaderValue("no-cache"));
                    using var response = await client.SendAsync(request);
                    // A non-2xx status throws here and is reported through the same catch as
                    // timeouts and connection errors.
                    response.EnsureSuccessStatusCode();
                    var body = await response.Content.ReadAsStringAsync();

                    // A body starting with '<' is treated as a server page rather than the config.
                    // No exception is raised, so control falls through to the cache step.
                    if (LooksLikeHtml(body))
                    {
                        LastError = "فایل تنظیمات روی سایت یافت نشد (dns-config.json آپلود نشده است).";
                    }
                    else
                    {
                        var cfg = Parse(body);
                        if (cfg != null && IsValid(cfg))
                        {
                            // Clearing LastError marks success, and the raw body is what gets
                            // cached, not a re-serialized object.
                            LastError = null;
                            // کش ابزار همیشه با تنظیمات زنده هم‌زمان می‌شود —
                            // حتی وقتی مدیر آدرسی که از قبل است را عوض می‌کند.
                            SaveCache(body);
                            return (cfg, true);
                        }
                        // Parse returns null for malformed JSON and for a literal null, so both
                        // get the unreadable-file message. Otherwise an address failed IP parsing.
                        LastError = cfg == null
                            ? "فایل تنظیمات سایت قابل خواندن نیست (JSON نامعتبر)."
                            : "آدرس سرورهای DNS در فایل تنظیمات سایت معتبر نیست.";
                    }
                }
                catch (Exception ex)
                {
                    LastError = "اتصال به سایت برقرار نشد: " + ex.Message;
                }

                // ۲) پشتیبان محلی
                try
                {
                    // LastError keeps the live error even when the cache is used. Read or parse
                    // exceptions are swallowed so the defaults still apply.
                    if (File.Exists(CacheFile))
                    {
                        var cfg = Parse(await File.ReadAllTextAsync(CacheFile));
                        if (cfg != null && IsValid(cfg))
                            return (cfg, false);
                    }
                }
                catch { /* نادیده */ }

                // ۳) پیش‌فرض
                return (DefaultConfig, false);
            }
            finally
            {
                LoadLock.Release();
            }
        }

        public static string? LastError { get; private set; }

        private static bool LooksLikeHtml(string body)
        {
            var t = body.TrimStart();
            return t.StartsWith("<", StringComparison.Ordinal) ||
                   t.StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase);
        }

        private static DnsRemoteConfig? Parse(string json)
        {
            try
            {
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<DnsRemoteConfig>(json, opts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Accepts IPv4 or IPv6. A null address fails.
        /// </summary>
        private static bool IsValid(DnsRemoteConfig cfg)
            => IPAddress.TryParse(cfg.Server1Primary, out _) &&
               IPAddress.TryParse(cfg.Server1Secondary, out _);

        /// <summary>
        /// Writes a uniquely named temp file beside the target and then moves it over the cache, so
        /// a reader sees either the whole old file or the whole new one. Errors are ignored, and
        /// the finally deletes the temp file if the move never happened.
        /// </summary>
        private static void SaveCache(string json)
        {
            string? tmp = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
                // فایل موقت یکتا در کنار مقصد؛ Move(overwrite) اتمیک در NTFS.
                tmp = CacheFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, json, Encoding.UTF8);
                File.Move(tmp, CacheFile, overwrite: true);
            }
            catch { /* نادیده */ }
            finally
            {
                if (tmp is not null && File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
