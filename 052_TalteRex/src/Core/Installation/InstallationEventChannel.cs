/*
 * Keeps one unbounded in-memory channel of APIResult events per installation session, keyed by
 * Guid, so one side publishes into a session while another reads from it. A session must be
 * created before publishing or reading, and completing it removes the entry and closes the writer
 * so readers end once drained.
 */
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Installation
{
    public class InstallationEventChannel
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Channel<TalteRex.Abstractions.Core.APIResult>> _sessions = new();

        public void CreateSession(Guid sessionId)
        {
            // TryAdd ignores a duplicate id and keeps the existing channel.
            _sessions.TryAdd(sessionId, Channel.CreateUnbounded<TalteRex.Abstractions.Core.APIResult>());
        }

        public bool SessionExists(Guid sessionId)
        {
            return _sessions.ContainsKey(sessionId);
        }

        public ChannelReader<TalteRex.Abstractions.Core.APIResult> GetReader(Guid sessionId)
        {
            if (!_sessions.TryGetValue(sessionId, out var channel))
                throw new InvalidOperationException("Invalid installation session");

            return channel.Reader;
        }

        public async Task PublishAsync(Guid sessionId, TalteRex.Abstractions.Core.APIResult evt)
        {
            // Events for unknown or completed sessions are dropped without error.
            if (_sessions.TryGetValue(sessionId, out var channel))
                await channel.Writer.WriteAsync(evt);
        }

        public void CompleteSession(Guid sessionId)
        {
            if (_sessions.TryRemove(sessionId, out var channel))
                channel.Writer.TryComplete();
        }
    }
}
