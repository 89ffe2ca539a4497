/*
 * Appends timestamped lines to launcher.log beside the executable, with one lock so concurrent
 * writers never interleave. Once the file passes 2 MB it is moved to launcher.log.old, replacing
 * any earlier copy, before the next line is written. Every failure inside Write is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxbeTro.Services;

/// <summary>Kullanıcı makinesinde teşhis için dosya günlüğü. Başarısız indirme detayı kaybolmaz.</summary>
public static class DiagnosticsLog
{
	private static readonly object Sync = new();
	public static string FilePath { get; } = Path.Combine( AppContext.BaseDirectory, "launcher.log" );

	public static void Write( string message )
	{
		try
		{
			lock ( Sync )
			{
				Directory.CreateDirectory( Path.GetDirectoryName( FilePath )! );
				if ( File.Exists( FilePath ) && new FileInfo( FilePath ).Length > 2 * 1024 * 1024 )
				{
					string previous = FilePath + ".old";
					File.Move( FilePath, previous, true );
				}
				File.AppendAllText( FilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}", new UTF8Encoding( false ) );
			}
		}
		catch
		{
			// Günlük yazılamayan ortamda kurulum yine de devam etmelidir.
		}
	}

	public static void Write( string message, Exception ex ) => Write( $"{message}; error={Describe( ex )}" );

	public static string Describe( Exception ex )
	{
		var parts = new List<string>();
		// Walks the InnerException chain from outer to inner and renders each link as type,
		// message and HResult in eight hex digits, joined by " --> ".
		for ( Exception? current = ex; current is not null; current = current.InnerException )
			parts.Add( $"{current.GetType().FullName}: {current.Message} (0x{current.HResult:X8})" );
		return string.Join( " --> ", parts );
	}
}
