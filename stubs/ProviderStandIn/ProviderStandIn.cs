// A stand-in for the OpenAI and Gemini HTTP APIs, used by the tests; it is not either provider and
// promises nothing about how they really answer. Handed to CloudHttp as its HttpMessageHandler, it
// answers only the routes CloudAdapter and GeminiDiagnostics call, refuses a request without the
// right key as each provider does, and computes every answer from the request it was sent: a
// storyboard or preparation from the script (shots of 3 to 8 seconds that fill the target, the
// sentences spread over them, every named material kept), solid-colour PNGs whose colour comes
// from the prompt at the asked size, a tone as long as the text in the asked audio format, and a
// video of the asked seconds made from the sent image with ffmpeg. A video job is pending on its
// first poll and done from the second. Every request that reaches it is recorded in Received.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MiriLix.Stubs;

/// <summary>One request as it reached the stand-in; KeySent tells whether it carried any API key header.</summary>
public sealed record ReceivedRequest(string Method, Uri Url, bool KeySent);

/// <param name="ffmpegPath">ffmpeg for media answers; null looks it up on PATH.</param>
public sealed class ProviderStandIn(string openAiKey, string geminiKey, string? ffmpegPath = null) : HttpMessageHandler
{
    public const string OpenAiHost = "api.openai.com", GeminiHost = "generativelanguage.googleapis.com", DownloadHost = "video-download.invalid";
    public const double SpeechSecondsPerCharacter = 0.08;
    private readonly string ffmpeg = ffmpegPath ?? (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(d => Path.Combine(d, "ffmpeg")).FirstOrDefault(File.Exists) ?? "ffmpeg";
    private readonly ConcurrentQueue<ReceivedRequest> received = new();
    private readonly ConcurrentDictionary<string, Job> jobs = new();
    private sealed class Job(byte[] image, string size, int seconds) { public byte[] Image = image; public string Size = size; public int Seconds = seconds; public int Polls; public byte[]? Video; }

    public IReadOnlyList<ReceivedRequest> Received => [.. received];
    /// <summary>While it returns true for a request, that request fails as a dropped connection and is not received.</summary>
    public Func<HttpRequestMessage, bool>? Unreachable { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        if (Unreachable?.Invoke(request) == true) throw new HttpRequestException("The stand-in dropped the connection.");
        var url = request.RequestUri!;
        var bearer = request.Headers.Authorization;
        var google = request.Headers.TryGetValues("x-goog-api-key", out var values) ? values.FirstOrDefault() : null;
        received.Enqueue(new(request.Method.Method, url, bearer is not null || google is not null));
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(token);
        var type = request.Content?.Headers.ContentType;
        switch (url.Host)
        {
            case OpenAiHost:
                if (bearer?.Scheme != "Bearer" || bearer.Parameter != openAiKey)
                    return OpenAiError(401, bearer is null ? "You didn't provide an API key." : "Incorrect API key provided.", "invalid_api_key");
                return await OpenAiAsync(request.Method, url.AbsolutePath, body, type, token);
            case GeminiHost:
                if (google != geminiKey) return google is null
                    ? GoogleError(403, "Method doesn't allow unregistered callers. Please use API Key or other form of API consumer identity to call this API.", "PERMISSION_DENIED")
                    : GoogleError(400, "API key not valid. Please pass a valid API key.", "INVALID_ARGUMENT");
                return await GeminiAsync(request.Method, url.AbsolutePath, body, token);
            case DownloadHost when request.Method == HttpMethod.Get && jobs.TryGetValue(url.AbsolutePath.Trim('/'), out var job) && job.Video is { } video:
                return Bytes(video, "video/mp4");
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private async Task<HttpResponseMessage> OpenAiAsync(HttpMethod method, string path, byte[] body, MediaTypeHeaderValue? type, CancellationToken token)
    {
        var video = Regex.Match(path, "^/v1/videos/([A-Za-z0-9_-]+)(/content)?$");
        if (method == HttpMethod.Get && video.Success && jobs.TryGetValue(video.Groups[1].Value, out var job))
        {
            if (!video.Groups[2].Success) return Json(OpenAiVideo(video.Groups[1].Value, Interlocked.Increment(ref job.Polls) > 1 ? "completed" : "in_progress"));
            return job.Polls > 1 ? Bytes(await VideoAsync(job, token), "video/mp4") : OpenAiError(404, "Video is not ready yet.", null);
        }
        if (method != HttpMethod.Post) return OpenAiError(404, $"Invalid URL ({method} {path})", null);
        if (type?.MediaType == "multipart/form-data")
        {
            var form = Form(body, type.Parameters.Single(p => p.Name == "boundary").Value!.Trim('"'));
            string Field(string name) => Encoding.UTF8.GetString(form[name][0]);
            if (path == "/v1/videos")
            {
                var image = form["input_reference"][0];
                // Like the provider, the reference image must have exactly the asked size.
                if (Png(image) is not { } reference || $"{reference.W}x{reference.H}" != Field("size"))
                    return OpenAiError(400, "Inpaint image must match the requested width and height", null);
                var id = "video_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
                jobs[id] = new Job(image, Field("size"), int.Parse(Field("seconds"), CultureInfo.InvariantCulture));
                return Json(OpenAiVideo(id, "queued"));
            }
            if (path == "/v1/images/edits")
            {
                var first = form["image[]"][0];
                // The mask must carry transparency and match the first image's size.
                if (form.TryGetValue("mask", out var mask) && (Png(mask[0]) is not { Alpha: true } m || Png(first) is not { } i || (m.W, m.H) != (i.W, i.H)))
                    return OpenAiError(400, "Invalid mask image: the mask must be a PNG with an alpha channel and the same size as the image.", null);
                return Json(new JsonObject { ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(await ImageAsync(Field("prompt"), first, token)) }) });
            }
        }
        var json = JsonNode.Parse(body)!.AsObject();
        switch (path)
        {
            case "/v1/responses":
                var input = json["input"]!;
                var text = input is JsonValue ? input.GetValue<string>() : string.Concat(input[0]!["content"]!.AsArray().Where(c => c?["type"]?.GetValue<string>() == "input_text").Select(c => c!["text"]!.GetValue<string>()));
                return Json(new JsonObject
                {
                    ["id"] = "resp_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)), ["status"] = "completed",
                    ["output"] = new JsonArray(new JsonObject { ["type"] = "message", ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = Plan(text, json["instructions"]?.GetValue<string>() ?? "") }) })
                });
            case "/v1/images/generations":
                return Json(new JsonObject { ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(await ImageAsync(json["prompt"]!.GetValue<string>(), null, token)) }) });
            case "/v1/audio/speech":
                var format = json["response_format"]?.GetValue<string>() ?? "mp3";
                return Bytes(await SpeechAsync(json["input"]!.GetValue<string>(), format == "pcm" ? "s16le" : format, 24000, token), "audio/" + format);
        }
        return OpenAiError(404, $"Invalid URL ({method} {path})", null);
    }

    private async Task<HttpResponseMessage> GeminiAsync(HttpMethod method, string path, byte[] body, CancellationToken token)
    {
        var model = Regex.Match(path, "^/v1beta/models/([A-Za-z0-9._-]+)(:generateContent|:predictLongRunning)?$");
        var operation = Regex.Match(path, "^/v1beta/(models/[A-Za-z0-9._-]+/operations/([A-Za-z0-9_-]+))$");
        var file = Regex.Match(path, "^/v1beta/files/([A-Za-z0-9_-]+):download$");
        if (method == HttpMethod.Get)
        {
            if (model.Success && !model.Groups[2].Success)
                return Json(new JsonObject { ["name"] = "models/" + model.Groups[1].Value });
            if (operation.Success && jobs.TryGetValue(operation.Groups[2].Value, out var job))
            {
                var reply = new JsonObject { ["name"] = operation.Groups[1].Value, ["done"] = Interlocked.Increment(ref job.Polls) > 1 };
                if (job.Polls > 1) reply["response"] = new JsonObject { ["generateVideoResponse"] = new JsonObject { ["generatedSamples"] = new JsonArray(new JsonObject { ["video"] = new JsonObject { ["uri"] = $"https://{GeminiHost}/v1beta/files/{operation.Groups[2].Value}:download?alt=media" } }) } };
                return Json(reply);
            }
            // The file download redirects to a storage host, as the provider's does.
            if (file.Success && jobs.TryGetValue(file.Groups[1].Value, out var done) && done.Polls > 1)
            {
                await VideoAsync(done, token);
                return new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri($"https://{DownloadHost}/{file.Groups[1].Value}") } };
            }
            return GoogleError(404, "Requested entity was not found.", "NOT_FOUND");
        }
        var json = JsonNode.Parse(body)!.AsObject();
        if (path == "/v1beta/interactions")
        {
            var text = string.Concat(json["input"]!.AsArray().Where(p => p?["type"]?.GetValue<string>() == "text").Select(p => p!["text"]!.GetValue<string>()));
            var mime = json["response_format"]?["mime_type"]?.GetValue<string>() ?? "audio/wav";
            var rate = json["response_format"]?["sample_rate"]?.GetValue<int>() ?? 24000;
            var audio = await SpeechAsync(text, mime.StartsWith("audio/pcm") ? "s16le" : mime == "audio/mpeg" ? "mp3" : mime[6..], rate, token);
            return Json(new JsonObject
            {
                ["id"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)), ["status"] = "completed",
                ["steps"] = new JsonArray(new JsonObject { ["type"] = "model_output", ["content"] = new JsonArray(new JsonObject { ["type"] = "audio", ["mime_type"] = mime, ["sample_rate"] = rate, ["data"] = Convert.ToBase64String(audio) }) })
            });
        }
        if (model.Groups[2].Value == ":predictLongRunning")
        {
            var instance = json["instances"]![0]!;
            var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
            var size = json["parameters"]?["aspectRatio"]?.GetValue<string>() == "16:9" ? "1280x720" : "720x1280";
            jobs[id] = new Job(Convert.FromBase64String(instance["image"]!["bytesBase64Encoded"]!.GetValue<string>()), size, json["parameters"]?["durationSeconds"]?.GetValue<int>() ?? 8);
            return Json(new JsonObject { ["name"] = $"models/{model.Groups[1].Value}/operations/{id}" });
        }
        if (model.Groups[2].Value == ":generateContent")
        {
            var parts = json["contents"]![0]!["parts"]!.AsArray();
            var text = string.Concat(parts.Select(p => p?["text"]?.GetValue<string>()));
            var image = json["generationConfig"]?["responseModalities"]?.AsArray().Any(m => m?.GetValue<string>() == "IMAGE") == true;
            var first = parts.Select(p => p?["inlineData"]?["data"]?.GetValue<string>()).OfType<string>().Select(Convert.FromBase64String).FirstOrDefault();
            JsonNode answer = image
                ? new JsonArray(new JsonObject { ["inlineData"] = new JsonObject { ["mimeType"] = "image/png", ["data"] = Convert.ToBase64String(await ImageAsync(text, first, token)) } })
                : new JsonArray(new JsonObject { ["text"] = Plan(text, json["systemInstruction"]?["parts"]?[0]?["text"]?.GetValue<string>() ?? "") });
            return Json(new JsonObject { ["candidates"] = new JsonArray(new JsonObject { ["content"] = new JsonObject { ["parts"] = answer }, ["finishReason"] = "STOP" }) });
        }
        return GoogleError(404, "Requested entity was not found.", "NOT_FOUND");
    }

    /// <summary>
    /// The plan the script asks for. The text is the script, or a JSON object holding it, followed
    /// by any materials section; the instruction says which schema and what total length to meet.
    /// </summary>
    private static string Plan(string text, string instruction)
    {
        var script = text;
        if (text.StartsWith('{')) { var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text)); script = JsonNode.Parse(ref reader)!["script"]!.GetValue<string>(); }
        else if (text.IndexOf("\n\n附上 ", StringComparison.Ordinal) is var cut and >= 0) script = text[..cut];
        var sentences = Regex.Matches(script, "[^。！？!?\n]+[。！？!?]*").Select(m => m.Value.Trim()).Where(s => s.Length > 0).ToArray();
        var bounds = Regex.Match(instruction, "相加必須落在 (\\d+) 到 (\\d+) 毫秒");
        var target = bounds.Success ? (int.Parse(bounds.Groups[1].Value) + int.Parse(bounds.Groups[2].Value)) / 2 : 0;
        // With a target the shot count comes from it at the stated 3 to 8 seconds a shot, one shot a
        // sentence where that fits, and the sentences are spread over the shots: a shot holds the
        // lines that start in it and shows the last line begun. Without a target there is a shot a
        // sentence, long enough for its line to be spoken.
        var count = target > 0 ? Math.Min(500, Math.Max((target + 7999) / 8000, Math.Min(sentences.Length, target / 3000))) : sentences.Length;
        int Duration(int i) => target > 0 ? target / count + (i < target % count ? 1 : 0) : Math.Clamp(sentences[i].Length * 150 + 1500, 2000, 60000);
        var shots = Enumerable.Range(0, count).Select(i => (Visual: sentences[i * sentences.Length / count],
            Dialogue: string.Concat(sentences.Where((_, j) => j * count / sentences.Length == i)), Ms: Duration(i))).ToArray();
        if (!instruction.Contains("mirilix.native.preparation/1"))
            return new JsonObject { ["schema"] = "mirilix.native.storyboard/1", ["shots"] = new JsonArray([.. shots.Select(s => new JsonObject { ["visual"] = s.Visual, ["dialogue"] = s.Dialogue, ["duration_ms"] = s.Ms, ["route"] = "i2v" })]) }.ToJsonString();
        // The materials section names the characters and scenes; without it, a scene is named from
        // the story's first sentence, and there are no characters, as the instruction allows.
        string[] Named(string pattern) => [.. Regex.Matches(text, pattern).Select(m => m.Groups[1].Value).Distinct()];
        var characters = Named("角色「(.+?)」的外觀參考");
        var scenes = Named("場景「(.+?)」的環境參考") is { Length: > 0 } places ? places : [sentences[0].Split('，', '。', '！', '？', ',', '!', '?')[0] is var clause && clause.Length > 20 ? clause[..20] : clause];
        JsonArray References(string[] names, string kind) => [.. names.Select(n => new JsonObject { ["name"] = n, ["description"] = $"{kind}「{n}」，出自：{sentences[0]}" })];
        return new JsonObject
        {
            ["schema"] = "mirilix.native.preparation/1", ["characters"] = References(characters, "角色"), ["scenes"] = References(scenes, "場景"),
            ["shots"] = new JsonArray([.. shots.Select((s, i) => new JsonObject
            {
                ["visual"] = s.Visual, ["dialogue"] = s.Dialogue, ["duration_ms"] = s.Ms, ["scene"] = scenes[i % scenes.Length],
                ["characters"] = new JsonArray([.. characters.Take(20).Select(c => JsonValue.Create(c))]),
                ["voice_direction"] = s.Dialogue.Length == 0 ? "無配音"
                    : $"旁白，{s.Dialogue[^1] switch { '！' or '!' => "語氣激動", '？' or '?' => "語帶疑問", _ => "語氣平穩" }}，約 {s.Dialogue.Length * SpeechSecondsPerCharacter:0.#} 秒"
            })])
        }.ToJsonString();
    }

    /// <summary>A solid PNG coloured by the prompt; sized by the prompt's aspect, else like the sent image, else 1024x1024.</summary>
    private Task<byte[]> ImageAsync(string prompt, byte[]? source, CancellationToken token)
    {
        var aspect = Regex.Match(prompt, "畫面比例：(\\d+):(\\d+)");
        var (w, h) = aspect.Success ? (int.Parse(aspect.Groups[1].Value), int.Parse(aspect.Groups[2].Value)) : (0, 0);
        var size = w >= h && w > 0 ? $"1024x{1024 * h / w}" : w > 0 ? $"{1024 * w / h}x1024" : source is not null && Png(source) is { } sent ? $"{sent.W}x{sent.H}" : "1024x1024";
        var colour = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prompt)))[..6];
        return FfmpegAsync("png", null, ["-f", "lavfi", "-i", $"color=c=0x{colour}:s={size}", "-frames:v", "1"], token);
    }

    private Task<byte[]> SpeechAsync(string text, string format, int rate, CancellationToken token) =>
        FfmpegAsync(format == "s16le" ? "pcm" : format, null, ["-f", "lavfi", "-i", FormattableString.Invariant($"sine=frequency=440:sample_rate={rate}:duration={Math.Max(0.2, text.Length * SpeechSecondsPerCharacter)}"), "-ac", "1", .. format == "s16le" ? ["-f", "s16le"] : Array.Empty<string>()], token);

    private async Task<byte[]> VideoAsync(Job job, CancellationToken token)
    {
        var size = job.Size.Replace('x', ':');
        return job.Video ??= await FfmpegAsync("mp4", job.Image, ["-t", job.Seconds.ToString(CultureInfo.InvariantCulture), "-vf", $"scale={size}:force_original_aspect_ratio=decrease,pad={size}:(ow-iw)/2:(oh-ih)/2,format=yuv420p", "-r", "12", "-c:v", "libx264", "-preset", "ultrafast"], token);
    }

    /// <summary>Runs ffmpeg into a temporary file and returns its bytes; an input image is looped as the first input.</summary>
    private async Task<byte[]> FfmpegAsync(string extension, byte[]? image, string[] args, CancellationToken token)
    {
        var stem = Path.Combine(Path.GetTempPath(), "provider-stand-in-" + Guid.NewGuid().ToString("N"));
        var input = stem + (image is [0xFF, 0xD8, ..] ? ".jpg" : image is [(byte)'R', (byte)'I', (byte)'F', (byte)'F', ..] ? ".webp" : ".png");
        var start = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var arg in (string[])["-nostdin", "-loglevel", "error", "-y", .. image is null ? Array.Empty<string>() : ["-loop", "1", "-i", input], .. args, stem + "." + extension])
            start.ArgumentList.Add(arg);
        try
        {
            if (image is not null) await File.WriteAllBytesAsync(input, image, token);
            using var process = Process.Start(start)!;
            var error = await process.StandardError.ReadToEndAsync(token);
            await process.WaitForExitAsync(token);
            if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed in the stand-in: " + error);
            return await File.ReadAllBytesAsync(stem + "." + extension, token);
        }
        finally { File.Delete(input); File.Delete(stem + "." + extension); }
    }

    /// <summary>Width, height and whether it has alpha, read from a PNG header; null for anything else.</summary>
    private static (int W, int H, bool Alpha)? Png(byte[] bytes) => bytes.Length > 25 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
        ? (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)), bytes[25] is 4 or 6)
        : null;

    /// <summary>The fields of a multipart/form-data body, read from the bytes as sent; a repeated name keeps every value.</summary>
    private static Dictionary<string, List<byte[]>> Form(byte[] body, string boundary)
    {
        var fields = new Dictionary<string, List<byte[]>>();
        var marker = Encoding.ASCII.GetBytes("--" + boundary);
        var rest = body.AsSpan();
        for (var at = rest.IndexOf(marker); at >= 0 && !rest[(at + marker.Length)..].StartsWith("--"u8);)
        {
            rest = rest[(at + marker.Length + 2)..];
            var next = rest.IndexOf(marker);
            var part = rest[..(next - 2)];
            var split = part.IndexOf("\r\n\r\n"u8);
            var name = Regex.Match(Encoding.UTF8.GetString(part[..split]), "\\bname=\"?([^\";\r\n]+)").Groups[1].Value;
            if (!fields.TryGetValue(name, out var list)) fields[name] = list = [];
            list.Add(part[(split + 4)..].ToArray());
            at = next;
        }
        return fields;
    }

    private static HttpResponseMessage Json(JsonNode node, int status = 200) => new((HttpStatusCode)status) { Content = new StringContent(node.ToJsonString(), Encoding.UTF8, "application/json") };
    private static HttpResponseMessage Bytes(byte[] bytes, string type) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) { Headers = { ContentType = new(type) } } };
    private static JsonObject OpenAiVideo(string id, string status) => new() { ["id"] = id, ["status"] = status };
    private static HttpResponseMessage OpenAiError(int status, string message, string? code) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["param"] = null, ["code"] = code } }, status);
    private static HttpResponseMessage GoogleError(int status, string message, string state) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message, ["status"] = state } }, status);
}
