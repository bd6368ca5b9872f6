/*
 * Builds the Entity Framework Core model for the coordinator's data: keys, unique and lookup
 * indexes, column length limits and relationships for users, workers, shared folders, media,
 * processing, render, review, settings and outbox entities. One extension method on ModelBuilder
 * calls helpers for each area in a fixed sequence, and every helper adds configuration to the same
 * builder. Relationships have no navigation properties; each uses HasOne<T>() with a foreign key
 * on the dependent entity. Links to workers and workspaces that use Restrict block deleting those
 * rows while dependents still point at them, and the other links keep EF Core's convention delete
 * behavior, which depends on whether the foreign key is nullable.
 */
using Microsoft.EntityFrameworkCore;

namespace Nexus.Coordinator.Service.Data;

internal static class CoordinatorModel
{
    /// <summary>
    /// Several helpers configure the same entity type, such as SharedFolderRecord from both the
    /// user and folder sections. modelBuilder.Entity&lt;T&gt;() returns a builder for the same
    /// entity each time, so these settings add up rather than replace each other.
    /// </summary>
    public static void ConfigureCoordinatorModel(this ModelBuilder modelBuilder)
    {
        ConfigureUsers(modelBuilder);
        ConfigureWorkers(modelBuilder);
        ConfigureSharedFolders(modelBuilder);
        ConfigureMedia(modelBuilder);
        ConfigureProcessing(modelBuilder);
        ConfigureRenderAndReview(modelBuilder);
        ConfigureSettingsAndOutbox(modelBuilder);
    }

    private static void ConfigureUsers(ModelBuilder modelBuilder)
    {
        var user = modelBuilder.Entity<UserAccount>();
        user.HasKey(item => item.Id);
        // The unique index makes the database reject a second account with the same LoginName on
        // SaveChanges. Whether case matters depends on the column's collation.
        user.HasIndex(item => item.LoginName).IsUnique();
        user.Property(item => item.LoginName).HasMaxLength(254);
        user.Property(item => item.DisplayName).HasMaxLength(80);
        user.Property(item => item.Email).HasMaxLength(254);
        user.Property(item => item.Role).HasMaxLength(16);

        var permission = modelBuilder.Entity<UserFolderPermission>();
        // The composite key allows at most one permission row per user and folder pair, so
        // inserting the same pair again fails.
        permission.HasKey(item => new { item.UserId, item.SharedFolderId });
        permission.HasOne<UserAccount>().WithMany().HasForeignKey(item => item.UserId);
        permission.HasOne<SharedFolderRecord>().WithMany().HasForeignKey(item => item.SharedFolderId);
    }

    private static void ConfigureWorkers(ModelBuilder modelBuilder)
    {
        // No key is set here, so WorkerRecord's key comes from EF Core's naming convention.
        var worker = modelBuilder.Entity<WorkerRecord>();
        worker.Property(item => item.Name).HasMaxLength(120);
        worker.Property(item => item.RegistrationState).HasMaxLength(16);

        // The primary key is also the foreign key to the worker, which makes this a one-to-one
        // link with at most one system information row per worker.
        modelBuilder.Entity<WorkerSystemInformation>()
            .HasKey(item => item.WorkerId);
        modelBuilder.Entity<WorkerSystemInformation>()
            .HasOne<WorkerRecord>()
            .WithOne()
            .HasForeignKey<WorkerSystemInformation>(item => item.WorkerId);
        modelBuilder.Entity<WorkerGpu>()
            .HasOne<WorkerRecord>()
            .WithMany()
            .HasForeignKey(item => item.WorkerId);
    }

    private static void ConfigureSharedFolders(ModelBuilder modelBuilder)
    {
        var folder = modelBuilder.Entity<SharedFolderRecord>();
        // The same local path identity can't be registered twice on one worker, but two different
        // workers may each register it.
        folder.HasIndex(item => new { item.WorkerId, item.LocalPathIdentity })
            .IsUnique();
        folder.Property(item => item.Name).HasMaxLength(260);
        folder.Property(item => item.LocalPathIdentity).HasMaxLength(512);
        folder.Property(item => item.LocalPath).HasMaxLength(1024);
        folder.Property(item => item.ProxyResolution).HasMaxLength(16);
        // Restrict means a worker can't be deleted while any shared folder still references it.
        folder.HasOne<WorkerRecord>()
            .WithMany()
            .HasForeignKey(item => item.WorkerId)
            .OnDelete(DeleteBehavior.Restrict);

        var preparation = modelBuilder.Entity<LocalMediaPreparationRecord>();
        // These two unique indexes allow one preparation per media and processing version, and one
        // per relative path within a folder.
        preparation.HasIndex(item => new { item.MediaId, item.ProcessingVersion })
            .IsUnique();
        preparation.HasIndex(item => new
        {
            item.SharedFolderId,
            item.RelativePath
        }).IsUnique();
        preparation.HasOne<SharedFolderRecord>()
            .WithMany()
            .HasForeignKey(item => item.SharedFolderId);
    }

    private static void ConfigureMedia(ModelBuilder modelBuilder)
    {
        ConfigureMediaRecords(modelBuilder);
        ConfigureMediaFacts(modelBuilder);
        ConfigureMediaAssets(modelBuilder);
        ConfigureMediaTags(modelBuilder);
    }

    private static void ConfigureMediaRecords(ModelBuilder modelBuilder)
    {
        var media = modelBuilder.Entity<MediaRecord>();
        // This index is not unique, so several media rows may share a checksum. The index only
        // speeds up lookups by checksum.
        media.HasIndex(item => item.ContentChecksum);
        // The column order lets queries filter on Kind and then range over or sort by PublishedAt.
        media.HasIndex(item => new { item.Kind, item.PublishedAt });
        media.Property(item => item.FileName).HasMaxLength(260);
        media.HasOne<SharedFolderRecord>()
            .WithMany()
            .HasForeignKey(item => item.SharedFolderId);
        media.HasOne<WorkspaceRecord>()
            .WithMany()
            .HasForeignKey(item => item.WorkspaceId)
            .OnDelete(DeleteBehavior.Restrict);

        var version = modelBuilder.Entity<MediaVersionRecord>();
        version.HasKey(item => new { item.MediaId, item.Version });
        // This gets the same entity builder as version above and adds the link from each version
        // row to its media.
        modelBuilder.Entity<MediaVersionRecord>()
            .HasOne<MediaRecord>()
            .WithMany()
            .HasForeignKey(item => item.MediaId);
    }

    private static void ConfigureMediaFacts(ModelBuilder modelBuilder)
    {
        var location = modelBuilder.Entity<MediaSourceLocation>();
        // Each relative path in a folder maps to exactly one location row, and a single media can
        // have several locations.
        location.HasIndex(item => new { item.SharedFolderId, item.RelativePath })
            .IsUnique();
        location.HasOne<MediaRecord>()
            .WithMany()
            .HasForeignKey(item => item.MediaId);
        location.HasOne<SharedFolderRecord>()
            .WithMany()
            .HasForeignKey(item => item.SharedFolderId);
        location.HasOne<WorkerRecord>()
            .WithMany()
            .HasForeignKey(item => item.WorkerId)
            .OnDelete(DeleteBehavior.Restrict);

        var metadata = modelBuilder.Entity<MediaMetadataRecord>();
        // Metadata is keyed by media and processing version, so each version holds at most one
        // metadata row and no separate id is needed.
        metadata.HasKey(item => new { item.MediaId, item.ProcessingVersion });
        metadata.HasOne<MediaRecord>()
            .WithMany()
            .HasForeignKey(item => item.MediaId);
    }

    private static void ConfigureMediaAssets(ModelBuilder modelBuilder)
    {
        var thumbnail = modelBuilder.Entity<ThumbnailRecord>();
        // Thumbnails, proxies and analyses below each allow at most one row per media and
        // processing version.
        thumbnail.HasIndex(item => new { item.MediaId, item.ProcessingVersion })
            .IsUnique();
        thumbnail.HasOne<MediaRecord>()
            .WithMany()
            .HasForeignKey(item => item.MediaId);

        var proxy = modelBuilder.Entity<ProxyRecord>();
        proxy.HasIndex(item => new { item.MediaId, item.ProcessingVersion }).IsUnique();
        proxy.HasOne<MediaRecord>()
            .WithMany()
            .HasForeignKey(item => item.MediaId);

        var analysis = modelBuilder.Entity<AiAnalysisRecord>();
        analysis.HasIndex(item => new { item.MediaId, item.ProcessingVersion })
            .IsUnique();
        analysis.HasOne<MediaRecord>()
            .WithMany()
            .HasForeignKey(item => item.MediaId);
        analysis.HasOne<WorkerRecord>()
            .WithMany()
            .HasForeignKey(item => item.ProcessingWorkerId)
            .OnDelete(DeleteBehavior.Restrict);
    }

    private static void ConfigureMediaTags(ModelBuilder modelBuilder)
    {
        var aiTag = modelBuilder.Entity<AiTagRecord>();
        // A tag value can appear only once within one analysis. The second index on
        // NormalizedValue alone serves searches across all analyses.
        aiTag.HasIndex(item => new { item.AnalysisId, item.NormalizedValue })
            .IsUnique();
        aiTag.HasIndex(item => item.NormalizedValue);
        aiTag.HasOne<AiAnalysisRecord>()
            .WithMany()
            .HasForeignKey(item => item.AnalysisId);

        var userTag = modelBuilder.Entity<UserTagRecord>();
        // User tags are unique per ScopeKey and normalized value. No relationship to other
        // entities is set up for them here.
        userTag.HasIndex(item => new { item.ScopeKey, item.NormalizedValue })
            .IsUnique();
        userTag.HasIndex(item => item.NormalizedValue);
        userTag.Property(item => item.ScopeKey).HasMaxLength(80);
    }

    private static void ConfigureProcessing(ModelBuilder modelBuilder)
    {
        var operation = modelBuilder.Entity<ProcessingOperationRecord>();
        // At most one operation of each Type may exist per media and processing version. The Type
        // and State index supports scans for operations in a given state.
        operation.HasIndex(item => new
        {
            item.MediaId,
            item.ProcessingVersion,
            item.Type
        }).IsUnique();
        operation.HasIndex(item => new { item.Type, item.State });
        operation.HasOne<MediaRecord>()
            .WithMany()
            .HasForeignKey(item => item.MediaId);
        operation.HasOne<WorkerRecord>()
            .WithMany()
            .HasForeignKey(item => item.AssignedWorkerId)
            .OnDelete(DeleteBehavior.Restrict);

        var transfer = modelBuilder.Entity<FileTransferRecord>();
        // Each operation has at most one transfer. The composite index below is explicitly
        // non-unique, so several transfers may share worker, media, version and type.
        transfer.HasIndex(item => item.OperationId).IsUnique();
        transfer.HasIndex(item => new
        {
            item.WorkerId,
            item.MediaId,
            item.ProcessingVersion,
            item.Type
        }).IsUnique(false);
        transfer.HasIndex(item => item.State);
    }

    private static void ConfigureRenderAndReview(ModelBuilder modelBuilder)
    {
        ConfigureRender(modelBuilder);
        ConfigureReview(modelBuilder);
    }

    private static void ConfigureRender(ModelBuilder modelBuilder)
    {
        // Only one workspace may hold a given OwnerIdSnapshot value.
        modelBuilder.Entity<WorkspaceRecord>()
            .HasIndex(item => item.OwnerIdSnapshot).IsUnique();

        var job = modelBuilder.Entity<RenderJobRecord>();
        // A second job with the same SubmissionId is rejected at insert. The State and CreatedAt
        // index lets queries read jobs in a given state ordered by creation time.
        job.HasIndex(item => item.SubmissionId).IsUnique();
        job.HasIndex(item => new { item.State, item.CreatedAt });
        job.Property(item => item.RenderFormat).HasMaxLength(32);
        job.Property(item => item.RenderCodec).HasMaxLength(128);
        job.HasOne<WorkspaceRecord>()
            .WithMany()
            .HasForeignKey(item => item.WorkspaceId)
            .OnDelete(DeleteBehavior.Restrict);

        var source = modelBuilder.Entity<RenderSourceRecord>();
        // The key lets each media snapshot appear only once in a job's source list.
        source.HasKey(item => new { item.RenderJobId, item.MediaIdSnapshot });
        source.HasOne<RenderJobRecord>()
            .WithMany()
            .HasForeignKey(item => item.RenderJobId);
    }

    private static void ConfigureReview(ModelBuilder modelBuilder)
    {
        var review = modelBuilder.Entity<ReviewRecord>();
        // The unique EditedMediaId index matches the one-to-one relationship below, so each edited
        // media has at most one review.
        review.HasIndex(item => item.EditedMediaId).IsUnique();
        review.HasIndex(item => item.CurrentState);
        review.HasOne<MediaRecord>()
            .WithOne()
            .HasForeignKey<ReviewRecord>(item => item.EditedMediaId);

        var decision = modelBuilder.Entity<ReviewDecisionRecord>();
        // Decision and comment sequences are unique per review but counted separately, so a
        // decision and a comment may share a Sequence value.
        decision.HasIndex(item => new { item.ReviewId, item.Sequence })
            .IsUnique();
        decision.HasOne<ReviewRecord>()
            .WithMany()
            .HasForeignKey(item => item.ReviewId);

        var comment = modelBuilder.Entity<ReviewCommentRecord>();
        comment.HasIndex(item => new { item.ReviewId, item.Sequence })
            .IsUnique();
        comment.HasOne<ReviewRecord>()
            .WithMany()
            .HasForeignKey(item => item.ReviewId);
    }

    private static void ConfigureSettingsAndOutbox(ModelBuilder modelBuilder)
    {
        // Settings are stored as rows keyed by Id.
        modelBuilder.Entity<CoordinatorSettings>()
            .HasKey(item => item.Id);

        var outbox = modelBuilder.Entity<FrontendOutboxRecord>();
        // Lets queries read outbox entries ordered by PublishedAt, with Id breaking ties between
        // entries published at the same instant.
        outbox.HasIndex(item => new { item.PublishedAt, item.Id });
        outbox.Property(item => item.Type).HasMaxLength(64);
    }
}
