/*
 * Immutable record holding a payload's version, Sha256 string, byte counts and list of package
 * files.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace MiriLix.Core.Bootstrap;

public sealed record ApplicationPayload(string Version, string Sha256, long Bytes, long InstalledBytes, IReadOnlyList<PackageFile> Files);
