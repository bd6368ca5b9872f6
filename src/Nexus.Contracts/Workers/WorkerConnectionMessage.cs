/*
 * A single record type carries every message on a worker connection. Type names the message kind,
 * and each payload member is optional and nullable, so a sender sets only the fields its kind
 * uses.
 */
namespace Nexus.Contracts.Workers;

/// <summary>
/// Every member after Type defaults to null, so senders can supply just the needed payloads by
/// name, such as a Status or a MediaRemoved.
/// </summary>
public sealed record WorkerConnectionMessage(
    string Type,
    string? Nonce = null,
    string? Signature = null,
    WorkerStatusUpdate? Status = null,
    string? ProxyResolution = null,
    Nexus.Contracts.SharedFolders.SharedFolderRequest? SharedFolderRequest = null,
    Nexus.Contracts.SharedFolders.SharedFolderSummaryUpdate? SharedFolderSummary = null,
    Nexus.Contracts.SharedFolders.SharedFolderAcknowledgement? SharedFolderAcknowledgement = null,
    Nexus.Contracts.SharedFolders.SharedFolderDecision? SharedFolderDecision = null,
    Nexus.Contracts.SharedFolders.RemoveSharedFolderRequest? RemoveSharedFolder = null,
    string? TransferToken = null,
    Nexus.Contracts.Media.MediaRemoved? MediaRemoved = null,
    Nexus.Contracts.Media.MediaRemovalConfirmation? MediaRemovalConfirmation = null,
    Nexus.Contracts.Media.MediaProxyRequest? MediaProxyRequest = null,
    Nexus.Contracts.Media.OriginalFileRequest? OriginalFileRequest = null,
    AnalyzeMediaRequest? AnalyzeMediaRequest = null,
    CancelMediaAiRequest? CancelMediaAi = null);
