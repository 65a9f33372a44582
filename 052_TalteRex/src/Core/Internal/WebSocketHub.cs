/*
 * Delivers realtime messages to the open sockets of this host. A message goes to every socket of
 * the publishing organization, or, sent to one user, to that user's sockets only. The frame is the
 * JSON {"Topic", "Payload"} with the topic as the component published it.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TalteRex.Core.Internal;

public sealed class WebSocketHub
{
    private sealed record Connection(WebSocket Socket, Guid? UserId, Guid? OrganizationId);

    private readonly ConcurrentDictionary<Guid, Connection> _connections = new();

    /// <summary>Tracks an accepted socket until it closes; returns its id.</summary>
    public Guid Add(WebSocket socket, Guid? userId, Guid? organizationId)
    {
        Guid id = Guid.NewGuid();
        _connections[id] = new Connection(socket, userId, organizationId);
        return id;
    }

    public void Remove(Guid connectionId) => _connections.TryRemove(connectionId, out _);

    public Task PublishAsync(string qualifiedTopic, string topic, object payload, Guid? organizationId, CancellationToken cancellationToken = default) =>
        SendAsync(c => c.OrganizationId == organizationId, topic, payload, cancellationToken);

    public Task PublishToUserAsync(Guid userId, string qualifiedTopic, string topic, object payload, Guid? organizationId, CancellationToken cancellationToken = default) =>
        SendAsync(c => c.UserId == userId && (organizationId == null || c.OrganizationId == organizationId), topic, payload, cancellationToken);

    private async Task SendAsync(Func<Connection, bool> isRecipient, string topic, object payload, CancellationToken cancellationToken)
    {
        byte[] frame = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Topic = topic, Payload = payload }));
        foreach (var (id, connection) in _connections)
        {
            if (connection.Socket.State != WebSocketState.Open)
            {
                Remove(id);
                continue;
            }

            if (isRecipient(connection))
            {
                await connection.Socket.SendAsync(frame, WebSocketMessageType.Text, true, cancellationToken);
            }
        }
    }
}
