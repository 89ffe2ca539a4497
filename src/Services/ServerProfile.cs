/*
 * Defines the two fixed server profiles as static instances and lets callers list them or look one
 * up by key.
 */
using System.Windows.Media;

namespace IxbeTro.Services;

/// <summary>
/// Launcher'in desteklediği sunucu profili: anahtar, ad, slogan,
/// PKG.crc server_code degeri, renkler ve logo dosya adlari.
/// </summary>
public sealed class ServerProfile
{
    public required string Key          { get; init; }   // "astra" | "aeris"
    public required string Name         { get; init; }   // "ASTRA"
    public required string Tagline      { get; init; }   // "Seviye 55-120"
    public required int    ServerCode   { get; init; }
    public required Color  Accent       { get; init; }
    public required Color  Accent2      { get; init; }

    // Logo dosya adi adaylari (sirali).
    public required string[] LogoFiles  { get; init; }

    /// <summary>Desteklenen sunucu profilleri.</summary>
    public static ServerProfile[] All => [Astra, Aeris];

    /// <summary>
    /// The match ignores case, so "ASTRA" finds Astra, and an unknown or null key returns null. All
    /// builds a new array on each access, so changing it does not affect later lookups.
    /// </summary>
    public static ServerProfile? ByKey(string key)
        => All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

    // ── Profil tanimlari ────────────────────────────────────────────────
    public static readonly ServerProfile Astra = new()
    {
        Key        = "astra",
        Name       = "ASTRA",
        Tagline    = "Seviye 55-120",
        ServerCode = 2,
        Accent     = Color.FromRgb(224, 173,  85),
        Accent2    = Color.FromRgb(212, 155,  63),
        LogoFiles  = ["astra.png", "logo_astra.png", "astra_logo.png"],
    };

    /// <summary>
    /// Any added profile needs a Key that stays unique under case-insensitive comparison, because
    /// ByKey returns the first match and a later duplicate could never be found.
    /// </summary>
    public static readonly ServerProfile Aeris = new()
    {
        Key        = "aeris",
        Name       = "AERIS",
        Tagline    = "Seviye 1-99",
        ServerCode = 4,
        Accent     = Color.FromRgb(226,  76,  62),
        Accent2    = Color.FromRgb(158,  40,  30),
        LogoFiles  = ["aeris.png", "logo_aeris.png", "aeris_logo.png"],
    };
}
