/*
 * Tests the local engines without real servers. OllamaEngine's storyboard and plan validation is
 * fed literal JSON. WorkflowCompiler binds a descriptor's parameters and inputs into a node graph
 * and prunes what an omitted input leaves behind. ComfyEngine runs prepare, submit, a polling loop
 * and collect against an in-process HttpMessageHandler that answers from a path-to-body table.
 * PythonModelEngine.BuildJob is checked for the job object it writes. A FilmPipeline resumes a
 * Prepare step whose local attempt already finished. xUnit creates the class once per test, so
 * each test gets a fresh TestCatalog folder, disposed afterwards.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MiriLix.Core.Engines;

namespace MiriLix.Core.Tests;

public sealed class LocalEngineTests : IDisposable
{
    /// <summary>
    /// Fresh for each test; its Dir is the working folder for every file the tests write.
    /// </summary>
    readonly TestCatalog c = new();
    public void Dispose() => c.Dispose();
    /// <summary>
    /// Parses JSON text that must be an object; anything else throws.
    /// </summary>
    static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();
    /// <summary>
    /// Requires the action to throw a StudioException and returns its code, for the refusal cases.
    /// </summary>
    static string Code(Action action) => Assert.Throws<StudioException>(action).Code;
    /// <summary>
    /// Creates any missing parent folders before writing, and returns the full path.
    /// </summary>
    string Write(string name, string text = "{}") { var path = Path.Combine(c.Dir, name); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); return path; }

    /// <summary>
    /// A valid storyboard: one shot with a known route.
    /// </summary>
    const string Storyboard = """{"schema":"mirilix.native.storyboard/1","shots":[{"visual":"雨夜街口","dialogue":"走吧","duration_ms":3000,"route":"i2v"}]}""";
    /// <summary>
    /// A valid plan: one scene, and one 2 000 ms shot that names that scene.
    /// </summary>
    const string Plan = """{"schema":"mirilix.native.preparation/1","characters":[],"scenes":[{"name":"街口","description":"雨夜"}],"shots":[{"visual":"小明走進雨中","dialogue":"","duration_ms":2000,"scene":"街口","characters":[],"voice_direction":""}]}""";

    /// <summary>
    /// Case by case: the storyboard passes with target 0; the plan passes with target 2 000 but is
    /// refused with 10 000, though its one shot lasts 2 000 ms. Then come a shot naming a scene
    /// that is not listed, two characters with the same name, an empty shot list and an unknown
    /// route.
    /// </summary>
    [Theory]
    [InlineData(Storyboard, 0, null)]
    [InlineData(Plan, 2000, null)]
    [InlineData(Plan, 10000, "PREPARATION_INVALID")]
    [InlineData("""{"schema":"mirilix.native.preparation/1","characters":[],"scenes":[{"name":"街口","description":"雨夜"}],"shots":[{"visual":"v","dialogue":"","duration_ms":2000,"scene":"車站","characters":[],"voice_direction":""}]}""", 0, "PREPARATION_INVALID")]
    [InlineData("""{"schema":"mirilix.native.preparation/1","characters":[{"name":"小明","description":"a"},{"name":"小明","description":"b"}],"scenes":[{"name":"街口","description":"雨夜"}],"shots":[{"visual":"v","dialogue":"","duration_ms":2000,"scene":"街口","characters":["小明"],"voice_direction":""}]}""", 0, "PREPARATION_INVALID")]
    [InlineData("""{"schema":"mirilix.native.storyboard/1","shots":[]}""", 0, "OUTPUT_INVALID")]
    [InlineData("""{"schema":"mirilix.native.storyboard/1","shots":[{"visual":"v","duration_ms":3000,"route":"dance"}]}""", 0, "OUTPUT_INVALID")]
    public void OllamaStoryboardAndPlanAreChecked(string raw, int target, string? code)
    {
        // A null code means the input must pass validation without throwing.
        if (code is null) OllamaEngine.ValidateStoryboard(raw, target);
        else Assert.Equal(code, Code(() => OllamaEngine.ValidateStoryboard(raw, target)));
    }

    /// <summary>
    /// A ComfyUI API-format graph; each link is [node id, output index]. ReferenceLatent (3) sits
    /// between the text encoder (1) and the sampler (5) and takes its latent from the image loader
    /// (2).
    /// </summary>
    const string Template = """
        {"1":{"class_type":"CLIPTextEncode","inputs":{"text":"","clip":["4",1]}},
         "2":{"class_type":"LoadImage","inputs":{"image":""}},
         "3":{"class_type":"ReferenceLatent","inputs":{"conditioning":["1",0],"latent":["2",0]}},
         "4":{"class_type":"CheckpointLoader","inputs":{"ckpt_name":"model.safetensors"}},
         "5":{"class_type":"KSampler","inputs":{"positive":["3",0],"model":["4",0],"seed":0,"cfg":1.0}},
         "9":{"class_type":"SaveImage","inputs":{"images":["5",0]}}}
        """;
    /// <summary>
    /// prompt may have at most 20 characters. seed must lie in 0..99 and defaults to 7. cfg must be
    /// one of two values. The reference input is optional, and when it is absent node 3 is pruned.
    /// Node 9 is the declared output.
    /// </summary>
    const string Descriptor = """
        {"parameters":{"prompt":{"node_id":"1","input":"text","type":"string","max_length":20},
                       "seed":{"node_id":"5","input":"seed","type":"integer","minimum":0,"maximum":99,"default":7},
                       "cfg":{"node_id":"5","input":"cfg","type":"number","enum":[1.0,2.5],"default":1.0}},
         "inputs":{"reference":{"node_id":"2","input":"image","kind":"image","optional":true,"prune":["3"]}},
         "outputs":[{"node_id":"9"}]}
        """;
    /// <summary>
    /// The engine's node catalogue lists every class_type the template uses; a test removes one
    /// entry to cause a mismatch.
    /// </summary>
    const string ObjectInfo = """{"CLIPTextEncode":{},"LoadImage":{},"ReferenceLatent":{},"CheckpointLoader":{},"KSampler":{},"SaveImage":{}}""";
    /// <summary>
    /// Compiles against the constants above unless a test passes a changed descriptor, catalogue or
    /// template.
    /// </summary>
    static JsonObject Compile(string parameters, Dictionary<string, string>? inputs = null, string descriptor = Descriptor, string info = ObjectInfo, string template = Template) =>
        WorkflowCompiler.Compile(Json(template), Json(descriptor), Json(parameters), inputs ?? [], Json(info));

    [Fact]
    public void WorkflowBindsParametersAndInputsOrPrunesAnOmittedReference()
    {
        // Kept so the test can check that compiling leaves the template unchanged.
        var template = Json(Template);
        // seed is omitted, so it takes its default of 7; 2.5 is one of cfg's allowed values.
        var bound = WorkflowCompiler.Compile(template, Json(Descriptor), Json("""{"prompt":"雨夜","cfg":2.5}"""), new Dictionary<string, string> { ["reference"] = "ref.png" }, Json(ObjectInfo));
        Assert.Equal(("雨夜", "ref.png", 7, 2.5), (bound["1"]!["inputs"]!["text"]!.GetValue<string>(), bound["2"]!["inputs"]!["image"]!.GetValue<string>(), bound["5"]!["inputs"]!["seed"]!.GetValue<int>(), bound["5"]!["inputs"]!["cfg"]!.GetValue<double>()));
        Assert.Equal("", template["1"]!["inputs"]!["text"]!.GetValue<string>());
        // Without the optional reference its loader and the node it prunes go, and the sampler is
        // rewired to the pruned node's own conditioning.
        var pruned = Compile("""{"prompt":"雨夜"}""");
        // Without a reference, loader 2 and node 3 are removed and the other nodes stay.
        Assert.Equal(["1", "4", "5", "9"], pruned.Select(n => n.Key));
        // The sampler's positive input moves from ["3",0] to ["1",0], the conditioning node 3 had
        // taken in.
        Assert.Equal("""["1",0]""", pruned["5"]!["inputs"]!["positive"]!.ToJsonString());
    }

    /// <summary>
    /// Each case breaks one rule. An undeclared parameter; a missing prompt; a number given as the
    /// prompt; 21 characters against a maximum of 20; a seed of 100 above 99; a cfg of 3 that is
    /// not in the enum; an undeclared mask input. Then: KSampler missing from the catalogue; seed
    /// bound to an input the node lacks; min_inputs 1 with no input given; an output node that does
    /// not exist; an empty prune list for the optional reference.
    /// </summary>
    [Theory]
    [InlineData("extra", "INPUT_INVALID")]
    [InlineData("missing", "INPUT_INVALID")]
    [InlineData("type", "INPUT_INVALID")]
    [InlineData("long", "INPUT_INVALID")]
    [InlineData("range", "INPUT_INVALID")]
    [InlineData("enum", "INPUT_INVALID")]
    [InlineData("role", "INPUT_INVALID")]
    [InlineData("node", "NODE_VERSION_MISMATCH")]
    [InlineData("binding", "NODE_VERSION_MISMATCH")]
    [InlineData("min_inputs", "COMPOSE_REFERENCE_REQUIRED")]
    [InlineData("output", "WORKFLOW_INVALID")]
    [InlineData("prune", "WORKFLOW_INVALID")]
    public void WorkflowRefusesWhatTheDescriptorOrEngineDoesNotAllow(string fault, string code) => Assert.Equal(code, Code(() => _ = fault switch
    {
        "extra" => Compile("""{"prompt":"a","steps":3}"""),
        "missing" => Compile("{}"),
        "type" => Compile("""{"prompt":5}"""),
        "long" => Compile($$"""{"prompt":"{{new string('長', 21)}}"}"""),
        "range" => Compile("""{"prompt":"a","seed":100}"""),
        "enum" => Compile("""{"prompt":"a","cfg":3}"""),
        "role" => Compile("""{"prompt":"a"}""", new() { ["mask"] = "m.png" }),
        "node" => Compile("""{"prompt":"a"}""", info: ObjectInfo.Replace("\"KSampler\":{},", "")),
        "binding" => Compile("""{"prompt":"a"}""", descriptor: Descriptor.Replace("\"input\":\"seed\"", "\"input\":\"noise\"")),
        "min_inputs" => Compile("""{"prompt":"a"}""", descriptor: Descriptor.Replace("\"outputs\"", "\"min_inputs\":1,\"outputs\"")),
        "output" => Compile("""{"prompt":"a"}""", descriptor: Descriptor.Replace("\"node_id\":\"9\"", "\"node_id\":\"8\"")),
        _ => Compile("""{"prompt":"a"}""", descriptor: Descriptor.Replace("\"prune\":[\"3\"]", "\"prune\":[]")),
    }));

    /// <summary>Stands in for an owned ComfyUI server behind EngineHttp's handler.</summary>
    sealed class ComfyStandIn : HttpMessageHandler
    {
        /// <summary>
        /// Response bodies keyed by path and query; a path with no entry gets 404.
        /// </summary>
        public readonly Dictionary<string, string> Json = [];
        /// <summary>
        /// Paths records every request; Posted records every request body, in order.
        /// </summary>
        public readonly List<string> Paths = [], Posted = [];
        /// <summary>
        /// The number of history polls to answer with "{}" before the real entry is returned.
        /// </summary>
        public int PendingPolls;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.PathAndQuery;
            Paths.Add(path);
            // The body is read before replying, so the test can check what was submitted.
            if (request.Content is not null) Posted.Add(await request.Content.ReadAsStringAsync(token));
            // Any download returns the same three bytes.
            if (path.StartsWith("/view?")) return new(HttpStatusCode.OK) { Content = new ByteArrayContent("PNG"u8.ToArray()) };
            // Post-decrement: with PendingPolls 2, polls one and two get "{}" and poll three gets
            // the entry; later polls keep getting the entry.
            var body = path.StartsWith("/history/") && PendingPolls-- > 0 ? "{}" : Json.GetValueOrDefault(path);
            return body is null ? new(HttpStatusCode.NotFound) : new(HttpStatusCode.OK) { Content = new StringContent(body) };
        }
    }

    (VerifiedEngineProfile Profile, ComfyStandIn Server, JsonObject Entry) Comfy()
    {
        // The runtime 0.3.40 has to match the version reported by /system_stats.
        var profile = new VerifiedEngineProfile(TestCatalog.Profile("image", "comfyui", "image.generate", runtime: "0.3.40"),
            new Dictionary<string, string> { ["workflow"] = Write("workflow.json", Template), ["descriptor"] = Write("descriptor.json", Descriptor) });
        // A finished history entry. Index 3 of prompt holds the client and attempt ids. Node 9
        // lists an output image and a temp preview.
        var entry = Json("""
            {"prompt":[1,"p-1",{},{"client_id":"s-1","attempt_id":"a-1"},["9"]],"status":{"status_str":"success","completed":true},
             "outputs":{"9":{"images":[{"filename":"out.png","subfolder":"","type":"output"},{"filename":"preview.png","subfolder":"","type":"temp"}]}}}
            """);
        var server = new ComfyStandIn();
        server.Json["/system_stats"] = """{"system":{"comfyui_version":"0.3.40"}}""";
        server.Json["/object_info"] = ObjectInfo;
        server.Json["/prompt"] = """{"prompt_id":"p-1","number":1}""";
        return (profile, server, entry);
    }

    async Task<IReadOnlyList<EngineOutput>> RunComfy(VerifiedEngineProfile profile, ComfyStandIn server, JsonObject entry)
    {
        // DeepClone is needed because a System.Text.Json node can have only one parent. Re-setting
        // the entry on each call picks up any edits a test made to it.
        server.Json["/history/p-1"] = new JsonObject { ["p-1"] = entry.DeepClone() }.ToJsonString();
        using var http = new EngineHttp(new Uri("http://127.0.0.1:8188/"), server);
        var comfy = new ComfyEngine(http);
        var prompt = await comfy.PrepareAsync(profile, Json("""{"prompt":"雨夜"}"""), new Dictionary<string, string>(), default);
        // Submits under attempt a-1 and client s-1 and returns the prompt id, p-1.
        var id = await comfy.SubmitAsync(prompt, "a-1", "s-1", default);
        JsonObject? terminal;
        while ((terminal = await comfy.QueryAsync("a-1", "s-1", id, default)) is null) { }
        Directory.CreateDirectory(Path.Combine(c.Dir, "stage"));
        return await comfy.CollectAsync(profile, terminal, Path.Combine(c.Dir, "stage"), default);
    }

    [Fact]
    public async Task ComfyQueuesTheCompiledPromptWaitsForItsHistoryAndDownloadsDeclaredOutputs()
    {
        var (profile, server, entry) = Comfy();
        // Two empty polls come before the finished entry.
        server.PendingPolls = 2;
        var output = Assert.Single(await RunComfy(profile, server, entry));
        // Only the output-type image is collected, staged as comfy-1.png; the temp preview is
        // skipped.
        Assert.Equal(new EngineOutput("image", Path.Combine(c.Dir, "stage", "comfy-1.png")), output);
        Assert.Equal("PNG", File.ReadAllText(output.Path));
        var posted = Json(Assert.Single(server.Posted));
        // The single POST carried the session id, the attempt id and the bound prompt text.
        Assert.Equal(("s-1", "a-1", "雨夜"), (posted["client_id"]!.GetValue<string>(), posted["extra_data"]!["attempt_id"]!.GetValue<string>(), posted["prompt"]!["1"]!["inputs"]!["text"]!.GetValue<string>()));
        // 2 pending polls + 1 finished poll = 3 history requests.
        Assert.Equal(3, server.Paths.Count(p => p == "/history/p-1"));
        // The download is the last request, naming the output image's filename, subfolder and
        // type.
        Assert.Equal("/view?filename=out.png&subfolder=&type=output", server.Paths[^1]);
    }

    [Theory]
    [InlineData("version", "NODE_VERSION_MISMATCH")]
    [InlineData("prompt_id", "ENGINE_PROTOCOL_INVALID")]
    [InlineData("session", "ENGINE_PROTOCOL_INVALID")]
    [InlineData("failed", "ENGINE_FAILED")]
    [InlineData("path", "OUTPUT_INVALID")]
    [InlineData("temp-only", "OUTPUT_MISSING")]
    public async Task ComfyRefusesForeignHistoryFailedRunsAndUnsafeOutputs(string fault, string code)
    {
        var (profile, server, entry) = Comfy();
        var images = entry["outputs"]!["9"]!["images"]!.AsArray();
        switch (fault)
        {
            // The reported version no longer matches the profile's 0.3.40.
            case "version": server.Json["/system_stats"] = """{"system":{"comfyui_version":"0.3.41"}}"""; break;
            // The queue reply carries an error and no prompt_id.
            case "prompt_id": server.Json["/prompt"] = """{"error":"invalid prompt","node_errors":{}}"""; break;
            // The history entry names a different client id.
            case "session": entry["prompt"]![3]!["client_id"] = "s-2"; break;
            case "failed": entry["status"]!["status_str"] = "error"; break;
            // The output filename climbs out of its folder.
            case "path": images[0]!["filename"] = "../out.png"; break;
            // With the output image removed, only the temp preview is left.
            default: images.RemoveAt(0); break;
        }
        Assert.Equal(code, (await Assert.ThrowsAsync<StudioException>(() => RunComfy(profile, server, entry))).Code);
        // In every failure, nothing was downloaded.
        Assert.DoesNotContain(server.Paths, p => p.StartsWith("/view"));
    }

    /// <summary>
    /// All paths sit under the test folder. Only the preflight file is actually written, holding
    /// min_vram_gb 8.
    /// </summary>
    VerifiedEngineProfile Python(string engine, string operation) => new(TestCatalog.Profile("voice", engine, operation), new Dictionary<string, string>
    {
        ["sdk_entrypoint"] = Path.Combine(c.Dir, "sdk", "run.py"), ["sdk_config"] = Path.Combine(c.Dir, "sdk", "configs", "unet.yaml"),
        ["model_entrypoint"] = Path.Combine(c.Dir, "models", "entry.py"), ["checkpoint"] = Path.Combine(c.Dir, "models", "ckpt", "latentsync.pt"),
        ["ffmpeg"] = CloudTestHost.Ffmpeg, ["preflight"] = Write("preflight.json", """{"min_vram_gb":8}"""),
    });
    /// <summary>
    /// An attempt whose id a-1 and task id t-1 reappear in the job as request_id and task_id.
    /// </summary>
    static readonly TaskAttempt Attempt = new("a-1", "t-1", 1, 1, "cosyvoice", "dispatching", "{}", null, null);
    static GenerationRequest Request(string parameters) => new("p", "e", "s", "r", "voice", Json(parameters), [], "k");

    [Fact]
    public void PythonJobCarriesNormalisedSegmentsOrLipsyncDefaultsAndPaths()
    {
        // The first segment carries line_index 7 and speed 1.2; the second adds a pause after it.
        var request = Request("""{"segments":[{"text":"你好","speaker":"甲","line_index":7,"speed":1.2},{"text":"再見","speaker":"乙","pause_after_ms":300}]}""");
        var job = PythonModelEngine.BuildJob(Python("cosyvoice", "audio.tts"), request, Attempt, "/stage", new Dictionary<string, string>());
        // line_index is renumbered by position, so 7 becomes 0.
        Assert.Equal([0, 1], job["request"]!["params"]!["parameters"]!["segments"]!.AsArray().Select(s => s!["line_index"]!.GetValue<int>()));
        // The caller's request still holds 7; the job was built from a copy of the segments.
        Assert.Equal(7, request.Parameters["segments"]![0]!["line_index"]!.GetValue<int>());
        // sdk_directory is the entrypoint's folder, and hf_cache sits under the stage folder.
        Assert.Equal(("cosyvoice", Path.Combine(c.Dir, "sdk"), Path.Combine("/stage", "hf-cache"), "1.0", "t-1", "a-1"),
            (job["engine_id"]!.GetValue<string>(), job["sdk_directory"]!.GetValue<string>(), job["hf_cache"]!.GetValue<string>(),
             job["request"]!["protocol_version"]!.GetValue<string>(), job["request"]!["task_id"]!.GetValue<string>(), job["request"]!["request_id"]!.GetValue<string>()));

        // Only steps is given; the video and audio paths come in as inputs.
        var lipsync = PythonModelEngine.BuildJob(Python("latentsync", "video.lipsync"), Request("""{"steps":30}"""), Attempt, "/stage",
            new Dictionary<string, string> { ["video"] = "/in/v.mp4", ["audio"] = "/in/a.wav" });
        // The missing guidance and seed are filled in after steps, with 1.5 and 0.
        Assert.Equal("""{"steps":30,"guidance":1.5,"seed":0}""", lipsync["request"]!["params"]!["parameters"]!.ToJsonString());
        // sdk_config and checkpoint are written relative to the sdk and models folders. The VRAM
        // minimum comes from the preflight file.
        Assert.Equal(("configs/unet.yaml", "ckpt/latentsync.pt", 8, "/in/a.wav"), (lipsync["sdk_config"]!.GetValue<string>(), lipsync["checkpoint"]!.GetValue<string>(),
            lipsync["lipsync_preflight"]!["min_vram_gb"]!.GetValue<int>(), lipsync["input_paths"]!["audio"]!.GetValue<string>()));
    }

    /// <summary>
    /// Rejected in turn: a speed of 3, an emotion field, an empty segment list with a top-level
    /// speed, steps of 101, an unknown strength, and an Ollama profile given to the Python engine.
    /// </summary>
    [Theory]
    [InlineData("cosyvoice", "audio.tts", """{"segments":[{"text":"你好","speaker":"甲","speed":3}]}""", true, "INPUT_INVALID")]
    [InlineData("cosyvoice", "audio.tts", """{"segments":[{"text":"你好","speaker":"甲","emotion":"sad"}]}""", true, "INPUT_INVALID")]
    [InlineData("cosyvoice", "audio.tts", """{"segments":[],"speed":1}""", true, "INPUT_INVALID")]
    [InlineData("latentsync", "video.lipsync", """{"steps":101}""", true, "INPUT_INVALID")]
    [InlineData("latentsync", "video.lipsync", """{"strength":1}""", true, "INPUT_INVALID")]
    [InlineData("ollama", "script.plan", "{}", true, "PROFILE_INVALID")]
    public void PythonJobRefusesBadSegmentsParametersAndEngines(string engine, string operation, string parameters, bool audio, string code) =>
        Assert.Equal(code, Code(() => PythonModelEngine.BuildJob(Python(engine, operation), Request(parameters), Attempt, "/stage",
            new Dictionary<string, string> { ["video"] = "/in/v.mp4", [audio ? "audio" : "voice"] = "/in/a.wav" })));

    [Fact]
    public async Task ResumedLocalPrepareStepFindsItsPlanInTheAttemptFolder()
    {
        // Registers a local plan profile and a local image profile; the catalogue is then signed.
        c.AddProfiles(TestCatalog.Profile("plan", "ollama", "script.plan"), TestCatalog.Profile("image", "comfyui", "image.generate"));
        c.Sign();
        var store = new StudioStore(Path.Combine(c.Dir, "studio")) { MediaProbePath = CloudTestHost.Ffprobe };
        store.Initialize();
        // This GenerationService has no cloud service, so every profile here is local.
        var generation = new GenerationService(store, c.Service());
        var pipeline = new FilmPipeline(store, generation, new RenderService(store, CloudTestHost.Ffmpeg));
        const string script = "小明走進雨中。";
        // Starts a StillStoryboard run with ReviewStoryboard set.
        var run = pipeline.Start(new FilmRequest(store.CreateProject("作品").Id, "", script, 0, [], Path.Combine(c.Dir, "film.mp4"), new("", "", false, null), FilmPipeline.StillStoryboard, ReviewStoryboard: true));

        // The prepare step was submitted and its local task finished before the app stopped: the
        // plan sits at attempts/<attempt>/storyboard.json, not under cloud-attempts.
        var profile = (await c.Service().GetVerifiedEngineProfilesAsync()).Single(p => p.Id == "plan");
        // The fingerprint ties the request to the verified profile, and prepare-1 is its
        // idempotency key.
        var request = new GenerationRequest(run.ProjectId, run.EpisodeId, null!, null!, "plan", new JsonObject { ["script"] = script, ["prepare"] = true }, [], "prepare-1", profile.Fingerprint);
        // The same serialized snapshot is stored on the task, the attempt and the pipeline step.
        var snapshot = JsonSerializer.Serialize(request);
        var task = store.CreateTask(run.ProjectId, "script.plan", snapshot, request.IdempotencyKey);
        // Begins the attempt on the GPU acquired for the task, under the ollama engine.
        var attempt = store.BeginAttempt(task, store.AcquireGpu(task), "ollama", snapshot);
        var plan = Path.Combine(store.DataDirectory, "attempts", attempt.Id, "storyboard.json");
        Directory.CreateDirectory(Path.GetDirectoryName(plan)!);
        File.WriteAllText(plan, Plan);
        // Marks the attempt as a success with no outputs, as if the app stopped right after it
        // finished.
        store.CompleteAttemptAfterConfirmedStop(attempt.Id, true, [], "{}");
        // The step is left running and points at the finished task, as an interrupted run would
        // leave it.
        store.SavePipelineStep(run.Id, FilmPipeline.Prepare, "", "running", task, null, "自動準備", snapshot);
        store.SetPipelineState(run.Id, "running", FilmPipeline.Prepare);

        // Sending the same request again returns the plan already in the attempt folder.
        Assert.Equal(plan, (await generation.GenerateAsync(request)).StoryboardPath);
        var resumed = await pipeline.ContinueAsync(run.Id);
        // The resumed run imports the plan and stops at the sheet review.
        Assert.Equal(("paused", FilmPipeline.Sheets), (resumed.State, resumed.Stage));
        Assert.Equal("小明走進雨中", Assert.Single(store.ListShots(resumed.EpisodeId)).Visual);
        // The step is marked succeeded and keeps the same task, so the plan was not generated
        // again.
        Assert.Equal(("succeeded", task), (store.GetPipelineStep(run.Id, FilmPipeline.Prepare, "")!.State, store.GetPipelineStep(run.Id, FilmPipeline.Prepare, "")!.TaskId));
    }
}
