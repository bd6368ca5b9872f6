/*
 * Fans out frontend updates to per-connection bounded channels, skipping updates not newer than
 * the last version published for the same type and entity. Subscribe registers a channel;
 * Unsubscribe and DisconnectUser remove it and complete its writer so the reader finishes.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Nexus.Coordinator.Service.Features.FrontendUpdates;

public sealed record FrontendUpdate(
    string Type,
    Guid EntityId,
    long Version,
    string Payload);

/// <summary>
/// Distributes frontend notifications to subscribed connections.
/// </summary>
public sealed class FrontendUpdatePublisher
{
    private readonly ConcurrentDictionary<Guid, Subscriber> _subscribers = new();
    private readonly ConcurrentDictionary<(string Type, Guid EntityId), long> _versions = new();

    public (Guid Id, ChannelReader<FrontendUpdate> Reader) Subscribe(
        Guid userId,
        string sessionToken)
    {
        var id = Guid.NewGuid();
        // Holds 32 updates; when full, TryWrite in Publish returns false and that subscriber
        // misses the update.
        var channel = Channel.CreateBounded<FrontendUpdate>(32);
        _subscribers[id] = new Subscriber(
            userId,
            sessionToken,
            channel);

        return (id, channel.Reader);
    }

    public void Unsubscribe(Guid id)
    {
        if (_subscribers.TryRemove(id, out var subscriber))
        {
            subscriber.Channel.Writer.TryComplete();
        }
    }

    public void DisconnectUser(Guid userId, string? exceptSessionToken = null)
    {
        foreach (var subscriber in _subscribers)
        {
            // A null exceptSessionToken matches no stored token, so every connection of the user
            // is closed.
            if (subscriber.Value.UserId == userId
                && subscriber.Value.SessionToken != exceptSessionToken)
            {
                Unsubscribe(subscriber.Key);
            }
        }
    }

    public void Publish(FrontendUpdate update)
    {
        var key = (update.Type, update.EntityId);
        // With known version 7, incoming 7 or 5 is dropped; 8 is published and stored.
        if (_versions.TryGetValue(key, out var knownVersion)
            && knownVersion >= update.Version)
        {
            return;
        }

        _versions[key] = update.Version;
        foreach (var sub in _subscribers.Values)
        {
            sub.Channel.Writer.TryWrite(update);
        }
    }

    private sealed record Subscriber(
        Guid UserId,
        string SessionToken,
        Channel<FrontendUpdate> Channel);
}
