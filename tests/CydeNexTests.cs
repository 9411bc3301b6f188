/*
 * Tests site-selection persistence, DNS config loading with its per-site cache fallbacks, and how
 * AccountApi builds requests and handles errors. The tests use either unreachable real sites or a
 * temporary loopback HTTP listener. They all share SiteSelection.Current and files under
 * LocalApplicationData\CydeNex, so parallel runs are disabled for the assembly. Each test sets the
 * current site itself and restores or deletes the files it writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CydeNex;
using Xunit;

// همه تست‌ها SiteSelection.Current و فایل‌های LocalApplicationData را شریک‌اند.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CydeNexTests
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeNex");

    [Fact]
    public void SiteSelection_Init_brings_the_choice_back_and_falls_back_on_an_unknown_id()
    {
        // Select writes selected-site.json, as the read that follows shows. Its content is kept so
        // it can be restored after the unknown-id check.
        SiteSelection.Select(Site.Welviro);
        var store = Path.Combine(Dir, "selected-site.json");
        var saved = File.ReadAllText(store);

        // An id that matches no known site makes Init fall back to the very Site.Default instance.
        File.WriteAllText(store, "{\"Id\":\"retired-site\"}");
        SiteSelection.Init();
        Assert.Same(Site.Default, SiteSelection.Current);

        File.WriteAllText(store, saved);
        SiteSelection.Init();
        Assert.Same(Site.Welviro, SiteSelection.Current);
    }

    [Fact]
    public async Task DnsConfigLoader_with_the_site_unreachable_uses_the_current_sites_cache_else_the_defaults()
    {
        // Caches are written for two sites so the test can show that only the current site's file
        // is read. The test relies on the live config not being fetched, which leaves isLive false
        // and LastError set.
        SiteSelection.Select(Site.Welviro);
        Directory.CreateDirectory(Dir);
        var own = Path.Combine(Dir, "dns-config-cache-welviro.json");
        var other = Path.Combine(Dir, "dns-config-cache-quavator.json");
        File.WriteAllText(own, "{\"Server1Primary\":\"198.51.100.1\",\"Server1Secondary\":\"198.51.100.2\"}");
        File.WriteAllText(other, "{\"Server1Primary\":\"198.51.100.7\",\"Server1Secondary\":\"198.51.100.8\"}");
        try
        {
            var (config, isLive) = await DnsConfigLoader.LoadAsync();
            Assert.False(isLive);
            Assert.Equal("198.51.100.1", config.Server1Primary);
            Assert.Equal("198.51.100.2", config.Server1Secondary);
            Assert.NotNull(DnsConfigLoader.LastError);

            // کش با آدرس نامعتبر کنار گذاشته می‌شود، همانند نبودن کش
            File.WriteAllText(own, "{\"Server1Primary\":\"not-an-ip\",\"Server1Secondary\":\"198.51.100.2\"}");
            // A cache holding an unparsable address is ignored, so the result is the same
            // DefaultConfig instance as with no cache.
            Assert.Same(DnsConfigLoader.DefaultConfig, (await DnsConfigLoader.LoadAsync()).Config);

            // Once the current site's cache is deleted, the other site's cache is still not used.
            File.Delete(own);
            (config, isLive) = await DnsConfigLoader.LoadAsync();
            Assert.False(isLive);
            Assert.Same(DnsConfigLoader.DefaultConfig, config);
        }
        finally
        {
            File.Delete(own);
            File.Delete(other);
        }
    }

    [Fact]
    public async Task AccountApi_welviro_refuses_a_local_number_before_any_request()
    {
        SiteSelection.Select(Site.Welviro);

        // A local-format number is refused before any request: the error asks for the plus form
        // and lacks the connection-failure text.
        var result = await AccountApi.RequestOtpAsync("09121234567");

        Assert.False(result.Success);
        Assert.Contains("+", result.Error);
        Assert.DoesNotContain("برقرار نشد", result.Error);
    }

    [Fact]
    public async Task AccountApi_unreachable_site_ends_in_an_error_result()
    {
        SiteSelection.Select(Site.Quavator);

        // This site is expected to be unreachable, so the call ends as a connection error rather
        // than as Unauthorized.
        var result = await AccountApi.RequestOtpAsync("09121234567");

        Assert.False(result.Success);
        Assert.False(result.Unauthorized);
        Assert.Contains("برقرار نشد", result.Error);
    }

    // سایتی روی همین ماشین که پاسخ‌ها را به ترتیب می‌دهد و درخواست‌ها را در seen می‌نویسد؛
    // سازنده Site خصوصی است و Current فقط با Select عوض می‌شود
    static Task ServeLocalSite(List<string> seen, params (int Code, string Body)[] answers)
    {
        // Binding to port 0 picks a free port. The probe is stopped right away so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/wp-json/dns/v1/app/";
        probe.Stop();
        // The only non-public Site constructor is invoked by reflection with an id of local and
        // loopback URLs. Current is then set through reflection instead of Select.
        var local = (Site)typeof(Site).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single()
            .Invoke(new object[] { "local", "local", "127.0.0.1", baseUrl, baseUrl + "dns-config.json" });
        typeof(SiteSelection).GetProperty(nameof(SiteSelection.Current))!.SetValue(null, local);

        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // The background task answers exactly one request per queued answer, in order. For each,
        // it records the method, path, Authorization header and body, then disposes the listener.
        return Task.Run(async () =>
        {
            using (listener)
                foreach (var (code, body) in answers)
                {
                    var ctx = await listener.GetContextAsync();
                    using (var reader = new StreamReader(ctx.Request.InputStream))
                        seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath} {ctx.Request.Headers["Authorization"]} {await reader.ReadToEndAsync()}");
                    ctx.Response.StatusCode = code;
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    ctx.Response.Close();
                }
        });
    }

    [Fact]
    public async Task DnsConfigLoader_takes_the_live_config_caches_it_and_falls_back_to_it_on_an_html_page()
    {
        // The first response is a valid config and the second an HTML page. The cache file is
        // named after the id local.
        var server = ServeLocalSite(new List<string>(),
            (200, "{\"server1Primary\":\"198.51.100.21\",\"server1Secondary\":\"198.51.100.22\",\"message\":\"پیام\"}"),
            (200, "<!doctype html><html>404</html>"));
        var cache = Path.Combine(Dir, "dns-config-cache-local.json");
        try
        {
            var (config, isLive) = await DnsConfigLoader.LoadAsync();
            Assert.True(isLive);
            Assert.Equal(("198.51.100.21", "198.51.100.22", "پیام"), (config.Server1Primary, config.Server1Secondary, config.Message));
            Assert.Null(DnsConfigLoader.LastError);

            (config, isLive) = await DnsConfigLoader.LoadAsync();
            Assert.False(isLive);
            Assert.Equal("198.51.100.21", config.Server1Primary);
            Assert.Contains("dns-config.json", DnsConfigLoader.LastError);
            // Awaiting the server confirms that both queued responses were actually requested.
            await server;
        }
        finally
        {
            File.Delete(cache);
        }
    }

    [Fact]
    public async Task AccountApi_reads_the_sites_snake_case_answers_and_its_error_shapes()
    {
        var seen = new List<string>();
        // Three queued answers serve the three calls below, in the same order.
        var server = ServeLocalSite(seen,
            (200, "{\"token\":\"t1\",\"username\":\"u1\",\"display_name\":\"نام\",\"has_subscription\":true,\"active\":true,\"remaining_days\":12,\"expires_at_shamsi\":\"1405/01/01\",\"ip\":\"198.51.100.9\"}"),
            (401, "{\"code\":\"rest_forbidden\",\"message\":\"نشست نامعتبر است\",\"data\":{\"status\":401}}"),
            (500, "<html>error</html>"));

        var login = await AccountApi.VerifyOtpAsync("c1", "123456");
        Assert.True(login.Success);
        Assert.Equal(("t1", "u1", "نام"), (login.Data!.Token, login.Data.Username, login.Data.DisplayName));
        Assert.True(login.Data.HasSubscription && login.Data.Active);
        // ExpiresAt is absent from the JSON, so it keeps its non-null empty default.
        Assert.Equal((12, "1405/01/01", "", "198.51.100.9"),
            (login.Data.RemainingDays, login.Data.ExpiresAtShamsi, login.Data.ExpiresAt, login.Data.Ip));

        var status = await AccountApi.GetStatusAsync("t1");
        // The 401 body's message field becomes the error text, and Unauthorized is set.
        Assert.Equal((false, true, "نشست نامعتبر است"), (status.Success, status.Unauthorized, status.Error));

        var ip = await AccountApi.RegisterIpAsync("t1", "198.51.100.9");
        Assert.False(ip.Success || ip.Unauthorized);
        // A 500 with an HTML body has no readable message, so the generic text containing the
        // status code is used.
        Assert.Contains("500", ip.Error);

        await server;
        // The verify call carries no Authorization header, which leaves a double space in its log
        // line. The GET has an empty body, which leaves a trailing space. Request bodies arrive in
        // snake_case.
        Assert.Equal(new[]
        {
            "POST /wp-json/dns/v1/app/otp/verify  {\"challenge_id\":\"c1\",\"code\":\"123456\"}",
            "GET /wp-json/dns/v1/app/status Bearer t1 ",
            "POST /wp-json/dns/v1/app/ip Bearer t1 {\"ip\":\"198.51.100.9\"}"
        }, seen);
    }
}
