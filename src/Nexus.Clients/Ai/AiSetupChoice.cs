namespace Nexus.Clients.Ai;

/// <summary>
/// What AiSetupDialog closes with: a folder to import the models from, or null to download them.
/// </summary>
public sealed record AiSetupChoice(string? SourceDirectory);
