using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace CydeNex
{
    /// <summary>
    /// بررسی خودکار نسخه جدید از سایت.
    /// فایل version.json روی سایت باید به این شکل باشد:
    /// {
    ///   "version": "2.0.1",
    ///   "downloadUrl": "https://portal-a.example/downloads/CydeNex2.0.1.exe",
    ///   "changelog": ["تغییر اول", "تغییر دوم"]
    /// }
    /// </summary>
    public static class UpdateChecker
    {
        // نسخه جاری — هنگام ساخت نسخه جدید اینجا را عوض کن
        public const string CurrentVersion = "2.0.0";

        private const string VersionUrl = "https://portal-a.example/downloads/version.json";

        /// <summary>
        /// بررسی بروزرسانی. اگر silent=true باشد
        /// (در زمان باز شدن برنامه) فقط وقتی نسخه جدید هست نمایش می‌دهد.
        /// اگر silent=false باشد (کلیک مستقیم دکمه بروزرسانی) همیشه نتیجه را نمایش می‌دهد.
        /// </summary>
        public static async Task CheckAsync(bool silent = true)
        {
            string? reason = null;
            try
            {
                // A timeout surfaces as an exception and is reported through the catch below.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                client.DefaultRequestHeaders.Add("User-Agent", "CydeNex/" + CurrentVersion);

                // cache-buster: هر بار یک درخواست متفاوت ساخته می‌شود
                string url = VersionUrl + "?_=" + System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var body = await client.GetStringAsync(url);
                // A body starting with "<" is an HTML page served instead of the JSON file.
                if (body.TrimStart().StartsWith("<", System.StringComparison.Ordinal))
                {
                    reason = "فایل version.json روی سایت آپلود نشده است.";
                }
                else
                {
                    // Invalid JSON throws here and is caught below.
                    using var doc = JsonDocument.Parse(body);

                    // Both properties are required. If either is missing, the invalid-structure
                    // message is reported.
                    if (doc.RootElement.TryGetProperty("version", out var vEl) &&
                        doc.RootElement.TryGetProperty("downloadUrl", out var uEl))
                    {
                        string latest = vEl.GetString() ?? "";
                        string dlUrl = uEl.GetString() ?? "";

                        // False when either string fails to parse, so a malformed remote version
                        // is treated as not newer.
                        if (IsNewer(latest, CurrentVersion))
                        {
                            // This runs inside the using scope because the dialog reads
                            // "changelog" from doc before it is disposed.
                            ShowUpdateDialog(latest, dlUrl, doc);
                            return;
                        }

                        if (!silent)
                            Views.GlassDialog.Notify(System.Windows.Application.Current?.MainWindow,
                                "بررسی بروزرسانی","شما از آخرین نسخه استفاده می‌کنید.");
                        // Returning here skips the failure notice at the end.
                        return;
                    }
                    reason = "ساختار فایل version.json نامعتبر است.";
                }
            }
            catch (Exception ex)
            {
                reason = "اتصال برقرار نشد: " + ex.Message;
            }

            // In silent mode every failure stays quiet.
            if (!silent)
                Views.GlassDialog.Notify(System.Windows.Application.Current?.MainWindow,
                    "بررسی بروزرسانی",
                    "بررسی بروزرسانی انجام نشد.\n" + reason);
        }

        private static void ShowUpdateDialog(string newVersion, string downloadUrl, JsonDocument doc)
        {
            string change = "";
            if (doc.RootElement.TryGetProperty("changelog", out var cl))
            {
                // A non-array "changelog" throws here. That exception reaches CheckAsync's catch.
                foreach (var item in cl.EnumerateArray())
                    change += "  • " + item.GetString() + "\n";
            }

            string msg = $"نسخه جدید {newVersion} منتشر شده است!\n\n" +
                         $"نسخه شما: {CurrentVersion}\n\n" +
                         (string.IsNullOrEmpty(change) ? "" : "تغییرات:\n" + change + "\n") +
                         "آیا می‌خواهید دانلود و نصب کنید؟";

            if (Views.GlassDialog.Confirm(System.Windows.Application.Current?.MainWindow,
                    "بروزرسانی موجود است", msg, "دانلود و نصب", "بعداً", Views.GlassDialogKind.Info))
            {
                // Only absolute https URLs are opened. Otherwise confirming does nothing.
                if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) &&
                    uri.Scheme == Uri.UriSchemeHttps)
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
        }

        // مقایسه عددی نسخه — "2.11.0" از "2.9.9" جدیدتر است (نه مقایسه رشته‌ای)
        private static bool IsNewer(string latest, string current)
        {
            // Both strings need two to four numeric parts. For example, "v2.0.1" fails to parse
            // and gives false, while "2.0.1" > "2.0.0".
            return System.Version.TryParse(latest, out var l) &&
                   System.Version.TryParse(current, out var c) && l > c;
        }
    }
}
