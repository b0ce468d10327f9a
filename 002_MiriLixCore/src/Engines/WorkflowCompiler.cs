/*
 * Turns a workflow template into a runnable node graph for an engine. Compile clones the template
 * and checks each node's class_type against the engine's object info. Bind then writes the
 * parameters and uploaded input names that the descriptor declares into node inputs. ValidScalar
 * checks each parameter's type, enum and range. An optional input with no upload is removed by
 * Prune, which rewires dependents to the removed node's conditioning input. Any mismatch throws a
 * StudioException with a code, and the template itself is left untouched.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace MiriLix.Core.Engines;

internal static class WorkflowCompiler
{
    /// <summary>
    /// Applies a descriptor's parameters and inputs to a clone of its template, checking
    /// each against the descriptor and the engine's known node types.
    /// </summary>
    internal static JsonObject Compile(JsonObject template, JsonObject descriptor,
        JsonObject parameters, IReadOnlyDictionary<string, string> inputNames,
        JsonObject objectInfo)
    {
        // Compile works on a clone so the template can be reused, and every node needs a
        // class_type known to objectInfo plus an inputs object.
        var graph = (JsonObject)template.DeepClone();
        foreach (var node in graph)
        {
            var type = node.Value?["class_type"]?.GetValue<string>();
            if (type is null || objectInfo[type] is null || node.Value?["inputs"] is not JsonObject)
                throw new StudioException("NODE_VERSION_MISMATCH", "工作流節點不存在。");
        }

        var bindings = descriptor["parameters"] as JsonObject ?? [];
        // A parameter name the descriptor does not declare rejects the whole call rather than
        // being ignored.
        if (parameters.Any(p => !bindings.ContainsKey(p.Key)))
            throw new StudioException("INPUT_INVALID", "工作流不接受額外參數。");
        foreach (var (name, desc) in bindings)
        {
            var binding = desc as JsonObject ?? throw new StudioException("WORKFLOW_INVALID", "參數描述無效。");
            // A missing parameter falls back to the descriptor default, which must pass the same
            // checks; with neither, value is null and the JsonValue test throws.
            var value = parameters[name] ?? binding["default"];
            if (value is not JsonValue scalar || !ValidScalar(scalar, binding))
                throw new StudioException("INPUT_INVALID", "工作流參數不符合範圍：" + name);
            Bind(graph, binding, value);
        }

        var inputs = descriptor["inputs"] as JsonObject ?? [];
        // Every uploaded role must be declared, and every declared role must either be uploaded or
        // be optional.
        if (inputNames.Keys.Any(k => !inputs.ContainsKey(k)))
            throw new StudioException("INPUT_INVALID", "輸入素材角色不符。");
        var boundInputs = 0;
        foreach (var (name, value) in inputs)
        {
            var binding = (JsonObject)value!;
            var optional = binding["optional"]?.GetValue<bool>() ?? false;
            if (inputNames.TryGetValue(name, out var uploaded))
            {
                Bind(graph, binding, JsonValue.Create(uploaded));
                boundInputs++;
            }
            else if (optional) Prune(graph, binding);
            else throw new StudioException("INPUT_INVALID", "輸入素材角色不符。");
        }
        // Only uploaded inputs count, so with min_inputs 1 and two optional inputs both missing,
        // both are pruned, boundInputs stays 0 and the call throws.
        var minimum = descriptor["min_inputs"]?.GetValue<int>() ?? 0;
        if (boundInputs < minimum)
            throw new StudioException("COMPOSE_REFERENCE_REQUIRED",
                "帶定妝圖生圖至少需要一張已核可的角色定妝圖或場景圖。");

        var outputs = descriptor["outputs"] as JsonArray;
        // Output nodes are checked after pruning, so an output that Prune removed makes the
        // workflow invalid.
        if (outputs is null || outputs.Count == 0 ||
            outputs.Any(o => graph[o?["node_id"]?.ToString() ?? ""] is null))
            throw new StudioException("WORKFLOW_INVALID", "工作流沒有有效輸出節點。");
        return graph;
    }

    private static bool ValidScalar(JsonValue value, JsonObject binding)
    {
        var type = binding["type"]?.ToString();
        // Strings are capped at 20000 characters when max_length is absent, and an unknown type
        // always fails.
        bool shapeOk = type switch
        {
            "string" => value.TryGetValue<string>(out var text) &&
                text.Length <= (binding["max_length"]?.GetValue<int>() ?? 20000),
            "integer" => value.TryGetValue<long>(out _),
            "number" => value.TryGetValue<double>(out var number) && double.IsFinite(number),
            "boolean" => value.TryGetValue<bool>(out _),
            _ => false
        };
        if (!shapeOk) return false;
        if (binding["enum"] is JsonArray options &&
            !options.Any(option => JsonNode.DeepEquals(option, value))) return false;
        if (type is "integer" or "number")
        {
            // Integers and numbers are compared as doubles read from their JSON text, so 7 passes
            // a 1 to 10 range and 12 fails.
            var measured = double.Parse(value.ToJsonString(), CultureInfo.InvariantCulture);
            if (binding["minimum"] is { } minimum && measured < minimum.GetValue<double>() ||
                binding["maximum"] is { } maximum && measured > maximum.GetValue<double>()) return false;
        }
        return true;
    }

    private static void Bind(JsonObject graph, JsonObject binding, JsonNode? value)
    {
        var nodeId = binding["node_id"]?.ToString() ?? "";
        var inputName = binding["input"]?.ToString() ?? "";
        // Bind only overwrites an input key that already exists and never adds one.
        if (graph[nodeId]?["inputs"] is not JsonObject inputs || !inputs.ContainsKey(inputName))
            throw new StudioException("NODE_VERSION_MISMATCH", "工作流綁定不存在。");
        // The value is cloned because a node can have only one parent, and defaults still belong
        // to the descriptor.
        inputs[inputName] = value!.DeepClone();
    }

    private static void Prune(JsonObject graph, JsonObject binding)
    {
        // doomed holds the binding's own node first, then the listed upstream ids, without
        // duplicates.
        var doomed = new List<string>();
        var id = binding["node_id"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(id)) doomed.Add(id);
        if (binding["prune"] is JsonArray ids)
            foreach (var raw in ids)
            {
                var upstream = raw?.GetValue<string>();
                if (!string.IsNullOrEmpty(upstream) && !doomed.Contains(upstream)) doomed.Add(upstream);
            }

        // A removed node's own conditioning input takes its place wherever it was referenced.
        var replacements = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var nodeId in doomed)
        {
            if (graph[nodeId]?["inputs"] is not JsonObject inputs)
                throw new StudioException("WORKFLOW_INVALID", "可選輸入要移除的節點不存在。");
            // Only doomed nodes that have a conditioning input get a replacement.
            if (inputs["conditioning"] is { } original) replacements[nodeId] = original.DeepClone();
        }

        foreach (var (key, node) in graph)
        {
            if (doomed.Contains(key)) continue;
            if (node?["inputs"] is not JsonObject inputs) continue;
            // Inputs are copied to an array because the loop rewrites entries while it enumerates
            // them.
            foreach (var (input, value) in inputs.ToArray())
            {
                // A link is an array whose first element is the upstream node id, so ["12", 0]
                // pointing at doomed node "12" becomes a clone of that node's conditioning.
                if (value is not JsonArray edge || edge.Count == 0) continue;
                var upstream = edge[0]?.GetValue<string>();
                if (upstream is null || !doomed.Contains(upstream)) continue;
                if (!replacements.TryGetValue(upstream, out var replacement))
                    throw new StudioException("WORKFLOW_INVALID", "可選輸入移除後仍有節點依賴該素材。");
                inputs[input] = replacement!.DeepClone();
            }
        }

        // Nodes are removed only after rewiring, so the lookups made during the loop still find
        // them.
        foreach (var nodeId in doomed) graph.Remove(nodeId);
    }
}
