/*
 * Declares immutable positional records for projects, episodes, script revisions, import reports,
 * adapter metadata and media properties; each gets value equality and with-expression copying from
 * the record syntax.
 */
namespace MiriLix.Core;

public record Project(string Id, string Title);
public record Episode(string Id, string ProjectId, string Title);
public record ScriptRevision(string Id, string EpisodeId, int Revision, string Text);
/// <summary>
/// Record equality compares Limitations by list reference, not by its contents.
/// </summary>
public record LegacyImportReport(
    int Projects,
    int Episodes,
    int Scripts,
    int Shots,
    int Assets,
    IReadOnlyList<string> Limitations);
public record LoraAdapter(
    string Id,
    string ProjectId,
    string Name,
    string Path,
    string Sha256,
    long Bytes,
    string License,
    string BaseFamily,
    string Operation,
    string Status,
    string Reason);
public record MediaInfo(string Kind, int Width, int Height, double DurationSeconds, bool HasAudio);
