/*
 * Keeps at most one WebSocket per worker id, each paired with a random token that Add issues and
 * Authorizes checks. Add replaces any earlier connection and starts closing it. Remove and
 * DisconnectAsync drop entries; SendAsync writes text frames through a per-connection lock.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Nexus.Coordinator.Service.Features.Workers;

public sealed class WorkerConnectionRegistry
{
	private readonly ConcurrentDictionary<Guid, Connection> connections = new();

	public bool IsOnline(Guid workerId)
		=> connections.TryGetValue(workerId, out var connection) && connection.Socket.State == WebSocketState.Open;

	public IReadOnlyList<Guid> OnlineWorkerIds()
		=> connections.Where(item => item.Value.Socket.State == WebSocketState.Open).Select(item => item.Key).ToList();

	public string Add(Guid workerId, WebSocket socket)
	{
		// The old socket's close is started but not awaited, so Add returns without waiting for
		// it.
		if (connections.TryGetValue(workerId, out var existing))
			_ = CloseAsync(existing.Socket);

		// 32 random bytes encode to a 44-character Base64 token.
		var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
		connections[workerId] = new(socket, token);
		return token;
	}

	/// <summary>
	/// A null token or unknown worker fails; FixedTimeEquals also returns false when the byte
	/// lengths differ.
	/// </summary>
	public bool Authorizes(Guid workerId, string? token)
		=> token is not null
			&& connections.TryGetValue(workerId, out var connection)
			&& CryptographicOperations.FixedTimeEquals(
				Encoding.UTF8.GetBytes(connection.Token),
				Encoding.UTF8.GetBytes(token));

	public void Remove(Guid workerId, WebSocket socket)
	{
		// Only the matching socket is removed, and only while it is still the entry, so a closing
		// old connection cannot evict the one that replaced it.
		if (connections.TryGetValue(workerId, out var connection)
			&& ReferenceEquals(connection.Socket, socket))
		{
			// This overload removes only if the stored value still equals the one just read, so an
			// Add racing between the read and the removal is kept.
			connections.TryRemove(new KeyValuePair<Guid, Connection>(workerId, connection));
		}
	}

	public async Task DisconnectAsync(Guid workerId)
	{
		if (connections.TryRemove(workerId, out var connection))
			await CloseAsync(connection.Socket);
	}

	public async Task SendAsync(Guid workerId, ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
	{
		if (!connections.TryGetValue(workerId, out var connection)
			|| connection.Socket.State != WebSocketState.Open)
		{
			return;
		}

		// One slot allows a single send per socket at a time; the state is checked again after
		// waiting because the socket may have closed meanwhile.
		await connection.SendLock.WaitAsync(cancellationToken);
		try
		{
			if (connection.Socket.State == WebSocketState.Open)
				await connection.Socket.SendAsync(message, WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
		}
		finally
		{
			connection.SendLock.Release();
		}
	}

	private static async Task CloseAsync(WebSocket socket)
	{
		try
		{
			if (socket.State == WebSocketState.Open)
			{
				// After five seconds the close is cancelled and the socket aborted.
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
				await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Worker removed", timeout.Token);
			}
		}
		catch (Exception exception) when (
			exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
		{
			// The socket is already unusable; drop it locally.
			if (exception is not ObjectDisposedException)
				socket.Abort();
		}
	}

	private sealed record Connection(WebSocket Socket, string Token)
	{
		/// <summary>
		/// Each Connection gets its own lock, so a replacement socket never waits on the old one's
		/// sends.
		/// </summary>
		public SemaphoreSlim SendLock { get; } = new(1, 1);
	}
}
