/*
 * Builds the JSON job handed to a Python worker for one of two engines, cosyvoice speech segments
 * or latentsync lip-sync, and reads the worker's newline-delimited JSON events back. BuildJob
 * validates and normalises the request parameters for the profile's engine, then adds directory,
 * tool and protocol fields. ReadAsync accepts only messages echoing the attempt's ids with a
 * contiguous seq, keeps a single result, and after the process exits maps the listed outputs to
 * files inside the staging directory. ReadLineAsync supplies those lines one at a time under a 1
 * MiB limit.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace MiriLix.Core.Engines;

internal static class PythonModelEngine
{
    internal static JsonObject BuildJob(
        VerifiedEngineProfile profile,
        GenerationRequest request,
        TaskAttempt attempt,
        string stage,
        IReadOnlyDictionary<string, string> inputs)
    {
        // Cloned so the rewrites below, such as line_index and the lip-sync defaults, do not
        // change request.Parameters.
        var parameters = (JsonObject)request.Parameters.DeepClone();
        if (profile.Definition.Engine == "cosyvoice")
        {
            // Speech jobs must carry exactly one parameter, "segments", holding 1 to 500 entries.
            if (profile.Operation != "audio.tts" || parameters.Count != 1 ||
                parameters["segments"] is not JsonArray segments || segments.Count is < 1 or > 500)
                throw new StudioException("INPUT_INVALID", "配音片段格式無效。");
            var index = 0;
            foreach (var node in segments)
            {
                // Each segment may use only these six keys, and needs non-blank text of at most
                // 10000 characters and a non-blank speaker of at most 200.
                if (node is not JsonObject segment ||
                    segment.Any(pair => pair.Key is not ("text" or "speech_text" or "speaker" or "line_index" or "speed" or "pause_after_ms")) ||
                    string.IsNullOrWhiteSpace(segment["text"]?.ToString()) || segment["text"]!.ToString().Length > 10000 ||
                    string.IsNullOrWhiteSpace(segment["speaker"]?.ToString()) || segment["speaker"]!.ToString().Length > 200)
                    throw new StudioException("INPUT_INVALID", "配音台詞或說話者無效。");
                // Any line_index the caller sent is replaced by the segment's position, so the
                // third segment always gets 2.
                segment["line_index"] = index++;
                // Speed and pause are optional; when present, speed must be 0.5 to 2 and pause 0
                // to 3000 ms, both inclusive.
                if (segment["speed"] is { } speed && (speed.GetValue<double>() < 0.5 || speed.GetValue<double>() > 2))
                    throw new StudioException("INPUT_INVALID", "配音速度無效。");
                if (segment["pause_after_ms"] is { } pause && (pause.GetValue<int>() is < 0 or > 3000))
                    throw new StudioException("INPUT_INVALID", "配音停頓無效。");
            }
        }
        else if (profile.Definition.Engine == "latentsync")
        {
            // Lip-sync needs exactly the "video" and "audio" inputs, and rejects any parameter
            // other than steps, guidance and seed.
            if (profile.Operation != "video.lipsync" || inputs.Count != 2 || !inputs.ContainsKey("video") || !inputs.ContainsKey("audio") ||
                parameters.Any(pair => pair.Key is not ("steps" or "guidance" or "seed")))
                throw new StudioException("INPUT_INVALID", "對嘴輸入無效。");
            // Missing values default to 20 steps, guidance 1.5 and seed 0, and are written back
            // below so the worker always receives all three.
            var steps = parameters["steps"]?.GetValue<int>() ?? 20;
            var guidance = parameters["guidance"]?.GetValue<double>() ?? 1.5;
            var seed = parameters["seed"]?.GetValue<int>() ?? 0;
            // The IsFinite check is needed because NaN fails both range comparisons and would
            // otherwise pass.
            if (steps is < 1 or > 100 || !double.IsFinite(guidance) || guidance is < 0 or > 10 || seed is < 0)
                throw new StudioException("INPUT_INVALID", "對嘴參數超出範圍。");
            parameters["steps"] = steps;
            parameters["guidance"] = guidance;
            parameters["seed"] = seed;
        }
        else throw new StudioException("PROFILE_INVALID", "Python 引擎不受支援。");
        // request_id and attempt_id both carry attempt.Id, and ReadAsync requires each reply to
        // echo these values.
        var job = new JsonObject
        {
            ["engine_id"] = profile.Definition.Engine,
            ["sdk_directory"] = Path.GetDirectoryName(profile.File("sdk_entrypoint")),
            ["model_directory"] = Path.GetDirectoryName(profile.File("model_entrypoint")),
            ["staging_directory"] = stage,
            ["hf_cache"] = Path.Combine(stage, "hf-cache"),
            ["ffmpeg"] = profile.File("ffmpeg"),
            ["input_paths"] = new JsonObject(inputs.Select(i => KeyValuePair.Create(i.Key, (JsonNode)JsonValue.Create(i.Value)!))),
            ["request"] = new JsonObject
            {
                ["protocol_version"] = "1.0",
                ["request_id"] = attempt.Id,
                ["task_id"] = attempt.TaskId,
                ["attempt_id"] = attempt.Id,
                ["params"] = new JsonObject { ["parameters"] = parameters }
            }
        };
        if (profile.Definition.Engine == "latentsync")
        {
            // Config and checkpoint are given relative to the SDK and model directories rather
            // than as absolute paths.
            job["sdk_config"] = Path.GetRelativePath(Path.GetDirectoryName(profile.File("sdk_entrypoint"))!, profile.File("sdk_config"));
            job["checkpoint"] = Path.GetRelativePath(Path.GetDirectoryName(profile.File("model_entrypoint"))!, profile.File("checkpoint"));
            job["lipsync_preflight"] = JsonNode.Parse(File.ReadAllText(profile.File("preflight")));
        }
        return job;
    }

    internal static async Task<IReadOnlyList<EngineOutput>> ReadAsync(
        OwnedWindowsProcess process,
        TaskAttempt attempt,
        string stage,
        IProgress<EngineProgress>? progress,
        CancellationToken token)
    {
        // Holds the last accepted seq; the first message must therefore carry seq 1.
        long sequence = 0;
        JsonObject? result = null;
        string? failure = null;
        while (await ReadLineAsync(process.Output, token) is { } line)
        {
            if (JsonNode.Parse(line) is not JsonObject message) throw new StudioException("ENGINE_PROTOCOL_INVALID", "Worker 格式無效。");
            if (message["protocol_version"]?.ToString() != "1.0" ||
                message["task_id"]?.ToString() != attempt.TaskId ||
                message["attempt_id"]?.ToString() != attempt.Id ||
                message["request_id"]?.ToString() != attempt.Id)
                throw new StudioException("ENGINE_PROTOCOL_INVALID", "Worker 回應來源不符。");
            // A missing seq reads as 0, which is never above the counter, so such a message is
            // skipped.
            var seq = message["seq"]?.GetValue<long>() ?? 0;
            // Repeats are ignored but gaps fail: after seq 3, another 3 is skipped while 5 throws.
            if (seq <= sequence) continue;
            if (seq != sequence + 1) throw new StudioException("ENGINE_PROTOCOL_INVALID", "Worker 事件順序缺漏。");
            sequence = seq;
            switch (message["event"]?.ToString())
            {
                case "result":
                    if (result != null) throw new StudioException("ENGINE_PROTOCOL_INVALID", "Worker 重複輸出。");
                    result = message["payload"] as JsonObject;
                    break;
                case "error":
                    // An error event does not stop reading; it is checked only after the stream
                    // ends and the process exits.
                    failure = message["payload"]?["code"]?.ToString() ?? "ENGINE_FAILED";
                    break;
                case "progress":
                    progress?.Report(new EngineProgress(attempt.TaskId, "inference", null, "本機模型正在運作。"));
                    break;
            }
        }
        await process.WaitAsync(token);
        // Success needs exit code 0, no error event, and a result payload with a non-empty outputs
        // array.
        if (process.ExitCode != 0 || failure != null || result?["outputs"] is not JsonArray items || items.Count == 0)
            throw new StudioException("ENGINE_FAILED", "Worker 推論未完成：" + (failure ?? "ENGINE_CRASH"));
        return items.Select(output =>
        {
            var role = output?["role"]?.ToString() ?? "";
            var relative = output?["relative_path"]?.ToString() ?? "";
            // relative_path must be a bare file name with no directory part or backslash, so the
            // file stays directly in the staging directory.
            if (role is not ("audio" or "video") || relative != Path.GetFileName(relative) || relative.Contains('\\'))
                throw new StudioException("OUTPUT_INVALID", "Worker 輸出路徑不符。");
            var file = Path.Combine(stage, relative);
            // Reparse points are refused, so a link cannot be returned as an output.
            if (!File.Exists(file) || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new StudioException("OUTPUT_INVALID", "Worker 輸出不存在。");
            return new EngineOutput(role, file);
        }).ToList();
    }

    internal static async Task<string?> ReadLineAsync(StreamReader reader, CancellationToken token)
    {
        var line = new StringBuilder();
        // Reading one character at a time stops exactly at the newline and leaves later events in
        // the reader.
        var buffer = new char[1];
        while (await reader.ReadAsync(buffer, token) != 0)
        {
            if (buffer[0] == '\n')
            {
                if (Encoding.UTF8.GetByteCount(line.ToString()) > 1048576)
                    throw new StudioException("ENGINE_PROTOCOL_INVALID", "Worker 事件超過 1 MiB。");
                return line.ToString();
            }
            line.Append(buffer[0]);
            // The character count bounds memory while the line grows; the UTF-8 byte count above
            // is checked once the line is complete.
            if (line.Length > 1048576) throw new StudioException("ENGINE_PROTOCOL_INVALID", "Worker 事件超過 1 MiB。");
        }
        // End of stream with a partial line counts as truncation; a clean end returns null and
        // ends the loop in ReadAsync.
        if (line.Length != 0)
            throw new StudioException("ENGINE_PROTOCOL_INVALID", "Worker 回應被截斷。");
        return null;
    }
}
