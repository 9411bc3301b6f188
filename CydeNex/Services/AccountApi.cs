/*
 * Wraps the account endpoints of the currently selected site in methods that return an ApiResult
 * instead of throwing. It also has helpers that detect a likely VPN or proxy and ask several
 * outside services for the machine's public IPv4 address. Every endpoint call goes through
 * SendAsync, which creates a new HttpClient per request and joins SiteSelection.Current.ApiBaseUrl
 * with a relative path. SendAsync adds a bearer token when one is given and serializes bodies in
 * snake_case. On a non-success response, the WordPress REST message field supplies the error text
 * when it is present.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;

namespace CydeNex
{
    /// <summary>نتیجه یک فراخوانی API؛ خطا هرگز به پنجره‌ها پرتاب نمی‌شود.</summary>
    public class ApiResult<T>
    {
        public bool Success { get; init; }

        public T? Data { get; init; }

        /// <summary>متنی که همان‌طور به کاربر نمایش داده می‌شود.</summary>
        public string Error { get; init; } = "";

        /// <summary>401/403: نشست منقضی شده و کاربر باید دوباره وارد شود.</summary>
        public bool Unauthorized { get; init; }
    }

    /// <summary>پاسخ درخواست OTP.</summary>
    public class OtpChallenge
    {
        public string ChallengeId { get; set; } = "";

        public int CodeLength { get; set; }
    }

    /// <summary>
    /// کلاینت API حساب کاربری روی افزونه سایت جاری (wp-json/dns/v1/app/).
    /// </summary>
    public static class AccountApi
    {
        /// <summary>
        /// Snake-case lower maps ChallengeId to challenge_id and DisplayName to display_name for
        /// both request bodies and responses. Case-insensitive reading also accepts differently
        /// cased keys.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true
        };

        // سرویس‌های مستقل تشخیص آی‌پی عمومی (متن ساده، IPv4)
        private static readonly string[] PublicIpServices =
        {
            "https://api.ipify.org",
            "https://ipv4.icanhazip.com",
            "https://checkip.amazonaws.com"
        };

        /// <summary>
        /// Each hint is matched case-insensitively as a substring of an adapter's name joined with
        /// its description.
        /// </summary>
        private static readonly string[] VpnAdapterHints =
        {
            "vpn", "tap-windows", "wintun", "wireguard", "openvpn", "nordlynx", "anyconnect", "fortinet"
        };

        public static async Task<ApiResult<OtpChallenge>> RequestOtpAsync(string phone)
        {
            // On sites that need international numbers, a phone without a leading plus, such as
            // 09121234567, fails here with an explanatory error and no HTTP call.
            if (SiteSelection.Current.RequiresInternationalOtpPhone && !phone.StartsWith('+'))
                return new()
                {
                    Error = "برای این سایت شماره موبایل را به شکل بین‌المللی وارد کنید: با + و کد کشور، مثلاً +989121234567"
                };

            return await SendAsync<OtpChallenge>(HttpMethod.Post, "otp/request", null, new { phone });
        }

        public static Task<ApiResult<LoginResponse>> VerifyOtpAsync(string challengeId, string code)
            => SendAsync<LoginResponse>(HttpMethod.Post, "otp/verify", null, new { challenge_id = challengeId, code });

        public static Task<ApiResult<SubscriptionStatus>> GetStatusAsync(string token)
            => SendAsync<SubscriptionStatus>(HttpMethod.Get, "status", token, null);

        public static Task<ApiResult<SubscriptionStatus>> RegisterIpAsync(string token, string ip)
            => SendAsync<SubscriptionStatus>(HttpMethod.Post, "ip", token, new { ip });

        /// <summary>
        /// JsonElement lets any response body deserialize, and the returned Task exposes no result,
        /// so callers only wait for completion.
        /// </summary>
        public static Task LogoutAsync(string token)
            => SendAsync<JsonElement>(HttpMethod.Post, "logout", token, null);

        private static async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string? token, object? body)
        {
            try
            {
                // With a 15-second timeout, a slow site ends in an exception that the general
                // catch below turns into a connection error.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                client.DefaultRequestHeaders.Add("User-Agent", "CydeNex/" + UpdateChecker.CurrentVersion);
                using var request = new HttpRequestMessage(method, SiteSelection.Current.ApiBaseUrl + path);
                if (token is not null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body is not null)
                    request.Content = JsonContent.Create(body, options: Json);

                using var response = await client.SendAsync(request);
                // The body is read before the status check so that error responses can still
                // supply their message.
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // Both 401 and 403 set Unauthorized so callers can send the user back to
                    // login. Any other failure, such as a 500 with an HTML body, falls back to the
                    // generic text that includes the numeric code.
                    var status = (int)response.StatusCode;
                    return new()
                    {
                        Error = ErrorMessage(text) ?? $"پاسخ ناموفق از سایت (کد {status}).",
                        Unauthorized = status is 401 or 403
                    };
                }

                // A success body that is not valid JSON throws JsonException here, which is
                // reported separately from network failures.
                return new() { Success = true, Data = JsonSerializer.Deserialize<T>(text, Json) };
            }
            catch (JsonException)
            {
                return new() { Error = "پاسخ سایت قابل خواندن نیست (JSON نامعتبر)." };
            }
            catch (Exception ex)
            {
                return new() { Error = "اتصال به سایت برقرار نشد: " + ex.Message };
            }
        }

        // شکل خطای WordPress REST: {"code": "...", "message": "...", "data": {"status": 401}}
        private static string? ErrorMessage(string body)
        {
            try
            {
                // Returns null for text that is not JSON, a root that is not an object, or a
                // message that is absent, not a string or blank. The caller then uses its
                // status-code text.
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.ValueKind == JsonValueKind.Object &&
                       doc.RootElement.TryGetProperty("message", out var m) &&
                       m.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(m.GetString())
                    ? m.GetString()
                    : null;
            }
            catch { return null; }
        }

        /// <summary>کارت شبکه VPN/تونل روشن، یا پروکسی سیستمی برای https.</summary>
        public static bool IsVpnLikelyActive()
        {
            try
            {
                // Only interfaces that are up are checked. Any PPP interface is taken as a tunnel
                // without looking at its name.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ppp) return true;
                    var name = ni.Name + " " + ni.Description;
                    if (VpnAdapterHints.Any(h => name.Contains(h, StringComparison.OrdinalIgnoreCase))) return true;
                }

                // When no adapter matches, the system proxy is asked about the first IP service
                // URL. GetProxy returning that same URI means a direct connection, so a different
                // URI means traffic goes through a proxy.
                var probe = new Uri(PublicIpServices[0]);
                var proxy = HttpClient.DefaultProxy.GetProxy(probe);
                return proxy is not null && proxy != probe;
            }
            catch { return false; }
        }

        /// <summary>
        /// پرسش هم‌زمان از چند سرویس مستقل؛ فقط وقتی همه یک آی‌پی بگویند سازگار است.
        /// </summary>
        public static async Task<(string? Ip, bool Consistent, string[] Seen)> GetPublicIpDetailedAsync()
        {
            // All services are queried in parallel, and a failing service contributes null instead
            // of an exception.
            var answers = await Task.WhenAll(PublicIpServices.Select(AskPublicIpAsync));
            var seen = answers.OfType<string>().Distinct().ToArray();
            return (seen.FirstOrDefault(), seen.Length == 1, seen);
        }

        private static async Task<string?> AskPublicIpAsync(string url)
        {
            try
            {
                // Each service gets an 8-second timeout, shorter than the account API's 15
                // seconds.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                client.DefaultRequestHeaders.Add("User-Agent", "CydeNex/" + UpdateChecker.CurrentVersion);
                // Trim removes surrounding whitespace such as a trailing newline. Only text that
                // parses as an IP address is kept, in IPAddress's normalized string form.
                var text = (await client.GetStringAsync(url)).Trim();
                return IPAddress.TryParse(text, out var ip) ? ip.ToString() : null;
            }
            catch { return null; }
        }
    }
}
