/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320) over byte arrays or a whole file.
 * It uses eight lookup tables so the main loop consumes eight bytes per step. Update carries the
 * raw register without the initial or final inversion, so callers start from 0xFFFFFFFF, feed
 * chunks in order and XOR the result with 0xFFFFFFFF at the end. Compute, ComputeFileAsync and the
 * LZO file writer all follow that pattern.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace IxbeTro.Services;

/// <summary>IEEE CRC32; bellek ya da dosya üzerinden hesaplanır.</summary>
public static class Crc32
{
	private static readonly uint[][] T = BuildTables();

	private static uint[][] BuildTables()
	{
		var t = new uint[8][];
		for ( int k = 0; k < 8; k++ )
			t[ k ] = new uint[ 256 ];
		for ( uint i = 0; i < 256; i++ )
		{
			uint c = i;
			for ( int k = 0; k < 8; k++ )
				c = ( c & 1 ) != 0 ? 0xEDB88320u ^ ( c >> 1 ) : c >> 1;
			t[ 0 ][ i ] = c;
		}
		// Table k gives the register effect of a byte followed by k zero bytes, built by pushing
		// each table 0 result through one more byte step; this lets Update combine eight bytes
		// with independent lookups.
		for ( uint i = 0; i < 256; i++ )
		{
			uint c = t[ 0 ][ i ];
			for ( int k = 1; k < 8; k++ )
			{
				c = ( c >> 8 ) ^ t[ 0 ][ c & 0xFF ];
				t[ k ][ i ] = c;
			}
		}
		return t;
	}

	internal static uint Update( uint crc, ReadOnlySpan<byte> data )
	{
		int pos = 0, length = data.Length;
		var t = T;

		while ( length >= 8 )
		{
			// The first four bytes are folded into the register little-endian; the next four are
			// looked up separately in tables 3 to 0, so t[7] handles the earliest byte and t[0]
			// the latest.
			crc ^= (uint)(
				data[ pos ] |
				( data[ pos + 1 ] << 8 ) |
				( data[ pos + 2 ] << 16 ) |
				( data[ pos + 3 ] << 24 )
			);

			uint high = (uint)(
				data[ pos + 4 ] |
				( data[ pos + 5 ] << 8 ) |
				( data[ pos + 6 ] << 16 ) |
				( data[ pos + 7 ] << 24 )
			);

			crc = t[ 7 ][ crc & 0xFF ] ^ t[ 6 ][ ( crc >> 8 ) & 0xFF ] ^ t[ 5 ][ ( crc >> 16 ) & 0xFF ] ^ t[ 4 ][ crc >> 24 ] ^
				  t[ 3 ][ high & 0xFF ] ^ t[ 2 ][ ( high >> 8 ) & 0xFF ] ^ t[ 1 ][ ( high >> 16 ) & 0xFF ] ^ t[ 0 ][ high >> 24 ];

			pos += 8;
			length -= 8;
		}

		// The remaining 0 to 7 bytes use the classic one-byte step.
		while ( length-- > 0 )
			crc = t[ 0 ][ ( crc ^ data[ pos++ ] ) & 0xFF ] ^ ( crc >> 8 );

		return crc;
	}

	public static uint Compute( byte[] data, int offset, int count )
		=> Update( 0xFFFFFFFFu, data.AsSpan( offset, count ) ) ^ 0xFFFFFFFFu;

	public static uint Compute( byte[] data ) => Compute( data, 0, data.Length );

	public static async Task<uint> ComputeFileAsync( string path, CancellationToken ct )
	{
		uint crc = 0xFFFFFFFFu;
		var buffer = new byte[ 1024 * 1024 ];
		await using var fs = new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, true );
		int read;
		// The buffer is reused, so only the first read bytes of each chunk are hashed.
		while ( (read = await fs.ReadAsync( buffer.AsMemory( 0, buffer.Length ), ct )) > 0 )
			crc = Update( crc, buffer.AsSpan( 0, read ) );
		return crc ^ 0xFFFFFFFFu;
	}

	/// <summary>Küçük harfli, 8 haneli hex.</summary>
	public static string ToHex( uint crc ) => crc.ToString( "x8" );
}
