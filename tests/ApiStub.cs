using System.Diagnostics;
using System.Net.Http;

namespace Obravik.Tests;

/// <summary>stubs/api_server.py 를 데이터 파일 사본으로 띄우고 OBRAVIK_API 를 그쪽으로 돌려요.</summary>
public sealed class ApiStub : IDisposable
{
    private readonly Process _process;
    public string DataPath { get; }

    public ApiStub()
    {
        var stubs = Path.Combine(AppContext.BaseDirectory, "stubs");
        DataPath = Path.Combine(Directory.CreateTempSubdirectory("obravik-api-").FullName, "api_data.json");
        File.Copy(Path.Combine(stubs, "api_data.json"), DataPath);
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(stubs, "api_server.py"), "--port", "0", "--data", DataPath })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("OBRAVIK_API", _process.StandardOutput.ReadLine());
    }

    /// <summary>LoginWindow 처럼: 로그인, 접속 정보, 쓸 수 있는데 주소가 없으면 발급받고 다시 받기.</summary>
    public static async Task<(string Token, ProfileInfo Info)> EnterAsync(ObravikApi api)
    {
        var token = await api.LoginAsync("demo", "demo1234");
        var info = ProfileInfo.From(await api.ProfileAsync(token));
        if (info.Eligible && info.SubscriptionUrl.Length == 0)
        {
            try { await api.EnableAsync(token); } catch { }
            info = ProfileInfo.From(await api.ProfileAsync(token));
        }
        return (token, info);
    }

    /// <summary>MainWindow 의 자리 확인과 같은 요청의 HTTP 상태.</summary>
    public static async Task<int> CheckAsync(string subscriptionUrl)
    {
        using var http = new HttpClient();
        using var resp = await http.GetAsync(subscriptionUrl + "?check=1");
        return (int)resp.StatusCode;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Environment.SetEnvironmentVariable("OBRAVIK_API", null);
    }
}
