using System.Text.Json;

namespace Obravik;

/// <summary>서버가 조립해 준 이 PC의 접속 정보(GET /ip/profile)를 앱이 쓰기 쉽게 풀어 놓은 것.</summary>
public sealed record ProfileInfo(
    bool Eligible,
    string Brand,
    string FixedIp,
    string ExpiresAt,
    string SubscriptionUrl,
    string Note,
    string Message,
    bool DeviceFull = false,
    string TakeoverDevice = "")
{
    /// <summary>이 기기의 접속 권한이 발급돼 URL을 받을 수 있는 상태인가.</summary>
    public bool Ready => Eligible && SubscriptionUrl.Length > 0;

    public string BrandName => Brand switch
    {
        "doolhana" or "tvpn" => "둘하나넷",
        "smartvpn" => "스마트 고정IP",
        _ => "한가람",
    };

    public string BrandMark => Brand switch
    {
        "doolhana" or "tvpn" => "D",
        "smartvpn" => "S",
        _ => "한",
    };

    public static ProfileInfo From(JsonElement j)
    {
        // Missing keys and non-string values both read as an empty string, never null.
        string S(string k) => j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
        // Only a JSON true counts; a string "true" or the number 1 reads as false.
        bool B(string k) => j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

        var brand = S("brand");
        // An empty or absent brand is stored as smartvpn, so BrandName never falls to the default
        // branch for such accounts.
        if (brand.Length == 0) brand = "smartvpn"; // 없는 계정은 고정 IP 상품으로 그린다

        // expires_at은 "2026-01-01T00:00:00+09:00" 꼴 — 날짜만 남긴다
        var exp = S("expires_at");
        // Keeps the first ten characters, e.g. "2026-01-01T00:00:00+09:00" becomes "2026-01-01";
        // shorter values pass unchanged.
        if (exp.Length > 10) exp = exp[..10];

        // subscription_urls(회선별 주소)에 PC용 주소가 있으면 그것을 쓴다.
        var sub = S("subscription_url");
        // A non-empty pc entry in subscription_urls overrides subscription_url; an empty or
        // non-string pc entry leaves it in place.
        if (j.TryGetProperty("subscription_urls", out var urls)
            && urls.ValueKind == JsonValueKind.Object
            && urls.TryGetProperty("pc", out var pcUrl)
            && pcUrl.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(pcUrl.GetString()))
        {
            sub = pcUrl.GetString()!;
        }

        return new ProfileInfo(
            B("eligible"),
            brand,
            S("assigned_ip"),
            exp,
            sub,
            S("note"),
            S("message"),
            B("device_full"),
            S("takeover_device"));
    }

    /// <summary>저장해 둔 프로필에서 구독 URL만 뽑는다. 읽지 못하면 빈 값.</summary>
    public static string UrlOf(string? json)
    {
        if (string.IsNullOrEmpty(json)) return "";
        // Any parse failure, including invalid JSON, yields an empty URL instead of throwing.
        try { using var doc = JsonDocument.Parse(json); return From(doc.RootElement).SubscriptionUrl; }
        catch { return ""; }
    }
}
