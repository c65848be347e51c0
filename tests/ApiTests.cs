using System.Net;
using System.Net.Sockets;

namespace Obravik.Tests;

public class ApiTests
{
    [Fact]
    public async Task SignInGivesThisPcASeatAndItsSubscription()
    {
        using var stub = new ApiStub();
        var (_, info) = await ApiStub.EnterAsync(new ObravikApi());

        Assert.True(info.Ready);
        Assert.Equal("203.0.113.7", info.FixedIp);
        Assert.Equal("2099-12-31", info.ExpiresAt);
        Assert.Equal(200, await ApiStub.CheckAsync(info.SubscriptionUrl));
    }

    [Fact]
    public async Task WrongPasswordIs401WithTheCredentialMessage()
    {
        using var stub = new ApiStub();
        var e = await Assert.ThrowsAsync<ApiException>(() => new ObravikApi().LoginAsync("demo", "wrong"));

        Assert.Equal(401, e.Status);
        Assert.Equal("bad_credentials", e.Code);
        Assert.Equal("아이디 또는 비밀번호를 확인해 주세요.", e.Message);
    }

    [Fact]
    public async Task SecondDeviceTakesTheSeatOverAndTheFirstLosesIt()
    {
        using var stub = new ApiStub();
        var api = new ObravikApi();
        App.Settings.DeviceId = Guid.NewGuid().ToString();
        var (_, first) = await ApiStub.EnterAsync(api);
        App.Settings.DeviceId = Guid.NewGuid().ToString();
        var (token, second) = await ApiStub.EnterAsync(api);

        Assert.False(second.Ready);
        Assert.True(second.DeviceFull);
        Assert.Equal(Environment.MachineName, second.TakeoverDevice);

        var taken = ProfileInfo.From(await api.TakeoverAsync(token));
        Assert.True(taken.Ready);
        Assert.Equal(404, await ApiStub.CheckAsync(first.SubscriptionUrl));
        Assert.Equal(200, await ApiStub.CheckAsync(taken.SubscriptionUrl));
    }

    [Fact]
    public async Task ReleaseEndsTheSeat()
    {
        using var stub = new ApiStub();
        var api = new ObravikApi();
        var (token, info) = await ApiStub.EnterAsync(api);

        await api.ReleaseAsync(token);

        Assert.Equal(404, await ApiStub.CheckAsync(info.SubscriptionUrl));
    }

    [Fact]
    public async Task AnExpiredAccountIsNotEligibleAndLosesItsConfig()
    {
        using var stub = new ApiStub();
        var api = new ObravikApi();
        var (token, info) = await ApiStub.EnterAsync(api);
        File.WriteAllText(stub.DataPath,
            File.ReadAllText(stub.DataPath).Replace("2099-12-31T23:59:59+09:00", "2020-01-01T00:00:00+09:00"));

        var expired = ProfileInfo.From(await api.ProfileAsync(token));
        Assert.False(expired.Eligible);
        Assert.False(expired.Ready);
        Assert.Equal(410, await ApiStub.CheckAsync(info.SubscriptionUrl));

        // 서버가 준 오류 코드와 문구가 그대로 ApiException 에 실려요
        var e = await Assert.ThrowsAsync<ApiException>(() => api.EnableAsync(token));
        Assert.Equal(403, e.Status);
        Assert.Equal("not_eligible", e.Code);
        Assert.Equal("사용 기간이 끝나 접속 권한을 받을 수 없어요.", e.Message);
    }

    [Fact]
    public async Task NothingListeningIsStatusZero()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Environment.SetEnvironmentVariable("OBRAVIK_API", $"http://127.0.0.1:{port}/api/v1");
        try
        {
            var e = await Assert.ThrowsAsync<ApiException>(() => new ObravikApi().LoginAsync("demo", "demo1234"));
            Assert.Equal(0, e.Status);
            Assert.Equal("network", e.Code);
        }
        finally { Environment.SetEnvironmentVariable("OBRAVIK_API", null); }
    }
}
