/*
 * Immutable positional records that carry bootstrap data between steps: an environment report, the
 * user's download and licence consent, per-package install progress, a package catalog, and a
 * per-package journal entry holding state and an optional error code.
 */
using MiriLix.Core.Engines;

namespace MiriLix.Core.Bootstrap;

/// <summary>
/// The trailing tool paths and engine capabilities default to null, so a report can be built
/// without them.
/// </summary>
public sealed record BootstrapReport(IReadOnlyList<EnvironmentCheck> Checks, IReadOnlyList<BootstrapPackage> Packages, bool Ready, string Summary, string? FfmpegPath = null, string? FfprobePath = null, string? FontPath = null, IReadOnlyList<EngineCapability>? EngineCapabilities = null);
public sealed record InstallConsent(bool AcceptDownloads, bool AcceptLicenses, IReadOnlyList<string> PackageIds);
public sealed record InstallProgress(string PackageId, string Stage, long ReceivedBytes, long TotalBytes, string Message);
public sealed record PackageCatalog(int SchemaVersion, bool ReleaseReady, string KeyId, IReadOnlyList<BootstrapPackage> Packages);
public sealed record InstallJournal(string PackageId, string Version, string State, DateTimeOffset UpdatedAt, string? ErrorCode);
