/*
 * Decompresses LZO1X data whose first four bytes hold the expected output length as a
 * little-endian int. DecompressLz decodes in memory into an array of exactly that size. The file
 * variants run the same state machine over a StreamingInput, which pulls 1 MB blocks from the
 * source, and a StreamingOutput, which writes to disk, keeps a 64 KB ring of recent output for
 * back references and computes CRC-32 of everything written. Both paths reject a result whose
 * length differs from the header.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace IxbeTro.Services;

/// <summary>
/// Sadece LZO1X çözücü. .lz dosyasının ilk 4 baytı ham uzunluk (LE) başlığıdır;
/// dosyaya çözerken son 64 KB çıktı geri referanslar için bellekte tutulur.
/// </summary>
public static class MiniLzo
{
	/// <summary>
	/// Length is the number of bytes written to the file and Crc32 the finalised CRC-32 of those
	/// bytes.
	/// </summary>
	public readonly record struct FileResult( long Length, uint Crc32 );

	/// <summary>
	/// Literal reads an instruction expecting a literal run, FirstLiteral reads the instruction
	/// right after a run, Match decodes the match held in t, MatchDone reads the trailing literal
	/// count, and MatchNext copies those literals before the next match.
	/// </summary>
	private enum LzoState
	{
		Literal,
		FirstLiteral,
		Match,
		MatchDone,
		MatchNext
	}

	public static byte[] DecompressLz( byte[] lz )
	{
		if ( lz.Length < 4 ) throw new InvalidDataException( ".lz dosyasi cok kucuk (baslik yok)." );
		// A header value with the top bit set becomes negative and is rejected below.
		int rawLength = lz[ 0 ] | ( lz[ 1 ] << 8 ) | ( lz[ 2 ] << 16 ) | ( lz[ 3 ] << 24 );
		if ( rawLength < 0 ) throw new InvalidDataException( ".lz baslik boyutu gecersiz." );
		var output = new byte[ rawLength ];
		int written = Lzo1xDecompress( lz, 4, lz.Length - 4, output );
		if ( written != rawLength )
			throw new InvalidDataException( $".lz cozumu boyut uyusmazligi (beklenen {rawLength}, uretilen {written})." );
		return output;
	}

	public static FileResult DecompressLzToFile( byte[] lz, string outputPath, CancellationToken ct )
	{
		using var memory = new MemoryStream( lz, false );
		return DecompressLzStreamToFile( memory, outputPath, ct );
	}

	public static FileResult DecompressLzFileToFile( string inputPath, string outputPath, CancellationToken ct )
	{
		using var source = new FileStream( inputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan );
		return DecompressLzStreamToFile( source, outputPath, ct );
	}

	private static FileResult DecompressLzStreamToFile( Stream inputStream, string outputPath, CancellationToken ct )
	{
		Span<byte> header = stackalloc byte[ 4 ];
		// ReadExactly throws EndOfStreamException when the input holds fewer than four bytes.
		inputStream.ReadExactly( header );
		int rawLength = header[ 0 ] | ( header[ 1 ] << 8 ) | ( header[ 2 ] << 16 ) | ( header[ 3 ] << 24 );
		if ( rawLength < 0 ) throw new InvalidDataException( ".lz baslik boyutu gecersiz." );
		using var input = new StreamingInput( inputStream, ct );
		using var output = new StreamingOutput( outputPath, ct );
		int written = Lzo1xDecompressToStream( input, output );
		// Complete flushes the last pending bytes first, so both the decoder's count and the bytes
		// actually written are checked against the header.
		var result = output.Complete();
		if ( written != rawLength || result.Length != rawLength )
			throw new InvalidDataException( $".lz cozumu boyut uyusmazligi (beklenen {rawLength}, uretilen {result.Length})." );
		return result;
	}

	/// <summary>
	/// Buffered byte reader; Peek refills when the buffer is empty, and cancellation is checked
	/// once per refill. Read also remembers the last two bytes consumed, because MatchDone needs
	/// the byte two before the current position and the streaming decoder cannot index back.
	/// </summary>
	private sealed class StreamingInput : IDisposable
	{
		private const int BufferSize = 1024 * 1024;
		private readonly Stream _stream;
		private readonly CancellationToken _ct;
		private readonly byte[] _buffer = new byte[ BufferSize ];
		private int _index;
		private int _count;
		private byte _last;
		private byte _secondLast;

		public StreamingInput( Stream stream, CancellationToken ct ) { _stream = stream; _ct = ct; }
		public byte SecondLast => _secondLast;

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public byte Peek()
		{
			if ( _index == _count ) Fill();
			return _buffer[ _index ];
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public byte Read()
		{
			byte value = Peek();
			_index++;
			_secondLast = _last;
			_last = value;
			return value;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		private void Fill()
		{
			_ct.ThrowIfCancellationRequested();
			_count = _stream.Read( _buffer, 0, _buffer.Length );
			_index = 0;
			// Running out of input is an error because a complete stream ends with the
			// end-of-stream match code, not with the data.
			if ( _count == 0 ) throw new EndOfStreamException( "LZO girisi beklenmeden sona erdi." );
		}

		public void Dispose() { }
	}

	/// <summary>
	/// Every byte goes into both the 64 KB ring and a 1 MB pending buffer; pending is written and
	/// hashed when it fills and once more in Complete.
	/// </summary>
	private sealed class StreamingOutput : IDisposable
	{
		private const int HistorySize = 64 * 1024;
		private const int FlushSize = 1024 * 1024;
		private readonly FileStream _file;
		private readonly CancellationToken _ct;
		private readonly byte[] _history = new byte[ HistorySize ];
		private readonly byte[] _pending = new byte[ FlushSize ];
		private int _pendingCount;
		private long _position;
		private uint _crc = 0xFFFFFFFFu;
		private bool _completed;

		public StreamingOutput( string path, CancellationToken ct )
		{
			_ct = ct;
			_file = new FileStream( path, FileMode.Create, FileAccess.Write, FileShare.None, FlushSize, FileOptions.SequentialScan );
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public void Put( byte value )
		{
			// HistorySize is a power of two, so masking the low bits of the absolute position
			// indexes the ring modulo 64 KB.
			_history[ (int)_position & (HistorySize - 1) ] = value;
			_pending[ _pendingCount++ ] = value;
			_position++;
			if ( _pendingCount == _pending.Length ) FlushPending();
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public void PutFromHistory( int sourcePosition )
		{
			// A source more than 64 KB back has already been overwritten in the ring; at position
			// 70000, source 4000 is 66000 back and rejected.
			if ( sourcePosition < 0 || _position - sourcePosition > HistorySize )
				throw new InvalidDataException( "LZO gecmis mesafesi gecersiz." );
			Put( _history[ sourcePosition & (HistorySize - 1) ] );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		private void FlushPending()
		{
			_ct.ThrowIfCancellationRequested();
			_file.Write( _pending, 0, _pendingCount );
			// The CRC is fed the same span just written, so it covers exactly the file contents in
			// order.
			_crc = Crc32.Update( _crc, _pending.AsSpan( 0, _pendingCount ) );
			_pendingCount = 0;
		}

		public FileResult Complete()
		{
			// Complete may run only once per output.
			if ( _completed )
				throw new InvalidOperationException( "LZO cikti akisi zaten tamamlandi." );
			if ( _pendingCount > 0 ) FlushPending();
			_file.Flush( true );
			_completed = true;
			return new FileResult( _position, _crc ^ 0xFFFFFFFFu );
		}

		public void Dispose() => _file.Dispose();
	}

	/// <summary>
	/// Decodes from src starting at ipStart into dst and returns the number of bytes produced when
	/// the end-of-stream code is reached.
	/// </summary>
	public static int Lzo1xDecompress( byte[] src, int ipStart, int inLen, byte[] dst )
	{
		int ip = ipStart, op = 0, t = 0, m = 0;
		var state = LzoState.Literal;

		// An opening byte above 17 is a special start of t = byte - 17 literals: 22 copies five
		// literals and goes to FirstLiteral, while 18 to 20 leave one to three literals for
		// MatchNext.
		if ( src[ ip ] > 17 )
		{
			t = src[ ip++ ] - 17;
			if ( t < 4 ) state = LzoState.MatchNext;
			else
			{
				do dst[ op++ ] = src[ ip++ ]; while ( --t > 0 );
				state = LzoState.FirstLiteral;
			}
		}

		while ( true )
		{
			switch ( state )
			{
				case LzoState.Literal:
					// In Literal state, codes 0 to 15 mean a run of t + 3 literals, and code 0
					// takes an extended length: each following zero byte adds 255 and the next
					// nonzero byte adds 15 plus its value. For instruction bytes 00 00 05, t = 255
					// + 15 + 5 = 275, so 278 literals are copied.
					t = src[ ip++ ];
					if ( t >= 16 ) { state = LzoState.Match; break; }
					if ( t == 0 )
					{
						while ( src[ ip ] == 0 ) { t += 255; ip++; }
						t += 15 + src[ ip++ ];
					}
					// 3 literal zorunlu kopya
					dst[ op++ ] = src[ ip++ ];
					dst[ op++ ] = src[ ip++ ];
					dst[ op++ ] = src[ ip++ ];
					do dst[ op++ ] = src[ ip++ ]; while ( --t > 0 );
					state = LzoState.FirstLiteral;
					break;

				case LzoState.FirstLiteral:
					t = src[ ip++ ];
					if ( t >= 16 ) { state = LzoState.Match; break; }
					// Right after a literal run, codes below 16 mean a 3-byte match at distance
					// 2049 + (t >> 2) + (next << 2); t = 4 with next byte 1 gives distance 2054.
					m = op - (1 + 0x0800);
					m -= t >> 2;
					m -= src[ ip++ ] << 2;
					dst[ op++ ] = dst[ m++ ];
					dst[ op++ ] = dst[ m++ ];
					dst[ op++ ] = dst[ m ];
					state = LzoState.MatchDone;
					break;

				case LzoState.Match:
					// Codes 64 to 255 copy (t >> 5) + 1 bytes from distance 1 + ((t >> 2) & 7) +
					// (next << 3); code 64 with next byte 0 repeats the last 3 bytes' start,
					// copying 3 bytes from distance 1.
					if ( t >= 64 )
					{
						m = op - 1;
						m -= ( t >> 2 ) & 7;
						m -= src[ ip++ ] << 3;
						t = ( t >> 5 ) - 1;
					}
					else if ( t >= 32 )
					{
						// Codes 32 to 63 copy (t & 31) + 2 bytes, extended like literal lengths
						// when zero, from distance 1 + (b0 >> 2) + (b1 << 6); the low two bits of
						// b0 are left for MatchDone.
						t &= 31;
						if ( t == 0 )
						{
							while ( src[ ip ] == 0 ) { t += 255; ip++; }
							t += 31 + src[ ip++ ];
						}
						m = op - 1;
						m -= ( src[ ip ] >> 2 ) + ( src[ ip + 1 ] << 6 );
						ip += 2;
					}
					else if ( t >= 16 )
					{
						// Codes 16 to 31 add 0x4000 to the distance, plus 0x4000 more when bit 3
						// is set, and copy (t & 7) + 2 bytes; a zero remaining distance before
						// adding 0x4000 is the end-of-stream code.
						m = op;
						m -= ( t & 8 ) << 11;
						t &= 7;
						if ( t == 0 )
						{
							while ( src[ ip ] == 0 ) { t += 255; ip++; }
							t += 7 + src[ ip++ ];
						}
						m -= ( src[ ip ] >> 2 ) + ( src[ ip + 1 ] << 6 );
						ip += 2;
						if ( m == op ) return op; // EOF
						m -= 0x4000;
					}
					else
					{
						// After a match, codes 0 to 15 mean a 2-byte match at distance 1 + (t >>
						// 2) + (next << 2).
						m = op - 1;
						m -= t >> 2;
						m -= src[ ip++ ] << 2;
						dst[ op++ ] = dst[ m++ ];
						dst[ op++ ] = dst[ m ];
						state = LzoState.MatchDone;
						break;
					}

					// Eşleşme kopyası
					dst[ op++ ] = dst[ m++ ];
					dst[ op++ ] = dst[ m++ ];
					do dst[ op++ ] = dst[ m++ ]; while ( --t > 0 );
					state = LzoState.MatchDone;
					break;

				case LzoState.MatchDone:
					// src[ip - 2] is the instruction byte for one-extra-byte forms and the first
					// distance byte for two-byte forms; its low two bits give 0 to 3 trailing
					// literals, and 0 returns to Literal.
					t = src[ ip - 2 ] & 3;
					state = t == 0 ? LzoState.Literal : LzoState.MatchNext;
					break;

				case LzoState.MatchNext:
					// Copies the 1 to 3 trailing literals; the byte after them is always treated
					// as a match instruction.
					do dst[ op++ ] = src[ ip++ ]; while ( --t > 0 );
					t = src[ ip++ ];
					state = LzoState.Match;
					break;
			}
		}
	}

	/// <summary>
	/// Runs the same state machine as Lzo1xDecompress, with op counting output and also serving as
	/// the absolute position for PutFromHistory; SecondLast stands in for src[ip - 2].
	/// </summary>
	private static int Lzo1xDecompressToStream( StreamingInput src, StreamingOutput dst )
	{
		int op = 0, t = 0, m = 0;
		var state = LzoState.Literal;

		if ( src.Peek() > 17 )
		{
			t = src.Read() - 17;
			if ( t < 4 ) state = LzoState.MatchNext;
			else
			{
				do { dst.Put( src.Read() ); op++; } while ( --t > 0 );
				state = LzoState.FirstLiteral;
			}
		}

		while ( true )
		{
			switch ( state )
			{
				case LzoState.Literal:
					t = src.Read();
					if ( t >= 16 ) { state = LzoState.Match; break; }
					if ( t == 0 )
					{
						while ( src.Peek() == 0 ) { t += 255; src.Read(); }
						t += 15 + src.Read();
					}
					// 3 literal zorunlu kopya
					dst.Put( src.Read() ); op++;
					dst.Put( src.Read() ); op++;
					dst.Put( src.Read() ); op++;
					do { dst.Put( src.Read() ); op++; } while ( --t > 0 );
					state = LzoState.FirstLiteral;
					break;

				case LzoState.FirstLiteral:
					t = src.Read();
					if ( t >= 16 ) { state = LzoState.Match; break; }
					m = op - (1 + 0x0800);
					m -= t >> 2;
					m -= src.Read() << 2;
					dst.PutFromHistory( m++ ); op++;
					dst.PutFromHistory( m++ ); op++;
					dst.PutFromHistory( m ); op++;
					state = LzoState.MatchDone;
					break;

				case LzoState.Match:
					if ( t >= 64 )
					{
						m = op - 1;
						m -= ( t >> 2 ) & 7;
						m -= src.Read() << 3;
						t = ( t >> 5 ) - 1;
					}
					else if ( t >= 32 )
					{
						t &= 31;
						if ( t == 0 )
						{
							while ( src.Peek() == 0 ) { t += 255; src.Read(); }
							t += 31 + src.Read();
						}
						m = op - 1;
						// The low distance byte is read into its own variable before the high
						// byte.
						int low = src.Read();
						m -= ( low >> 2 ) + ( src.Read() << 6 );
					}
					else if ( t >= 16 )
					{
						m = op;
						m -= ( t & 8 ) << 11;
						t &= 7;
						if ( t == 0 )
						{
							while ( src.Peek() == 0 ) { t += 255; src.Read(); }
							t += 7 + src.Read();
						}
						int low = src.Read();
						m -= ( low >> 2 ) + ( src.Read() << 6 );
						if ( m == op ) return op; // EOF
						m -= 0x4000;
					}
					else
					{
						m = op - 1;
						m -= t >> 2;
						m -= src.Read() << 2;
						dst.PutFromHistory( m++ ); op++;
						dst.PutFromHistory( m ); op++;
						state = LzoState.MatchDone;
						break;
					}

					// Eşleşme kopyası
					dst.PutFromHistory( m++ ); op++;
					dst.PutFromHistory( m++ ); op++;
					do { dst.PutFromHistory( m++ ); op++; } while ( --t > 0 );
					state = LzoState.MatchDone;
					break;

				case LzoState.MatchDone:
					// SecondLast is the byte read two before the current position, the same byte
					// the array decoder reads as src[ip - 2].
					t = src.SecondLast & 3;
					state = t == 0 ? LzoState.Literal : LzoState.MatchNext;
					break;

				case LzoState.MatchNext:
					do { dst.Put( src.Read() ); op++; } while ( --t > 0 );
					t = src.Read();
					state = LzoState.Match;
					break;
			}
		}
	}
}
