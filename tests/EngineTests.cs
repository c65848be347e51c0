using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Obravik.Tests;

/// <summary>App.Engine 을 bin 의 engine/sing-box.exe(stubs/sing-box.py)로 돌려요.</summary>
public sealed class EngineTests : IDisposable
{
    private static string ConfigPath => Path.Combine(Settings.Dir, "sing-box.json");
    private readonly BlockingCollection<(EngineState State, string Detail)> _events = new();

    public EngineTests() => App.Engine.StateChanged += OnState;

    public void Dispose()
    {
        App.Engine.Stop();
        App.Engine.StateChanged -= OnState;
    }

    private void OnState(EngineState s, string detail) => _events.Add((s, detail));

    private string WaitFor(EngineState state)
    {
        while (_events.TryTake(out var e, TimeSpan.FromSeconds(20)))
            if (e.State == state) return e.Detail;
        throw new TimeoutException($"{state} 이 오지 않았어요.");
    }

    private static void WriteConfig(string text)
    {
        Directory.CreateDirectory(Settings.Dir);
        File.WriteAllText(ConfigPath, text);
    }

    private static async Task FetchAsync()
    {
        var (_, info) = await ApiStub.EnterAsync(new ObravikApi());
        await App.Engine.FetchSubscriptionAsync(info.SubscriptionUrl);
    }

    [Fact]
    public async Task ConnectsListsPicksMeasuresAndStops()
    {
        using var stub = new ApiStub();
        await FetchAsync();
        Assert.True(App.Engine.HasSubscription);

        App.Engine.Start();
        Assert.Equal("", WaitFor(EngineState.Started));
        var entries = (await App.Engine.GetEntriesAsync())!.Items;
        Assert.Equal(new[] { "auto", "서울-1", "부산-1", "도쿄-1" }, entries.Select(i => i.Tag));
        Assert.Equal("자동 선택", entries[0].Name);
        Assert.Equal("auto", entries.Single(i => i.Selected).Tag);

        await App.Engine.SelectEntryAsync("부산-1");
        Assert.Equal("부산-1", (await App.Engine.GetEntriesAsync())!.Items.Single(i => i.Selected).Tag);

        await App.Engine.TestEntriesAsync();
        var measured = (await App.Engine.GetEntriesAsync())!.Items;
        Assert.True(measured.Single(i => i.Tag == "서울-1").Delay > 0);
        Assert.False(measured.Single(i => i.Tag == "서울-1").Dead);
        Assert.True(measured.Single(i => i.Tag == "도쿄-1").Dead);

        var controller = JsonNode.Parse(File.ReadAllText(ConfigPath))!["experimental"]!["clash_api"]!["external_controller"]!
            .GetValue<string>().Split(':');
        App.Engine.Stop();
        Assert.Equal(EngineState.Stopped, App.Engine.State);
        Assert.Null(await App.Engine.GetEntriesAsync());
        // 엔진 프로세스도 끝나 제어 주소가 더는 받지 않아요
        Assert.Throws<SocketException>(() => new TcpClient(controller[0], int.Parse(controller[1])));
    }

    [Fact]
    public async Task AnEngineThatEndsByItselfStopsWithAReason()
    {
        using var stub = new ApiStub();
        await FetchAsync();
        App.Engine.Start();
        WaitFor(EngineState.Started);

        Process.Start("pkill", ["-f", Path.Combine(AppContext.BaseDirectory, "engine", "sing-box.exe")]).WaitForExit();

        Assert.NotEqual("", WaitFor(EngineState.Stopped));
    }

    [Fact]
    public void StartWithoutSubscriptionStopsWithAReason()
    {
        App.Engine.RemoveSubscription();
        Assert.False(App.Engine.HasSubscription);

        App.Engine.Start();

        Assert.NotEqual("", WaitFor(EngineState.Stopped));
    }

    [Fact]
    public void AConfigTheEngineCantReadStopsWithItsLastLogLine()
    {
        WriteConfig("{");

        App.Engine.Start();

        Assert.Contains("FATAL", WaitFor(EngineState.Stopped));
    }

    [Fact]
    public void StopWhileStartingCancelsWithNoFailure()
    {
        WriteConfig("{");

        App.Engine.Start();
        App.Engine.Stop();

        Assert.Equal("", WaitFor(EngineState.Stopped));
        // 엔진이 FATAL 로 끝나도 취소된 시작은 더 알리지 않아요
        Assert.False(_events.TryTake(out _, TimeSpan.FromSeconds(2)));
    }
}
