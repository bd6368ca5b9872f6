namespace Nexus.Contracts.Media;

/// <summary>
/// Confirms that the original file bytes were committed.
/// </summary>
/// <param name="TransferId">Transfer operation ID.</param>
/// <param name="MediaId">Media ID.</param>
/// <param name="ProcessingVersion">Processing version expected by the commit.</param>
/// <param name="Length">Committed byte length.</param>
/// <param name="Checksum">Checksum of the committed bytes.</param>
public sealed record OriginalFileCommitConfirmation(
    Guid TransferId,
    Guid MediaId,
    int ProcessingVersion,
    long Length,
    string Checksum);
