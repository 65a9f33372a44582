/*
 * Keeps one unbounded in-memory event queue per session id, shared by everyone using this
 * instance. A session must be created before GetReader, which throws for unknown ids. PublishAsync
 * to an unknown or already completed session drops the event silently. CompleteSession removes the
 * queue and completes its writer, so a reader finishes after draining what remains.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Protocols;

public class SseEventChannel
{
    private readonly ConcurrentDictionary<Guid, Channel<APIResult>> _sessions =
        new();

    public void CreateSession(Guid sessionId)
    {
        // TryAdd keeps the existing channel when the id is already present, so a repeated create
        // does not replace a live reader's queue.
        _sessions.TryAdd(
            sessionId,
            Channel.CreateUnbounded<APIResult>()
        );
    }

    public bool SessionExists(Guid sessionId)
    {
        return _sessions.ContainsKey(sessionId);
    }

    public ChannelReader<APIResult> GetReader(Guid sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var ch))
        {
            throw new InvalidOperationException(
                "Invalid SSE session"
            );
        }

        return ch.Reader;
    }

    public async Task PublishAsync(
        Guid sessionId,
        APIResult evt
    )
    {
        if (_sessions.TryGetValue(sessionId, out var ch))
        {
            await ch.Writer.WriteAsync(evt);
        }
    }

    public void CompleteSession(Guid sessionId)
    {
        if (_sessions.TryRemove(sessionId, out var ch))
        {
            ch.Writer.TryComplete();
        }
    }
}
