/*
 * Checks whether the saved Gemini key can read one model's metadata through a GET on the models
 * endpoint, without sending content or generating anything. It validates the model name, requires
 * a stored key, checks the response shape, and maps every failure to a StudioException code.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace MiriLix.Core.Cloud;

public sealed class GeminiDiagnostics(ICloudKeys keys)
{
    /// <summary>
    /// Internal and settable so the HTTP client can be swapped; by default it builds a CloudHttp
    /// from the provider and key.
    /// </summary>
    internal Func<string, string, CloudHttp> HttpFactory { get; set; } = (provider, key) => new CloudHttp(provider, key, null);

    public async Task<string> CheckTextModelAsync(string model, CancellationToken token)
    {
        // The given model fills one slot of otherwise fixed settings, so Validate checks it before
        // any network call.
        new AiSettings("auto", "gpt-4.1-2025-04-14", "gpt-image-2.5-sunburst", "gpt-4o-mini-tts", "sora-2", model, "gemini-3.1-flash-image", "gemini-3.1-flash-tts-preview", "veo-3.1-generate-preview").Validate();
        if (!keys.Has("gemini"))
            throw new StudioException("CLOUD_KEY_REQUIRED", "請先儲存 Gemini API key，再執行檢查。");
        // StudioExceptions pass through unchanged, cancellation or timeout becomes
        // CLOUD_CHECK_CANCELLED, and any other error becomes CLOUD_CHECK_FAILED.
        try
        {
            using var http = HttpFactory("gemini", keys.Read("gemini")!);
            var response = await http.JsonAsync(HttpMethod.Get, "/v1beta/models/" + model, null, token);
            // Success requires a string "name" field beginning with "models/".
            if (response["name"] is not JsonValue value ||
                !value.TryGetValue<string>(out var actual) ||
                !actual.StartsWith("models/", StringComparison.Ordinal))
                throw new StudioException("OUTPUT_INVALID", "Gemini 模型查詢回應格式無效；未確認模型可用。");
            // Models starting with "gemini-2.5" get a different appended note than all other
            // models.
            var note = model.StartsWith("gemini-2.5", StringComparison.Ordinal)
                ? "gemini-2.5 系列對許多新 AI Studio 金鑰在生成時仍會 HTTP 404；拆鏡請改用 gemini-3.6-flash 或 gemini-3.5-flash 並儲存執行方式與模型。"
                : "這不代表生成 API 權限、配額或計費已通過。";
            return "模型查詢成功：已儲存的 Gemini key 可讀取此模型資料。未傳送劇本或素材、未執行生成。" + note;
        }
        catch (StudioException) { throw; }
        catch (OperationCanceledException)
        { throw new StudioException("CLOUD_CHECK_CANCELLED", "模型查詢已取消或逾時；未執行生成，可稍後重新檢查。"); }
        catch (Exception) { throw new StudioException("CLOUD_CHECK_FAILED", "模型查詢未完成；請檢查網路連線。未執行生成，未確認 key 或模型是否可用。"); }
    }
}
