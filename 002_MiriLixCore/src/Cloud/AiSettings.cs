using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MiriLix.Core.Bootstrap;

namespace MiriLix.Core.Cloud;

/// <summary>
/// How AI runs ("auto", "local", "openai" or "gemini") and the model ID each provider uses for
/// text planning, images, speech and video.
/// </summary>
public sealed record AiSettings(string Mode, string OpenAiText, string OpenAiImage, string OpenAiSpeech, string OpenAiVideo,
    string GeminiText, string GeminiImage, string GeminiSpeech, string GeminiVideo)
{
    public static readonly AiSettings Default = new("auto", "gpt-4.1-2025-04-14", "gpt-image-2.5-sunburst", "gpt-4o-mini-tts", "sora-2",
        "gemini-3.6-flash", "gemini-3.1-flash-image", "gemini-3.1-flash-tts-preview", "veo-3.1-generate-preview");

    /// <summary>Only the two cloud modes name a provider; "auto" never picks a paid cloud by itself.</summary>
    [JsonIgnore] public string? Provider => Mode is "openai" or "gemini" ? Mode : null;

    public string Model(string provider, string operation) => (provider, operation) switch
    {
        ("openai" or "gemini", _) when operation.StartsWith("image.", StringComparison.Ordinal) => provider == "openai" ? OpenAiImage : GeminiImage,
        ("openai", "script.plan") => OpenAiText, ("openai", "audio.tts") => OpenAiSpeech, ("openai", "video.i2v") => OpenAiVideo,
        ("gemini", "script.plan") => GeminiText, ("gemini", "audio.tts") => GeminiSpeech, ("gemini", "video.i2v") => GeminiVideo,
        ("openai" or "gemini", _) => throw new StudioException("ENGINE_UNAVAILABLE", "此雲端功能未提供可用介接。"),
        _ => throw new StudioException("PROVIDER_INVALID", "不支援的 AI 服務。")
    };

    /// <summary>
    /// Model IDs become URL path segments, so each must be one plain name: letters, digits, '.',
    /// '_' or '-', at most 120 characters, and never a moving "latest" alias.
    /// </summary>
    public void Validate()
    {
        if (Mode is not ("auto" or "local" or "openai" or "gemini"))
            throw new StudioException("AI_MODE_INVALID", "AI 模式必須是自動、本機、OpenAI 或 Gemini 之一。");
        foreach (var model in new[] { OpenAiText, OpenAiImage, OpenAiSpeech, OpenAiVideo, GeminiText, GeminiImage, GeminiSpeech, GeminiVideo })
            if (model is null || !Regex.IsMatch(model, "^[A-Za-z0-9][A-Za-z0-9._-]{0,119}$") ||
                model.Contains("latest", StringComparison.OrdinalIgnoreCase))
                throw new StudioException("MODEL_INVALID", "模型 ID 不合法：須填明確版本名稱，不能留空、使用 latest 或網址。");
    }

    public static string RecommendedMode(bool gpuDetected) => gpuDetected ? "local" : "openai";
}

/// <summary>Keeps AiSettings as ai-settings.json in the given directory.</summary>
public sealed class AiSettingsStore(string directory)
{
    private string SettingsPath => Path.Combine(directory, "ai-settings.json");

    /// <summary>
    /// A missing file gives the defaults (mode "auto"). A file that cannot be read back as valid
    /// settings is reported rather than silently replaced.
    /// </summary>
    public AiSettings Load()
    {
        if (!File.Exists(SettingsPath)) return AiSettings.Default;
        try
        {
            var settings = JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(SettingsPath)) ?? throw new JsonException();
            settings.Validate();
            return settings;
        }
        catch (Exception error) when (error is JsonException or StudioException or NotSupportedException)
        { throw new StudioException("AI_SETTINGS_INVALID", "AI 設定檔無效；請到 AI 設定重新選擇並儲存。"); }
    }

    public void Save(AiSettings settings)
    {
        settings.Validate();
        BootstrapService.AtomicWrite(SettingsPath, JsonSerializer.Serialize(settings));
    }
}

/// <summary>
/// Secret store for provider API keys ("openai", "gemini"). On Windows it is the Credential
/// Manager; keys are never kept in the settings file.
/// </summary>
public interface ICloudKeys
{
    bool Has(string provider);
    string? Read(string provider);
    void Save(string provider, string key);
    void Delete(string provider);
}

/// <summary>One row of the feature table: what the cloud offers and the non-AI fallback.</summary>
public sealed record AiAlternative(string Feature, string Cloud, string Alternative);
