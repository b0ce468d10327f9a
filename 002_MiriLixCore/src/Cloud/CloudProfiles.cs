/*
 * Turns cloud profile ids shaped "cloud:provider:operation" into engine capabilities, input forms
 * and request validation. Parse checks an id against each provider's operation list. Form builds a
 * fresh JSON parameter schema plus image input roles from the id. Validate rebuilds that form from
 * the request's ProfileId, widens it for optional script.plan fields, and then checks parameter
 * keys, types, enums, ranges, input roles and counts against it. Alternatives holds static rows of
 * feature, cloud option and fallback text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiriLix.Core.Cloud;

public static class CloudProfiles
{
    /// <summary>
    /// Caps the compose input roles that Form creates (reference_1 to reference_9) and the compose
    /// input count that Validate accepts.
    /// </summary>
    public const int MaxComposeReferences = 9;

    /// <summary>
    /// Roles are 1-based to match the loops in Form, so index 1 gives "reference_1".
    /// </summary>
    public static string ReferenceRole(int index) => "reference_" + index;
    /// <summary>
    /// For these operations, Validate skips the final rule that the number of inputs equals the
    /// form's role count, so fewer images may be attached; compose still requires at least one.
    /// </summary>
    public static bool OptionalInputs(string operation) => operation is "image.compose" or "script.plan";

    public static bool IsCloud(string id) => id.StartsWith("cloud:", StringComparison.Ordinal);
    /// <summary>
    /// The id must split into exactly three colon parts, so "cloud:gemini:image.inpaint" fails
    /// because Gemini's list lacks inpaint. An operation containing a colon adds a fourth part and
    /// also fails; every failure throws ENGINE_UNAVAILABLE.
    /// </summary>
    public static (string Provider, string Operation) Parse(string id)
    {
        var p = id.Split(':');
        if (p.Length != 3 || p[0] != "cloud" || p[1] is not ("openai" or "gemini") || !Operations(p[1]).Contains(p[2]))
            throw new StudioException("ENGINE_UNAVAILABLE", "此雲端功能未提供可用介接。");
        return (p[1], p[2]);
    }
    /// <summary>
    /// OpenAI has seven operations and Gemini six, differing only by image.inpaint. Any provider
    /// other than "openai" gets the Gemini list, and Parse is what limits names to the two
    /// providers.
    /// </summary>
    private static string[] Operations(string provider) => provider == "openai"
        ? new[] { "script.plan", "image.generate", "image.reference", "image.compose", "image.inpaint", "audio.tts", "video.i2v" }
        : ["script.plan", "image.generate", "image.reference", "image.compose", "audio.tts", "video.i2v"];

    /// <summary>
    /// Returns an empty list when no provider is set. Otherwise it returns one capability per
    /// operation of that provider, enabled only when a key is saved for it, with a note that
    /// depends on whether the key is present.
    /// </summary>
    public static IReadOnlyList<Engines.EngineCapability> Capabilities(AiSettings settings, ICloudKeys keys)
    {
        var provider = settings.Provider; if (provider is null) return [];
        return Operations(provider).Select(op => new Engines.EngineCapability("cloud:" + provider + ":" + op,
            $"{(provider == "openai" ? "OpenAI" : "Gemini")} · {Label(op)} · {settings.Model(provider, op)}（雲端／未實測）", op,
            keys.Has(provider), keys.Has(provider) ? "需逐次同意上傳與費用；帳戶權限與真實生成尚未驗收。" : "請先保存 API key。")).ToArray();
    }

    /// <summary>
    /// An unknown operation is shown as its own raw string.
    /// </summary>
    public static string Label(string operation) => operation switch
    {
        "script.plan" => "劇本拆鏡", "image.generate" => "生圖", "image.reference" => "參考圖編輯", "image.compose" => "帶角色定妝圖生圖",
        "image.inpaint" => "遮罩重繪", "audio.tts" => "中文配音", "video.i2v" => "圖片轉影片", _ => operation
    };

    /// <summary>
    /// Parse runs first, so an invalid id throws before any schema is built. The prompt parameter's
    /// name depends on the operation; script.plan allows 100000 characters and the others 4000.
    /// </summary>
    public static Engines.EngineForm Form(string id)
    {
        var (provider, operation) = Parse(id);
        var parameters = new JsonObject();
        var inputs = new Dictionary<string, string>();
        string prompt = operation switch
        {
            "script.plan" => "script",
            "audio.tts" => "text",
            _ => "prompt"
        };
        parameters[prompt] = new JsonObject { ["type"] = "string", ["max_length"] = operation == "script.plan" ? 100000 : 4000 };
        if (operation == "audio.tts")
        {
            // The default is the first voice in each provider's list.
            parameters["voice"] = new JsonObject
            {
                ["type"] = "string", ["label"] = "AI 合成聲線（不沿用本機聲音複製）",
                ["enum"] = provider == "openai" ? new JsonArray("coral", "alloy", "nova", "onyx")
                    : new JsonArray("Kore", "Puck", "Aoede", "Charon"),
                ["default"] = provider == "openai" ? "coral" : "Kore"
            };
        }
        // Inpaint adds a mask role on top of this image role, so it needs two inputs while
        // reference and i2v need one.
        if (operation is "image.reference" or "image.inpaint" or "video.i2v") inputs["image"] = "image";
        if (operation == "image.inpaint") inputs["mask"] = "image";
        if (operation == "image.compose")
        {
            for (var i = 1; i <= MaxComposeReferences; i++) inputs[ReferenceRole(i)] = "image";
            parameters["reference_legend"] = new JsonObject { ["type"] = "string", ["label"] = "參考圖說明（每行對應一張附圖）", ["max_length"] = 20000 };
        }
        if (operation == "script.plan")
        {
            // script.plan exposes PlanMaterials.Max optional image roles but no legend here;
            // Validate adds the legend only when it is needed.
            for (var i = 1; i <= PlanMaterials.Max; i++) inputs[ReferenceRole(i)] = "image";
        }
        if (operation == "video.i2v")
        {
            // The default of 8 appears in both providers' enums, so it always passes the enum
            // check.
            parameters["seconds"] = new JsonObject
            {
                ["type"] = "integer",
                ["enum"] = provider == "openai" ? new JsonArray(4, 8, 12) : new JsonArray(4, 6, 8),
                ["default"] = 8
            };
            parameters["aspect"] = new JsonObject
            {
                ["type"] = "string", ["enum"] = new JsonArray("9:16", "16:9"), ["default"] = "9:16"
            };
        }
        // New objects are built on every call, so the keys Validate adds to a form do not affect
        // any later call.
        return new(parameters, inputs);
    }
    /// <summary>
    /// Splits on '\n', trims each line and drops blank ones, so "a\n\n b \n" gives ["a", "b"]. A
    /// missing legend gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ComposeLegend(JsonObject parameters) =>
        (parameters["reference_legend"]?.GetValue<string>() ?? "")
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    internal static void Validate(Engines.GenerationRequest request)
    {
        var form = Form(request.ProfileId);
        var operation = Parse(request.ProfileId).Operation;
        if (operation == "image.compose")
        {
            // Compose needs between 1 and 9 inputs, and these count checks run before the
            // parameter checks.
            if (request.Inputs.Count == 0)
                throw new StudioException("COMPOSE_REFERENCE_REQUIRED", "帶定妝圖生圖至少需要一張已核可的角色定妝圖或場景圖。");
            if (request.Inputs.Count > MaxComposeReferences)
                throw new StudioException("COMPOSE_REFERENCE_LIMIT", $"單次最多帶入 {MaxComposeReferences} 張參考圖。請減少這一鏡的角色，或把鏡頭拆成兩鏡。");
        }
        if (operation == "script.plan")
        {
            if (request.Inputs.Count > PlanMaterials.Max)
                throw new StudioException("INPUT_INVALID", $"自動準備最多帶入 {PlanMaterials.Max} 張參考圖。");
            // Optional script.plan fields join the form only when the request sends them, so they
            // pass the exact key match below without being required.
            if (request.Parameters.ContainsKey("prepare"))
                form.Parameters["prepare"] = new JsonObject { ["type"] = "boolean" };
            if (request.Parameters.ContainsKey("creative_context"))
                form.Parameters["creative_context"] = new JsonObject { ["type"] = "string", ["max_length"] = 100000 };
            if (request.Parameters.ContainsKey("target_duration_ms"))
                form.Parameters["target_duration_ms"] = new JsonObject { ["type"] = "integer", ["minimum"] = FilmPackaging.MinContentDurationMs, ["maximum"] = CreativePreparation.MaxTargetDurationMs };
            // The legend is added whenever images are attached, so images sent without a legend
            // fail the key-count match below.
            if (request.Inputs.Count > 0 || request.Parameters.ContainsKey("reference_legend"))
                form.Parameters["reference_legend"] = new JsonObject { ["type"] = "string", ["label"] = "參考圖用途（每行對應一張附圖）", ["max_length"] = 2000 };
        }
        // Equal counts plus no unknown key means the request carries exactly the form's keys, so
        // each base field is required; for example, compose needs both prompt and
        // reference_legend.
        if (request.Parameters.Count != form.Parameters.Count ||
            request.Parameters.Any(p => !form.Parameters.ContainsKey(p.Key)))
            throw new StudioException("INPUT_INVALID", "雲端參數不符。");
        foreach (var (key, schema) in form.Parameters)
        {
            // The key exists because of the match above; a JSON null or object is not a JsonValue
            // and is rejected.
            var value = request.Parameters[key];
            // A string must be non-blank and within max_length. Fields without max_length, such as
            // voice or aspect, fall back to 100 characters. An integer must fit in an int.
            if (value is not JsonValue jsonValue || schema["type"]!.ToString() switch
            {
                "boolean" => !jsonValue.TryGetValue<bool>(out _),
                "integer" => !jsonValue.TryGetValue<int>(out _),
                _ => !jsonValue.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text) || text.Length > (schema["max_length"]?.GetValue<int>() ?? 100)
            })
                throw new StudioException("INPUT_INVALID", "請檢查雲端欄位：" + key);
            // JsonNode has reference equality, so structural JSON enum membership is needed for string settings.
            if ((schema["enum"] as JsonArray)?.Any(candidate => JsonNode.DeepEquals(candidate, value)) == false)
                throw new StudioException("INPUT_INVALID", "不支援的雲端選項。");
            // When no bounds are given the full int range is allowed, so only target_duration_ms
            // is range-checked in practice.
            if (schema["type"]!.ToString() == "integer")
            {
                var number = jsonValue.GetValue<int>();
                if (number < (schema["minimum"]?.GetValue<int>() ?? int.MinValue) || number > (schema["maximum"]?.GetValue<int>() ?? int.MaxValue))
                    throw new StudioException("INPUT_INVALID", "數值超出允許範圍：" + key);
            }
        }
        // Input roles must be unique and each must be one of the form's roles.
        if (request.Inputs.Select(i => i.Role).Distinct().Count() != request.Inputs.Count ||
            request.Inputs.Any(i => !form.Inputs.ContainsKey(i.Role)))
            throw new StudioException("INPUT_INVALID", "請選擇此功能需要的核可素材。");
        // Three compose images need exactly three non-blank legend lines.
        if (operation == "image.compose" && ComposeLegend(request.Parameters).Count != request.Inputs.Count)
            throw new StudioException("INPUT_INVALID", "參考圖說明的行數必須與附上的參考圖數量相同。");
        // Only run for its checks; the result is not used, and anything it throws propagates.
        if (operation == "script.plan")
            PlanMaterials.FromRequest(request);
        // The remaining operations need exactly the form's roles: 2 for inpaint, 1 for reference
        // and i2v, and 0 for generate and tts.
        if (!OptionalInputs(operation) && request.Inputs.Count != form.Inputs.Count)
            throw new StudioException("INPUT_INVALID", "請選擇此功能需要的核可素材。");
    }

    /// <summary>
    /// Eight rows, each listing a feature, its cloud option, and a local or manual fallback.
    /// </summary>
    public static readonly IReadOnlyList<AiAlternative> Alternatives =
    [
        new("劇本／拆鏡", "OpenAI / Gemini 文字模型", "手動編輯或匯入分鏡"),
        new("角色、場景、分鏡生圖", "OpenAI / Gemini 圖片模型", "匯入圖片；LoRA 不可搬到雲端，改用參考圖與描述"),
        new("參考圖／局部修改", "OpenAI 圖片編輯；Gemini 參考圖編輯", "Gemini 無精準遮罩契約，改用文字指示或外部修圖後匯入"),
        new("圖片轉短片", "OpenAI Sora / Gemini Veo（權限與人物限制依服務）", "匯入短片或使用靜圖動態；後者不是 AI 影片"),
        new("中文配音", "OpenAI / Gemini TTS 預設聲線（AI 合成聲音）", "錄音／匯入音檔；本機自訂聲線不自動轉換或複製"),
        new("指定音檔精準對嘴", "兩家目前未接入可等效替代的 adapter", "旁白搭配畫面／匯入已對嘴影片；不等同指定台詞對嘴"),
        new("S2V／動作參考／AI 插幀／超解析／降噪／LoRA 訓練", "本版 unavailable，不能宣稱 API key 解鎖", "匯入外部成果；一般縮放與幀率轉換由 FFmpeg CPU 執行"),
        new("字幕、片頭尾、剪輯、輸出", "不需要雲端 AI，也不需要 NVIDIA GPU", "本機 FFmpeg CPU；字幕沿用台詞及時間設定，不是語音辨識")
    ];
}
