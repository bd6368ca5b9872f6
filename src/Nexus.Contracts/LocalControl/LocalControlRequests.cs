namespace Nexus.Contracts.LocalControl;

/// <summary>Request to enable or disable the local AI models (ONNX Runtime).</summary>
/// <param name="Enabled">True to prepare and run the local models; false to stop them and free memory.</param>
public sealed record SetLocalAiRequest(bool Enabled);

/// <summary>
/// Request to import a pre-downloaded AI model directory in air-gapped
/// environments.
/// </summary>
/// <param name="SourceDirectory">Absolute path to a directory holding the AI model files.</param>
public sealed record ImportLocalAiRequest(string SourceDirectory);
