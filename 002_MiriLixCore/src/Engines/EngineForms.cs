/*
 * Builds the input form for an engine profile and normalizes dubbing parameters. The engines
 * "ollama", "cosyvoice" and "latentsync" get fixed schemas. Any other engine's form is read from
 * the profile's descriptor JSON file. Normalize turns a flat cosyvoice parameter object into a
 * one-element "segments" array.
 */
using System.Text.Json.Nodes;
namespace MiriLix.Core.Engines;
/// <summary>An engine's input form: a schema per parameter, and each input role's media kind.</summary>
public sealed record EngineForm(JsonObject Parameters, IReadOnlyDictionary<string,string> Inputs);
internal static class EngineForms {
    internal static EngineForm For(VerifiedEngineProfile profile) {
        if (profile.Definition.Engine=="ollama")
            return new(new() {["script"]=new JsonObject {["type"]="string",["label"]="劇本原文",["max_length"]=200000}},new Dictionary<string,string>());
        if (profile.Definition.Engine=="cosyvoice")
            return new(new() {
                ["text"]=new JsonObject {["type"]="string",["label"]="配音台詞",["max_length"]=10000},
                ["speaker"]=new JsonObject {["type"]="string",["label"]="已安裝模型的說話者名稱",["max_length"]=200},
                ["speed"]=new JsonObject{["type"]="number",["label"]="語速",["default"]=1.0,["minimum"]=0.5,["maximum"]=2.0}},
                new Dictionary<string,string>());
        if (profile.Definition.Engine=="latentsync") return new(new() {
            ["steps"]=new JsonObject {["type"]="integer",["label"]="推論步數",["default"]=20,["minimum"]=1,["maximum"]=100},
            ["guidance"]=new JsonObject{["type"]="number",["label"]="對嘴引導強度",["default"]=1.5,["minimum"]=0,["maximum"]=10},
            ["seed"]=new JsonObject{["type"]="integer",["label"]="隨機種子",["default"]=0,["minimum"]=0,["maximum"]=int.MaxValue}},
            new Dictionary<string,string>{["video"]="video",["audio"]="audio"});
        // The descriptor must parse as a JSON object, otherwise PROFILE_INVALID is thrown.
        var js=JsonNode.Parse(File.ReadAllText(profile.File("descriptor")))as JsonObject??throw new StudioException("PROFILE_INVALID","工作流描述無效。");
        var properties=new JsonObject();var parameters=js["parameters"]as JsonObject;
        // A descriptor without a "parameters" object yields an empty schema rather than an error.
        if(parameters is not null)foreach(var p in parameters){
            var field=new JsonObject();
            // Only these seven schema keys are copied, and any other key in the descriptor is
            // dropped. DeepClone is needed because a JsonNode can belong to only one parent.
            foreach(var key in new[]{"type","label","default","minimum","maximum","max_length","enum"})
                if(p.Value?[key] is not null)field[key]=p.Value[key]!.DeepClone();
            properties[p.Key]=field;
        }
        var inputs=new Dictionary<string,string>();
        if(js["inputs"] is JsonObject ins)foreach(var i in ins){
            // Each input role must declare a kind, and a missing kind or a null entry throws.
            var kind=i.Value?["kind"]?.ToString()??throw new StudioException("PROFILE_INVALID","工作流輸入必須明確定義媒體類型。");
            if(kind is not("image" or "audio" or "video" or "mask"))throw new StudioException("PROFILE_INVALID","工作流輸入類型無效。");
            inputs[i.Key]=kind;
        }
        return new(properties,inputs);
    }
    internal static JsonObject Normalize(VerifiedEngineProfile profile, JsonObject parameters) {
        // Objects that already carry "segments", and every non-cosyvoice engine, are returned as
        // the same instance.
        if(profile.Definition.Engine!="cosyvoice"||parameters.ContainsKey("segments"))return parameters;
        // Any key other than the three schema keys is rejected, so {"text":"hi","pitch":1} throws
        // INPUT_INVALID.
        if(parameters.Any(static p=>p.Key is not("text" or "speaker" or "speed")))throw new StudioException("INPUT_INVALID","配音參數無效。");
        return new JsonObject {["segments"]=new JsonArray {new JsonObject {
            ["text"]=parameters["text"]?.DeepClone(),
            ["speaker"]=parameters["speaker"]?.DeepClone(),
            ["speed"]=parameters["speed"]?.DeepClone()??JsonValue.Create(1.0),
            ["line_index"]=0,["pause_after_ms"]=0}}};
    }
}
