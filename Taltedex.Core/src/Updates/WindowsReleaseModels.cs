/*
 * Immutable, value-compared records: a release holding its archive and checksum assets appears in
 * a check result and in a staged update with two directories.
 */
using System;

namespace Taltedex.Core.Updates;

public sealed record WindowsReleaseAsset(
    string Name,
    string DownloadUrl,
    long SizeBytes);

public sealed record WindowsReleaseInfo(
    string Tag,
    Version Version,
    string Name,
    string Notes,
    string HtmlUrl,
    WindowsReleaseAsset ZipAsset,
    WindowsReleaseAsset ChecksumsAsset,
    DateTimeOffset? PublishedAt);

/// <summary>
/// Release may be null, and ErrorMessage defaults to null when omitted.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateStatus Status,
    Version CurrentVersion,
    WindowsReleaseInfo? Release,
    string? ErrorMessage = null);

public sealed record StagedWindowsUpdate(
    WindowsReleaseInfo Release,
    string ContentDir,
    string StagingDir);
