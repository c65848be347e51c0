/*
 * Wraps the server's JSON API and turns every failure into an ApiException. Each public call goes
 * through SendAsync, which adds a bearer token when one is given, plus device headers and a JSON
 * body when present, over one shared HttpClient. A successful response comes back as a detached
 * JsonElement. An error status is mapped to a code and a readable message, and a transport failure
 * becomes status 0.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Obravik;

/// <summary>서버 API가 돌려준 실패. Status는 HTTP 상태, 0이면 응답 자리에 닿지 못한 것.</summary>
public sealed class ApiException : Exception
{
    public int Status { get; }
    public string Code { get; }
    public ApiException(string code, string message, int status) : base(message)
    {
        Code = code;
        Status = status;
    }
}

/// <summary>서버 API. 성공 응답은 JSON 본문을 그대로 돌려준다.</summary>
public sealed class ObravikApi
{
    /// <summary>서버 주소. 환경 변수 OBRAVIK_API 가 있으면 그 주소를 써요.</summary>
    public static string Base => Environment.GetEnvironmentVariable("OBRAVIK_API") ?? "https://obravik.example/api/v1";
    /// <summary>
    /// Every call shares this one client, so the 20-second limit applies to each request, and a
    /// timeout ends up as the "network" failure below.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public ObravikApi()
    {
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Obravik-Windows/1.0.2");
    }

    /// <summary>아이디·비밀번호로 세션 토큰을 받는다.</summary>
    public async Task<string> LoginAsync(string memberId, string password)
    {
        var body = JsonSerializer.Serialize(new { member_id = memberId, password });
        var data = await SendAsync(HttpMethod.Post, "/sessions", null, body);
        // GetProperty throws KeyNotFoundException, not ApiException, when "token" is absent. This
        // fallback only covers a JSON null token.
        return data.GetProperty("token").GetString()
               ?? throw new ApiException("bad_token", "로그인 응답이 이상해요. 잠시 후 다시 시도해 주세요.", 0);
    }

    /// <summary>현재 접속 정보(eligible·subscription_url·만료일). 돌아온 JSON 전체를 주니 프로필로 저장해도 돼요.</summary>
    public Task<JsonElement> ProfileAsync(string token)
        => SendAsync(HttpMethod.Get, "/ip/profile", token, null);

    /// <summary>접속 권한 발급.</summary>
    public Task<JsonElement> EnableAsync(string token)
        => SendAsync(HttpMethod.Post, "/ip/activate", token, "{}");

    /// <summary>다른 기기에서 쓰던 자리를 이 기기로 가져온다.</summary>
    public Task<JsonElement> TakeoverAsync(string token)
        => SendAsync(HttpMethod.Post, "/ip/device/takeover", token, "{}");

    /// <summary>이 기기의 자리를 반납한다.</summary>
    public Task<JsonElement> ReleaseAsync(string token)
        => SendAsync(HttpMethod.Delete, "/ip/device", token, null);

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, string? token, string? body)
    {
        // Base is read on every request. For example, "/sessions" becomes the configured root
        // followed by "/sessions".
        using var req = new HttpRequestMessage(method, Base + path);
        if (token != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.TryAddWithoutValidation("X-Obravik-Device", App.Settings.EnsureDeviceId());
        req.Headers.TryAddWithoutValidation("X-Obravik-Device-Kind", "pc");
        req.Headers.TryAddWithoutValidation("X-Obravik-Device-Name",
            Uri.EscapeDataString(Environment.MachineName));
        if (body != null)
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req);
        }
        catch (Exception e)
        {
            // This also catches timeouts and cancellations, so callers see status 0 with only the
            // exception type name.
            throw new ApiException("network", $"서버에 연결하지 못했어요. 인터넷 연결을 확인해 주세요. ({e.GetType().Name})", 0);
        }

        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync();
            // Clone detaches the element from its JsonDocument. An empty success body, such as a
            // 204, becomes an empty object.
            if (resp.IsSuccessStatusCode)
                return text.Trim().Length == 0
                    ? JsonDocument.Parse("{}").RootElement.Clone()
                    : JsonDocument.Parse(text).RootElement.Clone();

            // 실패 응답 { "error": { "code": "...", "message": "..." } }
            var code = $"http_{(int)resp.StatusCode}";
            string? message = null;
            try
            {
                // A non-JSON body or a missing "error" object lands in the catch. For example, a
                // 502 HTML page yields code "http_502" and the generic message.
                var err = JsonDocument.Parse(text).RootElement.GetProperty("error");
                if (err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                    code = c.GetString() ?? code;
                if (err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    message = m.GetString();
            }
            catch { /* 본문이 우리 모양이 아니에요 */ }

            // Every 401 gets this credential message, even on profile calls made with a saved
            // token. Callers can tell that case apart by Status 401.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                message = "아이디 또는 비밀번호를 확인해 주세요.";

            throw new ApiException(code,
                string.IsNullOrWhiteSpace(message) ? "서버가 응답하지 않아요. 잠시 후 다시 시도해 주세요." : message,
                (int)resp.StatusCode);
        }
    }
}
