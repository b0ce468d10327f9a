/*
 * Immutable record of cloud-upload and cost acceptances tied to one payload hash.
 */
namespace MiriLix.Core.Cloud;

/// <summary>
/// Record equality compares every field, including AcceptedAt and the default AdapterVersion.
/// </summary>
public sealed record CloudConsent(
    string Provider,
    string Model,
    string PayloadHash,
    DateTimeOffset AcceptedAt,
    bool AcceptUpload,
    bool AcceptUnknownCost,
    string AdapterVersion = "mirilix.cloud/3");
