using System.Text.Json.Nodes;

namespace MiriLix.Core.Engines;

/// <summary>
/// Drives one owned ComfyUI server through its HTTP API: compile the profile's workflow, queue it
/// under this session, poll its history entry, then download the declared outputs.
/// </summary>
internal sealed class ComfyEngine(EngineHttp http)
{
    /// <summary>
    /// Checks the server version against the profile, then compiles the workflow template with the
    /// request parameters and the staged input file names against the server's node list.
    /// </summary>
    internal async Task<JsonObject> PrepareAsync(VerifiedEngineProfile profile, JsonObject parameters,
        IReadOnlyDictionary<string, string> inputNames, CancellationToken token)
    {
        var stats = await http.JsonAsync(HttpMethod.Get, "/system_stats", null, token);
        if (stats["system"]?["comfyui_version"]?.ToString() != profile.Definition.RuntimeVersion)
            throw new StudioException("NODE_VERSION_MISMATCH", "ComfyUI 版本不符。");
        var template = JsonNode.Parse(await File.ReadAllTextAsync(profile.File("workflow"), token)) as JsonObject
            ?? throw new StudioException("WORKFLOW_INVALID", "工作流範本不是 JSON object。");
        var descriptor = await DescriptorAsync(profile, token);
        // The node list names every installed node type with its inputs, so it is allowed to be
        // larger than an ordinary reply.
        var objectInfo = await http.JsonAsync(HttpMethod.Get, "/object_info", null, token, 64 * 1024 * 1024);
        return WorkflowCompiler.Compile(template, descriptor, parameters, inputNames, objectInfo);
    }

    /// <summary>
    /// Queues the compiled prompt. The session is sent as client_id and the attempt id rides in
    /// extra_data, so the history entry can later be matched to this attempt.
    /// </summary>
    internal async Task<string> SubmitAsync(JsonObject prompt, string attemptId, string session, CancellationToken token)
    {
        var body = new JsonObject
        {
            ["prompt"] = prompt.DeepClone(),
            ["client_id"] = session,
            ["extra_data"] = new JsonObject { ["attempt_id"] = attemptId }
        };
        var reply = await http.JsonAsync(HttpMethod.Post, "/prompt", body, token);
        if (reply["prompt_id"] is not JsonValue value || !value.TryGetValue<string>(out var promptId) || string.IsNullOrWhiteSpace(promptId))
            throw new StudioException("ENGINE_PROTOCOL_INVALID", "ComfyUI 未回傳工作識別。");
        return promptId;
    }

    /// <summary>
    /// Returns the history entry once ComfyUI has finished the prompt, successfully or not, and
    /// null while it is still queued or running. The entry must carry this prompt id, session and
    /// attempt.
    /// </summary>
    internal async Task<JsonObject?> QueryAsync(string attemptId, string session, string promptId, CancellationToken token)
    {
        var history = await http.JsonAsync(HttpMethod.Get, "/history/" + Uri.EscapeDataString(promptId), null, token);
        if (history[promptId] is not JsonObject entry) return null;
        // ComfyUI stores the queued item as [number, prompt_id, prompt, extra_data, outputs].
        if (entry["prompt"] is not JsonArray item || item.Count < 4 || item[1]?.ToString() != promptId ||
            item[3]?["client_id"]?.ToString() != session || item[3]?["attempt_id"]?.ToString() != attemptId)
            throw new StudioException("ENGINE_PROTOCOL_INVALID", "ComfyUI 回應來源不符。");
        return entry;
    }

    /// <summary>
    /// Downloads every saved file of each output node the descriptor declares into the stage, as
    /// comfy-1.png, comfy-2.png and so on. A failed run, or a declared node without a saved file,
    /// yields nothing.
    /// </summary>
    internal async Task<IReadOnlyList<EngineOutput>> CollectAsync(VerifiedEngineProfile profile, JsonObject terminal, string stage, CancellationToken token)
    {
        if (terminal["status"]?["status_str"]?.ToString() != "success" ||
            terminal["status"]?["completed"] is not JsonValue completed || !completed.TryGetValue<bool>(out var done) || !done)
            throw new StudioException("ENGINE_FAILED", "ComfyUI 工作流執行失敗。");
        var declared = (await DescriptorAsync(profile, token))["outputs"] as JsonArray
            ?? throw new StudioException("WORKFLOW_INVALID", "工作流沒有有效輸出節點。");
        // The media kind comes from the operation, e.g. "image" for image.compose.
        var role = profile.Operation.Split('.')[0];
        var outputs = new List<EngineOutput>();
        foreach (var declaration in declared)
        {
            // Save nodes list their files under keys such as images, gifs or audio; only files
            // written to the output directory count, so temp previews are skipped.
            var files = (terminal["outputs"]?[declaration?["node_id"]?.ToString() ?? ""] as JsonObject)?
                .Select(p => p.Value).OfType<JsonArray>().SelectMany(list => list).OfType<JsonObject>()
                .Where(file => file["type"]?.ToString() == "output").ToArray() ?? [];
            if (files.Length == 0) throw new StudioException("OUTPUT_MISSING", "ComfyUI 沒有產出工作流宣告的輸出。");
            foreach (var file in files)
            {
                var name = file["filename"]?.ToString() ?? "";
                // Only a bare file name is accepted; the local name is chosen here and keeps just
                // its extension.
                if (name.Length == 0 || name is "." or ".." || name.Contains('/') || name.Contains('\\'))
                    throw new StudioException("OUTPUT_INVALID", "ComfyUI 輸出路徑不符。");
                var target = Path.Combine(stage, $"comfy-{outputs.Count + 1}{Path.GetExtension(name)}");
                await http.DownloadAsync("/view?filename=" + Uri.EscapeDataString(name) + "&subfolder=" +
                    Uri.EscapeDataString(file["subfolder"]?.ToString() ?? "") + "&type=output", target, token);
                outputs.Add(new EngineOutput(role, target));
            }
        }
        return outputs;
    }

    private static async Task<JsonObject> DescriptorAsync(VerifiedEngineProfile profile, CancellationToken token)
        => JsonNode.Parse(await File.ReadAllTextAsync(profile.File("descriptor"), token)) as JsonObject
            ?? throw new StudioException("PROFILE_INVALID", "工作流描述無效。");
}
