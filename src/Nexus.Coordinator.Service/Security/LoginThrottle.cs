using System.Collections.Concurrent;

namespace Nexus.Coordinator.Service.Security;

/// <summary>
/// Counts failed sign-ins per key; after MaximumFailures within Window the key is blocked until
/// Window has passed since its first counted failure.
/// </summary>
public sealed class LoginThrottle(TimeProvider clock)
{
    public const int MaximumFailures = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    private readonly ConcurrentDictionary<string, (int Count, DateTimeOffset Since)> failures = new(StringComparer.Ordinal);

    public bool IsBlocked(string key)
        => failures.TryGetValue(key, out var entry) && entry.Count >= MaximumFailures && !Expired(entry.Since);

    public void RecordFailure(string key)
        => failures.AddOrUpdate(key, _ => (1, clock.GetUtcNow()),
            (_, entry) => Expired(entry.Since) ? (1, clock.GetUtcNow()) : (entry.Count + 1, entry.Since));

    public void Reset(string key) => failures.TryRemove(key, out _);

    private bool Expired(DateTimeOffset since) => clock.GetUtcNow() - since >= Window;
}
