/*
 * Defines the data exchanged over the local control bridge: AI readiness, the coordinator setup
 * request, response and status, and a random token that callers present and that is checked in
 * constant time.
 */
namespace Nexus.Contracts.LocalControl;

using System.Security.Cryptography;
using Nexus.Contracts.Workers;

/// <summary>Coordinator AI readiness reduced to values safe for the loopback bridge.</summary>
public sealed record LocalAiStatus(
    bool Enabled,
    AiReadiness State,
    long? DownloadedBytes,
    long? TotalBytes,
    string? Error,
    IReadOnlyList<AiPreparationGroup> PreparationGroups,
    string? PreparationMessage = null)
{
    /// <summary>
    /// An empty group list counts as not complete, so this needs at least one group, and every
    /// group must be Ready or NotApplicable.
    /// </summary>
    public bool PreparationComplete =>
        PreparationGroups.Count > 0 && PreparationGroups.All(group => group.State is AiPreparationState.Ready or AiPreparationState.NotApplicable);
}

public sealed record CompleteCoordinatorSetupRequest(
    string AdminPassword,
    string NetworkAddress,
    int WorkerPort,
    int AdminWebPort,
    int LocalControlPort,
    string StorageRoot,
    bool EnableAi);

public sealed record CompleteCoordinatorSetupResponse(string AdminWebUrl, bool RestartRequired);

public sealed record CoordinatorSetupStatus(
    bool IsComplete,
    string NetworkAddress,
    int WorkerPort,
    int AdminWebPort,
    int LocalControlPort,
    string StorageRoot,
    bool AiEnabled,
    IReadOnlyList<string> NetworkAddresses);

public sealed class LocalControlToken
{
    private readonly byte[] _bytes;
    private LocalControlToken(byte[] bytes) { _bytes = bytes; Value = Convert.ToBase64String(bytes); }
    public string Value { get; }
    /// <summary>
    /// 32 random bytes encode to a 44-character Base64 Value.
    /// </summary>
    public static LocalControlToken Create() => new(RandomNumberGenerator.GetBytes(32));
    public bool Matches(string? candidate)
    {
        if (candidate is null) return false;
        // Malformed Base64 yields false instead of throwing, and a decoded length other than 32
        // also fails because FixedTimeEquals rejects unequal lengths.
        try { return CryptographicOperations.FixedTimeEquals(_bytes, Convert.FromBase64String(candidate)); }
        catch (FormatException) { return false; }
    }
}
