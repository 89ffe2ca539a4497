/*
 * Turns patch-list text into entries of checksum, byte size and backslash-separated relative path,
 * one per matching line.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IxbeTro.Services;

/// <summary>
/// crcpatch.txt formatini parse eder.
/// Format: {hex crc} {size} [{sayi} {sayi}] {path}
/// </summary>
public sealed class CrcEntry
{
    public required uint Crc { get; init; }
    public required long Size { get; init; }
    /// <summary>Client yolu, '\' ile; okunurken '/' karakterleri '\' yapilir.</summary>
    public required string RelPath { get; init; }

    /// <summary>
    /// The optional number pair after the size is discarded, and the path takes the rest of the
    /// line, spaces included. "1a2b3c4d 1024 0 0 data/a.epk" gives Crc 0x1A2B3C4D, Size 1024 and
    /// RelPath data\a.epk, but "ab 10 5 x.txt" yields the path "5 x.txt".
    /// </summary>
    private static readonly Regex LineRx = new(
        @"^\s*(?<crc>[0-9a-fA-F]+)\s+(?<size>\d+)(?:\s+\d+\s+\d+)?\s+(?<path>.+?)\s*$",
        RegexOptions.Compiled);

    public static List<CrcEntry> ParseList(string text)
    {
        var entries = new List<CrcEntry>();
        var lines   = text.Split('\n');

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#') || line.StartsWith(';'))
                continue;

            var m = LineRx.Match(line);
            // Lines that do not match are skipped silently, whereas a crc value beyond 32 bits
            // throws OverflowException.
            if (!m.Success) continue;

            entries.Add(new CrcEntry
            {
                Crc     = Convert.ToUInt32(m.Groups["crc"].Value, 16),
                Size    = long.Parse(m.Groups["size"].Value),
                RelPath = m.Groups["path"].Value.Replace('/', '\\'),
            });
        }

        return entries;
    }
}
