using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IxbeTro.Services;

/// <summary>
/// Sunucunun yayinladigi metin2torrent.config.xml dosyasini parse eder.
/// Kritik alanlar: foreground_patch crcpatch_url & crcversion, run_path, notice_url.
/// </summary>
public sealed class TorrentConfig
{
    /// <summary>Oyun EXE yolu.</summary>
    public string? RunPath { get; init; }

    /// <summary>crcpatch.txt dosyasinin URL'i.</summary>
    public string? CrcPatchUrl { get; init; }

    /// <summary>Patch surum etiketi.</summary>
    public string? CrcVersion { get; init; }

    /// <summary>Duyuru URL'i.</summary>
    public string? NoticeUrl { get; init; }

    /// <summary>delete_info path degerleri — patch sonrasi silinecek dosyalar.</summary>
    public IReadOnlyList<string> Deletes { get; init; } = [];

    /// <summary>
    /// Malformed XML throws. Only the first foreground_patch element is read, and if it or an
    /// attribute is missing, the value is null rather than an error.
    /// </summary>
    public static TorrentConfig Parse(string xml)
    {
        var doc  = XDocument.Parse(xml);
        var root = doc.Root
            ?? throw new InvalidDataException("metin2torrent.config.xml: kok eleman yok.");

        var fg = root.Element("foreground_patch");

        // delete_info entries with a missing or blank path are skipped. The rest are trimmed, and
        // duplicates are kept in document order.
        var deletes = root.Elements("delete_info")
                          .Select(e => (string?)e.Attribute("path"))
                          .Where(p => !string.IsNullOrWhiteSpace(p))
                          .Select(p => p!.Trim())
                          .ToList();

        return new TorrentConfig
        {
            RunPath      = (string?)root.Attribute("run_path"),
            NoticeUrl    = (string?)root.Attribute("notice_url"),
            CrcPatchUrl  = (string?)fg?.Attribute("crcpatch_url"),
            CrcVersion   = (string?)fg?.Attribute("crcversion"),
            Deletes      = deletes,
        };
    }
}
