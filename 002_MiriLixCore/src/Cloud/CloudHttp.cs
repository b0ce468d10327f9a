using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiriLix.Core.Cloud;

/// <summary>
/// One provider reply as saved to response.json: the JSON receipt, plus raw bytes and their
/// extension for endpoints that answer with media instead of JSON (OpenAI speech).
/// </summary>
public sealed record CloudResponse(JsonObject Receipt, byte[]? Bytes = null, string? Extension = null);

/// <summary>
/// HTTPS client bound to one provider's API host. The key is attached per request and only to
/// that host, so neither a receipt URL nor a redirect can carry it elsewhere.
/// </summary>
internal sealed class CloudHttp : IDisposable
{
    private const int JsonLimit = 96 * 1024 * 1024;
    private const int DownloadLimit = 512 * 1024 * 1024;
    private readonly HttpClient client;
    private readonly string provider;
    private readonly string key;
    private readonly Uri host;

    internal CloudHttp(string provider, string key, HttpMessageHandler? handler)
    {
        host = provider switch
        {
            "openai" => new Uri("https://api.openai.com/"),
            "gemini" => new Uri("https://generativelanguage.googleapis.com/"),
            _ => throw new StudioException("PROVIDER_INVALID", "不支援的 AI 服務。")
        };
        if (string.IsNullOrWhiteSpace(key)) throw new StudioException("CLOUD_KEY_REQUIRED", "請先保存 API key。");
        this.provider = provider; this.key = key;
        // Redirects are never followed automatically: the handler would resend the key header to
        // whatever host the redirect names. Long image, plan and speech calls get ten minutes.
        client = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
    }

    internal static HttpContent JsonContent(JsonNode body) =>
        new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

    internal async Task<JsonObject> JsonAsync(HttpMethod method, string path, JsonObject? body, CancellationToken token)
    {
        var bytes = await SendAsync(method, path, body is null ? null : JsonContent(body), token, JsonLimit);
        try { return JsonNode.Parse(bytes) as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { throw new StudioException("OUTPUT_INVALID", "雲端回應不是有效的 JSON 物件。"); }
    }

    /// <summary>
    /// Returns the raw body of a 2xx reply. Any other status becomes CLOUD_HTTP_&lt;status&gt;; the
    /// provider's error text is not passed on.
    /// </summary>
    internal async Task<byte[]> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken token, int limit)
    {
        using var response = await RawAsync(method, Resolve(path), content, token);
        if (!response.IsSuccessStatusCode) throw Status((int)response.StatusCode);
        return await ReadAsync(response, limit, token);
    }

    /// <summary>
    /// Fetches media by provider path or by an absolute URL on the provider host. Up to five HTTPS
    /// redirects are followed by hand; the key goes only to the provider host.
    /// </summary>
    internal async Task<byte[]> DownloadAsync(string pathOrUrl, CancellationToken token)
    {
        var url = Resolve(pathOrUrl);
        try
        {
            for (var hop = 0; hop <= 5 && url.Scheme == Uri.UriSchemeHttps; hop++)
            {
                using var response = await RawAsync(HttpMethod.Get, url, null, token);
                if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
                { url = new Uri(url, location.OriginalString); continue; }
                if (!response.IsSuccessStatusCode) break;
                var bytes = await ReadAsync(response, DownloadLimit, token);
                if (bytes.Length > 0) return bytes;
                break;
            }
        }
        catch (Exception error) when (error is HttpRequestException or IOException ||
                                      error is OperationCanceledException && !token.IsCancellationRequested) { }
        throw new StudioException("CLOUD_DOWNLOAD_FAILED", "雲端媒體下載失敗；生成可能已完成，請到任務紀錄用「繼續／查詢任務」重新取回。");
    }

    private bool Own(Uri url) => url.Scheme == Uri.UriSchemeHttps && url.IsDefaultPort && url.UserInfo.Length == 0 &&
                                 string.Equals(url.IdnHost, host.IdnHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "/..." is a path on the provider host (checked first: on Unix such a string also parses as
    /// an absolute file URI). An absolute URL must be HTTPS on the provider host itself.
    /// </summary>
    private Uri Resolve(string path)
    {
        if (path.StartsWith('/') && !path.StartsWith("//")) return new Uri(host, new Uri(path, UriKind.Relative));
        if (Uri.TryCreate(path, UriKind.Absolute, out var url) && Own(url)) return url;
        throw new StudioException("CLOUD_URL_REJECTED", "雲端下載位置不在核可網域；為保護 API key 已拒絕連線。");
    }

    private async Task<HttpResponseMessage> RawAsync(HttpMethod method, Uri url, HttpContent? content, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        if (Own(url))
        {
            if (provider == "openai") request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            else request.Headers.Add("x-goog-api-key", key);
        }
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
    }

    private static async Task<byte[]> ReadAsync(HttpResponseMessage response, int limit, CancellationToken token)
    {
        if (response.Content.Headers.ContentLength > limit) throw Limit();
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream(); var buffer = new byte[81920]; int count;
        // Checked before writing, so the buffer never grows past limit bytes.
        while ((count = await stream.ReadAsync(buffer, token)) > 0)
        { if (output.Length + count > limit) throw Limit(); output.Write(buffer, 0, count); }
        return output.ToArray();
    }

    private static StudioException Limit() => new("CLOUD_OUTPUT_LIMIT", "雲端回應超過大小上限。");

    private static StudioException Status(int status) => new("CLOUD_HTTP_" + status, status switch
    {
        401 => "雲端服務拒絕此 API key（HTTP 401）；請到 AI 設定確認或更換 key。",
        403 => "帳戶沒有此模型或功能的權限（HTTP 403）；請到服務控制台確認。",
        404 => "雲端服務找不到此模型或資源（HTTP 404）；請確認模型名稱與帳戶權限。",
        429 => "雲端服務暫時限制請求或額度不足（HTTP 429）；請稍後再試或確認帳戶額度。",
        400 or 422 => $"雲端服務拒絕這次請求內容（HTTP {status}）；請檢查輸入與模型設定。",
        _ => $"雲端服務回應 HTTP {status}；工作可能已提交，請到任務紀錄查詢，不要重新送出。"
    });

    public void Dispose() => client.Dispose();
}
