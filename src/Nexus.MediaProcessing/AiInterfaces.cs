using System.Diagnostics.CodeAnalysis;

namespace Nexus.MediaProcessing;

/// <summary>Copies one model file from a "bundled:" name or an HTTPS address, reporting bytes written.</summary>
public interface IAiModelSource
{
    Task FetchAsync(string source, string destination, Action<long> progress, CancellationToken cancellationToken);
}

/// <summary>Hands out the prepared model files once every required model is ready.</summary>
public interface IAiModelProvider
{
    bool TryGetReady([NotNullWhen(true)] out AiModelSet? models);
}

public interface ITextEmbedder
{
    /// <summary>Null when the models are not ready.</summary>
    Task<float[]?> EmbedAsync(string text, CancellationToken cancellationToken);
}

public interface IMediaAnalyzer
{
    Task<MediaAnalysisResult> AnalyzeAsync(string path, MediaFileType mediaType, CancellationToken cancellationToken);
}
