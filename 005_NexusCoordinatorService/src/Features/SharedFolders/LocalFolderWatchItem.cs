namespace Nexus.Coordinator.Service.Features.SharedFolders;

// A watched local folder (its identifier and path) is Nexus.SharedFolders.SharedFolderWatchItem,
// the one record shared with the worker.
