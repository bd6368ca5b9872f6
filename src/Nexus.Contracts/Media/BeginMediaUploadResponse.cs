/*
 * Carries the upload id; Confirmation defaults to null when the constructor is called without it.
 */
using System;

namespace Nexus.Contracts.Media;

public sealed record BeginMediaUploadResponse(Guid UploadId, MediaCommitConfirmation? Confirmation = null);
