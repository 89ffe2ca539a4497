/*
 * Resolves UI strings from an embedded translations.json that maps a language code to a
 * key-to-text dictionary. Init must run first: it loads the table, takes the current UI culture's
 * two-letter code, and falls back to the English table when that code has no entry. Before Init,
 * or if loading fails, every lookup returns the key itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace IxbeTro.Services;

/// <summary>
/// Arayüz dil desteği. Çözümleme Windows UI kültürünü izler; o dil yoksa İngilizce kullanılır.
/// Çeviriler gömülü translations.json kaynağından okunur. Çeviri yoksa anahtarın kendisi gösterilir.
/// </summary>
public static class Loc
{
	public static string Lang { get; private set; } = "en";

	private static Dictionary<string, Dictionary<string, string>> _all = new();
	private static Dictionary<string, string> _cur = new();
	private static Dictionary<string, string> _en = new();

	public static void Init()
	{
		LoadTranslations();
		_en = _all.TryGetValue( "en", out var en ) ? en : new();
		string lang;
		try { lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant(); }
		catch { lang = "en"; }
		// Lang keeps the detected code even when no table exists for it, so it can name a language
		// whose texts are actually English.
		Lang = lang;
		_cur = _all.TryGetValue( lang, out var c ) ? c : _en;
	}

	public static string T( string key )
	{
		// Lookup order is current language, then English, then the key; a key missing only from
		// the current table shows its English text.
		if ( _cur.TryGetValue( key, out var v ) ) return v;
		if ( _en.TryGetValue( key, out var v2 ) ) return v2;
		return key;
	}

	public static string T( string key, params object[] args )
	{
		// If the text's placeholders cannot be filled from args, string.Format throws and the
		// unformatted text is returned instead.
		try { return string.Format( T( key ), args ); }
		catch { return T( key ); }
	}

	private static void LoadTranslations()
	{
		try
		{
			var asm = Assembly.GetExecutingAssembly();
			// Matches the first resource whose name ends with translations.json, whatever
			// namespace prefix it carries.
			var resource = asm.GetManifestResourceNames().FirstOrDefault( n => n.EndsWith( "translations.json", StringComparison.OrdinalIgnoreCase ) );
			if ( resource is null ) return;
			using var stream = asm.GetManifestResourceStream( resource );
			if ( stream is null ) return;
			using var reader = new StreamReader( stream, Encoding.UTF8 );
			var d = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>( reader.ReadToEnd() );
			if ( d is not null ) _all = d;
		}
		catch { /* Çeviri okunamazsa arayüz anahtar metniyle devam eder. */ }
	}
}
