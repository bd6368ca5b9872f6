/*
 * Carries a worker connection message tagged with an id and revision.
 */
namespace Nexus.Worker.Service.Features.SharedFolders;

using Nexus.Contracts.Workers;

public sealed record OutgoingSharedFolderUpdate(Guid Id, long Revision, WorkerConnectionMessage Message);
