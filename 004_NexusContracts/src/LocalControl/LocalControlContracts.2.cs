namespace Nexus.Contracts.LocalControl;

public enum LocalServiceRole
{
    Coordinator,
    Worker
}

/// <summary>
/// Header name shared by coordinator and workers; both sides must use this exact string.
/// </summary>
public static class LocalControlHeaders
{
    public const string Token = "X-Nexus-Local-Token";
}
