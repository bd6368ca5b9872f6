using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Coordinator.Service.Data;

namespace Nexus.Coordinator.Service.Features.Ai;

/// <summary>
/// Derives the AI state vocabulary shown to users from the records that back it.
/// </summary>
public static class AiStateRules
{
    /// <summary>
    /// Join one item's analysis row with its worker operation.
    ///
    /// A finished analysis row decides the state; otherwise the operation does.
    /// With neither record the item has no state.
    /// </summary>
    public static AiState? Resolve(
        MediaProcessState? analysisState,
        ProcessingOperationState? operationState)
        => analysisState switch
        {
            MediaProcessState.Ready => AiState.Ready,
            MediaProcessState.Failed => AiState.Failed,
            _ => operationState switch
            {
                ProcessingOperationState.Completed => AiState.Ready,
                ProcessingOperationState.Failed => AiState.Failed,
                ProcessingOperationState.Processing => AiState.Processing,
                _ => analysisState is null && operationState is null ? null : AiState.Pending,
            },
        };

    /// <summary>
    /// One folder from the states of its files.
    ///
    /// A folder with no files has no state and returns <c>null</c>. Any failure
    /// surfaces first, then any file still waiting or processing, then agreement.
    /// </summary>
    public static SharedFolderProcessState? Fold(IReadOnlyCollection<AiState> states)
    {
        // Empty means no state rather than Ready, since All would be true for no items.
        if (states.Count == 0)
            return null;

        if (states.Any(state => state is AiState.Failed))
            return SharedFolderProcessState.Failed;
        // Ordering matters: a single Failed file outranks any Processing file. Example: Ready,
        // Processing, Failed gives Failed.
        if (states.Any(state => state is AiState.Pending or AiState.Processing))
            return SharedFolderProcessState.Processing;
        if (states.All(state => state is AiState.Ready))
            return SharedFolderProcessState.Completed;
        // Reached only when no file is Failed, Pending, Processing, and not all are Ready, so any
        // other AiState value leaves the folder with no state.
        return null;
    }

    public static MediaCatalogStatus ToContract(MediaCatalogState state)
        => state switch
        {
            MediaCatalogState.Pending => MediaCatalogStatus.Pending,
            MediaCatalogState.Processing => MediaCatalogStatus.Processing,
            MediaCatalogState.Ready => MediaCatalogStatus.Ready,
            MediaCatalogState.Error => MediaCatalogStatus.Error,
            MediaCatalogState.Missing => MediaCatalogStatus.Missing,
            _ => MediaCatalogStatus.Error,
        };

    /// <summary>
    /// Null and unlisted values map to no proxy state.
    /// </summary>
    public static ProxyState? ToContract(MediaProcessState? state)
        => state switch
        {
            MediaProcessState.Pending => ProxyState.Pending,
            MediaProcessState.Processing => ProxyState.Processing,
            MediaProcessState.Ready => ProxyState.Ready,
            MediaProcessState.Failed => ProxyState.Failed,
            _ => null,
        };
}
