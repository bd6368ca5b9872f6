using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Nexus.Coordinator.Service.Security;

/// <summary>
/// Bearer sessions of the admin web, kept in memory: a restart signs everyone out.
/// </summary>
public sealed class SessionStore
{
    private readonly ConcurrentDictionary<string, Guid> sessions = new(StringComparer.Ordinal);

    public string Create(Guid userId)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        sessions[token] = userId;
        return token;
    }

    public bool TryGetUser(string token, out Guid userId) => sessions.TryGetValue(token, out userId);

    public void Remove(string token) => sessions.TryRemove(token, out _);

    public void RemoveAll(Guid userId) => RemoveOtherSessions(userId, null);

    /// <summary>
    /// Ends every session of the user except the preserved token.
    /// </summary>
    public void RemoveOtherSessions(Guid userId, string? preservedToken)
    {
        foreach (var session in sessions)
        {
            if (session.Value == userId && session.Key != preservedToken)
                sessions.TryRemove(session);
        }
    }
}
