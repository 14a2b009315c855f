/*
 * Wraps a bounded channel of audit entries, 10,000 by default, with many writers and one reader.
 * When it is full, the entry being written is dropped, so producers never wait for space.
 */
using System.Threading.Channels;
using Aegis.Security.Core.Entities;

namespace Aegis.Security.AspNetCore.Auditing;

public interface IAuditQueue
{
    bool TryEnqueue(AuditLog log);
    ChannelReader<AuditLog> Reader { get; }
}

public sealed class ChannelAuditQueue : IAuditQueue
{
    private readonly Channel<AuditLog> _channel;

    public ChannelAuditQueue() : this(capacity: 10_000) { }

    public ChannelAuditQueue(int capacity)
    {
        _channel = Channel.CreateBounded<AuditLog>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = false
        });
    }

    public ChannelReader<AuditLog> Reader => _channel.Reader;

    public bool TryEnqueue(AuditLog log) => _channel.Writer.TryWrite(log);
}
