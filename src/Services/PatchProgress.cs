/*
 * Data carriers for patch reporting. PatchProgress is an immutable snapshot built from init-only
 * properties, so any change means a new object, and PatchResult holds the final outcome.
 */
namespace IxbeTro.Services;

/// <summary>
/// Values run from 0 to 8 in declaration order, so LoadingConfig and LoadingList sit numerically
/// after Error, and reordering the members changes their underlying ints.
/// </summary>
public enum PatchPhase
{
    Init,
    Checking,
    Downloading,
    Deleting,
    UpToDate,
    Done,
    Error,
    LoadingConfig,
    LoadingList,
}

public sealed class PatchProgress
{
    public PatchPhase Phase        { get; init; }
    public int FilesTotal          { get; init; }
    public int FilesDone           { get; init; }
    public double OverallPercent   { get; init; }
    public double FilePercent      { get; init; }
    public double SpeedBytesPerSec { get; init; }
    public string? ErrorMessage    { get; init; }

    /// <summary>Gosterilen durum satiri — Phase'den bagimsiz, ozgur metin.</summary>
    public string StatusText { get; init; } = "";

    /// <summary>Su an islenen dosyanin adi (ekranda gostermek icin).</summary>
    public string CurrentFile { get; init; } = "";
}

public sealed class PatchResult
{
    public required bool Success       { get; init; }
    public string? RunPath             { get; init; }
    public int UpdatedFiles            { get; init; }
    public string? ErrorMessage        { get; init; }
}
