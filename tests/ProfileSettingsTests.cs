using System.Text.Json;

namespace Obravik.Tests;

public class ProfileSettingsTests
{
    [Fact]
    public void FromReadsTheProfileByItsRules()
    {
        var info = ProfileInfo.From(JsonDocument.Parse("""
            {"eligible": "true", "device_full": 1, "expires_at": "2026-01-01T00:00:00+09:00",
             "subscription_url": "http://127.0.0.1/sub/all", "subscription_urls": {"pc": "http://127.0.0.1/sub/pc"}}
            """).RootElement);

        Assert.False(info.Eligible);    // JSON true 만 참이에요
        Assert.False(info.DeviceFull);
        Assert.Equal("smartvpn", info.Brand);
        Assert.Equal("스마트 고정IP", info.BrandName);
        Assert.Equal("2026-01-01", info.ExpiresAt);
        Assert.Equal("http://127.0.0.1/sub/pc", info.SubscriptionUrl);
        Assert.Equal("", info.Note);
    }

    [Fact]
    public void UrlOfFallsBackAndNeverThrows()
    {
        Assert.Equal("http://127.0.0.1/sub/all",
            ProfileInfo.UrlOf("""{"subscription_url": "http://127.0.0.1/sub/all", "subscription_urls": {"pc": ""}}"""));
        Assert.Equal("", ProfileInfo.UrlOf("{not json"));
        Assert.Equal("", ProfileInfo.UrlOf(null));
    }

    [Fact]
    public void DeviceIdIsMadeOnceAndKept()
    {
        var id = new Settings().EnsureDeviceId();

        Assert.True(id.Length >= 16);
        Assert.Equal(id, Settings.Load().EnsureDeviceId());
    }

    [Fact]
    public void ClearSessionKeepsDeviceMemberAndPreferences()
    {
        var s = new Settings { MemberId = "demo", TokenProtected = "x", ProfileJson = "{}", ConnectOnStart = true, CloseToTray = false };
        var id = s.EnsureDeviceId();

        s.ClearSession();

        var loaded = Settings.Load();
        Assert.False(loaded.LoggedIn);
        Assert.Null(loaded.ProfileJson);
        Assert.Equal(("demo", id, true, false), (loaded.MemberId, loaded.DeviceId, loaded.ConnectOnStart, loaded.CloseToTray));
    }
}
