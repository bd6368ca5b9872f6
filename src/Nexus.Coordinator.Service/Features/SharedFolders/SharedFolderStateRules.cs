/*
 * Derives a shared folder's overall state from its approval, access, proxy and file-count fields.
 * It checks them in priority order: pending approval first, then any failure condition, then
 * whether every file is committed.
 */
using Nexus.Contracts.SharedFolders;
using Nexus.Coordinator.Service.Data;

namespace Nexus.Coordinator.Service.Features.SharedFolders;

public static class SharedFolderStateRules
{
    public static SharedFolderState Calculate(SharedFolderRecord folder)
    {
        if (folder.ApprovalState == SharedFolderApprovalState.Pending)
            return SharedFolderState.Pending;
        // Rejected or removed approval, denied or missing access, or a failed proxy run each mean
        // failure, even when every file was committed.
        if (folder.ApprovalState is SharedFolderApprovalState.Rejected or SharedFolderApprovalState.Removed ||
            folder.AccessState is SharedFolderAccessState.Denied or SharedFolderAccessState.Missing ||
            folder.ProxyState == SharedFolderProcessState.Failed)
        {
            return SharedFolderState.Failed;
        }

        // A zero file count is Ready, but an unknown (null) count never equals the committed
        // count, so it stays Processing.
        return folder.FileCount == 0
            ? SharedFolderState.Ready
            : folder.FileCount is { } fileCount && folder.CommittedFileCount == fileCount &&
                folder.ProxyState != SharedFolderProcessState.Processing
                ? SharedFolderState.Ready
                : SharedFolderState.Processing;
    }
}
