/*
 * Reads the launcher's URL settings XML from a path, from a string, or, when no file is on disk,
 * from a resource embedded in the assembly. Every route ends in Parse, which reads three
 * attributes of the root element.
 */
using System.Linq;
using System.IO;
using System.Xml.Linq;

namespace IxbeTro.Services;

/// <summary>
/// TorrentPatch.url.xml parse eder.
/// Format: <url localConfigPath="..." remoteConfigPath="..." languagePath="launcher/language.txt"/>
/// </summary>
public sealed class UrlConfig
{
    public required string LocalConfigPath { get; init; }
    public required string RemoteConfigPath { get; init; }
    public string? LanguagePath { get; init; }

    public static UrlConfig Load(string path)
    {
        // A missing or unreadable file throws here, and Load itself never falls back to the
        // embedded copy.
        var xml = File.ReadAllText(path);
        return Parse(xml);
    }

    public static UrlConfig Parse(string xml)
    {
        var doc = XDocument.Parse(xml);
        var root = doc.Root
            ?? throw new InvalidDataException("TorrentPatch.url.xml: kok eleman yok.");

        // A missing localConfigPath falls back to the default name, while a missing
        // remoteConfigPath throws. An attribute that is present but empty is kept as an empty
        // string.
        return new UrlConfig
        {
            LocalConfigPath  = (string?)root.Attribute("localConfigPath")
                                ?? "metin2torrent.config.xml",
            RemoteConfigPath = (string?)root.Attribute("remoteConfigPath")
                                ?? throw new InvalidDataException("TorrentPatch.url.xml: remoteConfigPath eksik."),
            LanguagePath     = (string?)root.Attribute("languagePath"),
        };
    }

    /// <summary>
    /// Disk'teki TorrentPatch.url.xml'i okur, yoksa gomulu kaynaktan okur.
    /// </summary>
    public static UrlConfig LoadDiskOrEmbedded(string diskPath)
    {
        // A disk file wins even when it is malformed: its parse error propagates instead of
        // falling back to the resource.
        if (File.Exists(diskPath))
            return Load(diskPath);

        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // Resource names carry a namespace prefix, so the lookup matches by suffix and takes the
        // first hit if several names end this way.
        var resName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("TorrentPatch.url.xml",
                                            StringComparison.OrdinalIgnoreCase));
        if (resName is not null)
        {
            using var stream = asm.GetManifestResourceStream(resName);
            if (stream is not null)
            {
                using var sr = new StreamReader(stream);
                return Parse(sr.ReadToEnd());
            }
        }

        throw new FileNotFoundException("TorrentPatch.url.xml (disk veya gomulu bulunamadi).");
    }
}
