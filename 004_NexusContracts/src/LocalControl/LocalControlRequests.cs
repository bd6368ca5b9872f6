namespace Nexus.Contracts.LocalControl;

/// <summary>Request to enable or disable the local AI assistant (Ollama).</summary>
/// <param name="Enabled">True to run Ollama and the local model; false to stop it and free memory.</param>
public sealed record SetLocalAiRequest(bool Enabled);

/// <summary>
/// Request to import a pre-downloaded Ollama model directory in air-gapped
/// environments.
/// </summary>
/// <param name="SourceDirectory">Absolute path to a directory containing manifests/ and blobs/ subdirs.</param>
public sealed record ImportLocalAiRequest(string SourceDirectory);
