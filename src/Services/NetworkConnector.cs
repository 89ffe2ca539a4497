/*
 * Supplies a connect callback for SocketsHttpHandler. It resolves the host, orders the addresses
 * IPv4 first, alternating with IPv6, and starts a TCP dial for each in 250 ms steps, returning the
 * first stream that connects. All attempts share one linked cancellation source; once there is a
 * winner or every attempt has failed, the rest are cancelled and any streams they still produce
 * are disposed. Each step is logged to DiagnosticsLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace IxbeTro.Services;

/// <summary>
/// Sorunlu bir IPv6 yolu indirmeyi durdurmasın diye adresler IPv4 öncelikli, IPv4/IPv6
/// dönüşümlü sırayla ve kısa gecikmelerle denenir; ilk bağlanan adres kazanır.
/// </summary>
internal static class NetworkConnector
{
	public static async ValueTask<Stream> ConnectAsync( SocketsHttpConnectionContext context, CancellationToken ct )
	{
		var endpoint = context.DnsEndPoint;
		var addresses = await Dns.GetHostAddressesAsync( endpoint.Host, ct );
		// proxyEndpoint records whether the host being dialled differs from the request URI's
		// host.
		DiagnosticsLog.Write( $"Connect DNS; host={endpoint.Host}; port={endpoint.Port}; addresses={string.Join( ",", addresses.Select( a => a.ToString() ) )}; proxyEndpoint={!string.Equals( endpoint.Host, context.InitialRequestMessage.RequestUri?.Host, StringComparison.OrdinalIgnoreCase )}" );
		return await ConnectResolvedAsync( addresses, endpoint.Port, ct, DialAsync );
	}

	internal static async Task<Stream> ConnectResolvedAsync( IPAddress[] addresses, int port, CancellationToken ct, Func<IPAddress, int, CancellationToken, Task<Stream>> dial )
	{
		ct.ThrowIfCancellationRequested();
		// Duplicates and other address families are dropped; [v6a, v4a, v4b, v6b] is ordered v4a,
		// v6a, v4b, v6b.
		var ipv4 = new Queue<IPAddress>( addresses.Distinct().Where( a => a.AddressFamily == AddressFamily.InterNetwork ) );
		var ipv6 = new Queue<IPAddress>( addresses.Distinct().Where( a => a.AddressFamily == AddressFamily.InterNetworkV6 ) );
		var ordered = new List<IPAddress>();
		while ( ipv4.Count > 0 || ipv6.Count > 0 )
		{
			if ( ipv4.Count > 0 ) ordered.Add( ipv4.Dequeue() );
			if ( ipv6.Count > 0 ) ordered.Add( ipv6.Dequeue() );
		}
		// HostNotFound is raised when DNS returned no IPv4 or IPv6 address.
		if ( ordered.Count == 0 ) throw new SocketException( (int)SocketError.HostNotFound );

		using var remaining = CancellationTokenSource.CreateLinkedTokenSource( ct );
		var pending = ordered.Select( async ( address, index ) =>
		{
			// Attempt n starts n × 250 ms after the first without waiting for earlier ones to
			// fail; three addresses start at 0, 250 and 500 ms.
			if ( index > 0 ) await Task.Delay( TimeSpan.FromMilliseconds( 250 * index ), remaining.Token );
			remaining.Token.ThrowIfCancellationRequested();
			DiagnosticsLog.Write( $"Connect attempt; address={address}; family={address.AddressFamily}; port={port}" );
			try { return await dial( address, port, remaining.Token ); }
			catch ( Exception ex )
			{
				DiagnosticsLog.Write( $"Connect failed; address={address}; port={port}; error={DiagnosticsLog.Describe( ex )}" );
				throw;
			}
		} ).ToList();
		var errors = new List<Exception>();
		try
		{
			while ( pending.Count > 0 )
			{
				// Attempts are handled in completion order; a failure is recorded and the loop
				// waits for the next one.
				var completed = await Task.WhenAny( pending );
				pending.Remove( completed );
				try
				{
					var stream = await completed;
					// A stream that connects after the caller cancelled is closed rather than
					// returned.
					if ( ct.IsCancellationRequested ) { stream.Dispose(); ct.ThrowIfCancellationRequested(); }
					return stream;
				}
				catch ( Exception ex ) when ( !ct.IsCancellationRequested ) { errors.Add( ex ); }
			}
			ct.ThrowIfCancellationRequested();
			throw new HttpRequestException( "Sunucunun hicbir IP adresine baglanilamadi.", new AggregateException( errors ) );
		}
		finally
		{
			// Stops delays and dials still running; the winner was already removed from pending,
			// so only streams from late attempts are disposed here, and their exceptions are
			// ignored.
			remaining.Cancel();
			foreach ( var task in pending )
			{
				try { ( await task ).Dispose(); }
				catch { }
			}
		}
	}

	private static async Task<Stream> DialAsync( IPAddress address, int port, CancellationToken ct )
	{
		var socket = new Socket( address.AddressFamily, SocketType.Stream, ProtocolType.Tcp ) { NoDelay = true };
		try
		{
			// On any failure, cancellation included, the socket is disposed; on success the
			// NetworkStream takes ownership of it.
			await socket.ConnectAsync( new IPEndPoint( address, port ), ct );
			DiagnosticsLog.Write( $"Connect success; address={address}; family={address.AddressFamily}; port={port}" );
			return new NetworkStream( socket, ownsSocket: true );
		}
		catch { socket.Dispose(); throw; }
	}
}
