using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.Tokenizers;
using Nexus.MediaProcessing;
namespace Nexus.Ai;

/// <summary>Turns text into one normalized embedding per call.</summary>
public sealed class TextEmbedder : ITextEmbedder, IDisposable
{
    /// <summary>
    /// Must equal the width of the model's last_hidden_state, since MeanPool indexes the flat
    /// output as tokens × 384.
    /// </summary>
    private const int Dimensions = 384;

    /// <summary>
    /// all-MiniLM-L6-v2 reads at most 256 word pieces; longer text is cut to that many, [CLS] and
    /// [SEP] included.
    /// </summary>
    private const int MaxTokens = 256;

    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly IAiModelProvider models;
    private InferenceSession? session;
    private BertTokenizer? tokenizer;

    public TextEmbedder(IAiModelProvider models)
    {
        this.models = models;
    }

    public async Task<float[]?> EmbedAsync(string text, CancellationToken cancellationToken)
    {
        // Returns null rather than waiting while the model files are not ready; callers must treat
        // null as no embedding.
        if (!models.TryGetReady(out var prepared))
            return default;

        try { await EnsureLoadedAsync(prepared, cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return default; }

        // Blank or whitespace-only text is replaced by "." so the encoding always has at least one
        // real token and MeanPool never divides by zero tokens.
        var ids = tokenizer!.EncodeToIds(string.IsNullOrWhiteSpace(text) ? "." : text, MaxTokens, true, out _, out _, true, true);
        var input = ids.Select(i => (long)i).ToArray();
        var mask = Enumerable.Repeat(1L, ids.Count).ToArray();
        // Zero-filled, so every token gets segment 0; it feeds the token_type_ids input.
        var tokenTypeIds = new long[ids.Count];

        using var idsTensor = OrtValue.CreateTensorValueFromMemory(input, [1, ids.Count]);
        using var maskTensor = OrtValue.CreateTensorValueFromMemory(mask, [1, ids.Count]);
        using var tokenTypeTensor = OrtValue.CreateTensorValueFromMemory(tokenTypeIds, [1, ids.Count]);
        using var options = new RunOptions();
        using var results = session!.Run(options,
            new[] { "input_ids", "attention_mask", "token_type_ids" },
            new[] { idsTensor, maskTensor, tokenTypeTensor },
            new[] { "last_hidden_state" });

        // Mean-pool over real token positions, then unit-normalize for cosine similarity.
        return MeanPool(results[0].GetTensorDataAsSpan<float>(), ids.Count);
    }

    /// <summary>
    /// Loaded on first use, held once for the process lifetime; the semaphore serializes loading
    /// so concurrent callers wait for the same session. The tokenizer is set before the session,
    /// so a caller that sees the session also sees the tokenizer, and a failed load leaves the
    /// session null to be tried again.
    /// </summary>
    private async Task EnsureLoadedAsync(AiModelSet prepared, CancellationToken cancellationToken)
    {
        if (session is not null)
            return;

        await gate.WaitAsync(cancellationToken);

        try
        {
            // Checked again under the gate because another caller may have finished loading while
            // this one waited.
            if (session is not null)
                return;

            tokenizer = BertTokenizer.Create(prepared.PathOf("embedding/vocab.txt"),
                new BertOptions { LowerCaseBeforeTokenization = true });
            session = new InferenceSession(prepared.PathOf("embedding/model.onnx"));
        }
        finally
        {
            gate.Release();
        }
    }

    private static float[] MeanPool(ReadOnlySpan<float> hidden, int tokens)
    {
        var vector = new float[Dimensions];

        for (var t = 0; t < tokens; t++)
            for (var d = 0; d < Dimensions; d++)
                vector[d] += hidden[(t * Dimensions) + d];

        var norm = 0.0;

        for (var d = 0; d < vector.Length; d++)
        {
            vector[d] /= tokens;
            norm += vector[d] * vector[d];
        }

        norm = Math.Sqrt(norm);

        // An all-zero mean is returned unnormalized instead of dividing by a near-zero norm.
        if (norm > 1e-9)
            for (var d = 0; d < vector.Length; d++)
                vector[d] /= (float)norm;

        return vector;
    }

    public void Dispose()
    {
        session?.Dispose();
        gate.Dispose();
    }
}
