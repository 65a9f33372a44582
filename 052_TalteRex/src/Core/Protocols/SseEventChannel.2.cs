/*
 * Holds one unbounded in-memory channel of APIResult events per SSE session id in a concurrent
 * dictionary, so publishers and the stream reader can run on different threads. A session must be
 * created before GetReader, which throws for unknown ids, while PublishAsync silently drops events
 * for unknown sessions. CompleteSession removes the session and completes its writer, letting the
 * reader finish after draining queued events.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading.Channels;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Protocols;

// Keep track of SSE sessions and map them to a channel
public class SseEventChannel
{
    private readonly ConcurrentDictionary<Guid, Channel<APIResult>> _sessions
        = new();

    public void CreateSession(Guid sessionId)
    {
        // TryAdd leaves an existing session and its queued events untouched if the id is already
        // registered.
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
        if (!_sessions.TryGetValue(sessionId, out var channel))
        {
            throw new InvalidOperationException("Invalid SSE session");
        }

        return channel.Reader;
    }

    public async Task PublishAsync(Guid sessionId, APIResult evt)
    {
        if (_sessions.TryGetValue(sessionId, out var channel))
        {
            await channel.Writer.WriteAsync(evt);
        }
    }

    public void CompleteSession(Guid sessionId)
    {
        if (_sessions.TryRemove(sessionId, out var channel))
        {
            channel.Writer.TryComplete();
        }
    }
}
