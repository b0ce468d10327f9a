/*
 * Records for a schema-versioned catalog of profiles, each tying an engine operation to a runtime,
 * a model and its digest, and files keyed by string.
 */
namespace MiriLix.Core.Engines;

internal sealed record ProfileDefinition(
    string Id,
    string Name,
    string Engine,
    string Operation,
    string RuntimeVersion,
    string ModelName,
    string ModelDigest,
    bool WindowsGpuValidated,
    string EvidenceId,
    Dictionary<string, ProfileFile> Files);

internal sealed record ProfileCatalog(
    int SchemaVersion,
    IReadOnlyList<ProfileDefinition> Profiles);
