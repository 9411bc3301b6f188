using System;
using System.IO;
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
        SiteSelection.Select(Site.Welviro);
        var store = Path.Combine(Dir, "selected-site.json");
        var saved = File.ReadAllText(store);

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
            Assert.Same(DnsConfigLoader.DefaultConfig, (await DnsConfigLoader.LoadAsync()).Config);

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

        var result = await AccountApi.RequestOtpAsync("09121234567");

        Assert.False(result.Success);
        Assert.Contains("+", result.Error);
        Assert.DoesNotContain("برقرار نشد", result.Error);
    }

    [Fact]
    public async Task AccountApi_unreachable_site_ends_in_an_error_result()
    {
        SiteSelection.Select(Site.Quavator);

        var result = await AccountApi.RequestOtpAsync("09121234567");

        Assert.False(result.Success);
        Assert.False(result.Unauthorized);
        Assert.Contains("برقرار نشد", result.Error);
    }
}
