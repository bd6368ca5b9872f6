/*
 * Defines the Entity Framework Core context for the coordinator database: one table set per record
 * type, from user accounts and workers through media, processing, rendering, reviews and settings.
 * Building the entity model is handed to CoordinatorModel.ConfigureCoordinatorModel. Model-wide
 * conventions make the listed enum types persist as strings instead of numbers.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;

namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// EF Core context for the coordinator database.
/// </summary>
public sealed class CoordinatorDbContext : DbContext
{
    /// <summary>
    /// Provider, connection and other options come entirely from the caller, typically dependency
    /// injection; the context holds no configuration of its own.
    /// </summary>
    public CoordinatorDbContext(DbContextOptions<CoordinatorDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property is a thin view over Set&lt;T&gt;() with no backing field, and because it is
    /// declared on the context EF Core's conventions also discover its type as an entity.
    /// </summary>
    public DbSet<UserAccount> Users => Set<UserAccount>();
    public DbSet<UserFolderPermission> UserFolderPermissions => Set<UserFolderPermission>();
    public DbSet<WorkerRecord> Workers => Set<WorkerRecord>();
    public DbSet<WorkerSystemInformation> WorkerSystemInformation => Set<WorkerSystemInformation>();
    public DbSet<WorkerGpu> WorkerGpus => Set<WorkerGpu>();
    public DbSet<SharedFolderRecord> SharedFolders => Set<SharedFolderRecord>();
    public DbSet<LocalMediaPreparationRecord> LocalMediaPreparations => Set<LocalMediaPreparationRecord>();
    public DbSet<WorkspaceRecord> Workspaces => Set<WorkspaceRecord>();
    public DbSet<MediaRecord> Media => Set<MediaRecord>();
    public DbSet<MediaVersionRecord> MediaVersions => Set<MediaVersionRecord>();
    public DbSet<MediaSourceLocation> MediaSourceLocations => Set<MediaSourceLocation>();
    public DbSet<MediaMetadataRecord> MediaMetadata => Set<MediaMetadataRecord>();
    public DbSet<ThumbnailRecord> Thumbnails => Set<ThumbnailRecord>();
    public DbSet<ProxyRecord> Proxies => Set<ProxyRecord>();
    public DbSet<AiAnalysisRecord> AiAnalyses => Set<AiAnalysisRecord>();
    public DbSet<AiTagRecord> AiTags => Set<AiTagRecord>();
    public DbSet<UserTagRecord> UserTags => Set<UserTagRecord>();
    public DbSet<ProcessingOperationRecord> ProcessingOperations => Set<ProcessingOperationRecord>();
    public DbSet<FileTransferRecord> FileTransfers => Set<FileTransferRecord>();
    public DbSet<RenderJobRecord> RenderJobs => Set<RenderJobRecord>();
    public DbSet<RenderSourceRecord> RenderSources => Set<RenderSourceRecord>();
    public DbSet<ReviewRecord> Reviews => Set<ReviewRecord>();
    public DbSet<ReviewDecisionRecord> ReviewDecisions => Set<ReviewDecisionRecord>();
    public DbSet<ReviewCommentRecord> ReviewComments => Set<ReviewCommentRecord>();
    public DbSet<FrontendOutboxRecord> FrontendOutbox => Set<FrontendOutboxRecord>();
    public DbSet<CoordinatorSettings> Settings => Set<CoordinatorSettings>();

    /// <summary>
    /// EF Core builds the model once and caches it, so this runs when the model is first needed,
    /// not on every context instance.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // All keys, relationships, indexes and column mappings live in that helper, so schema
        // changes belong there rather than in this class.
        CoordinatorModel.ConfigureCoordinatorModel(modelBuilder);
    }

    /// <summary>
    /// Conventions are applied before OnModelCreating, so these conversions reach every property of
    /// these enum types on every entity without per-property setup.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Store every enum as its text code so the database stays readable.
        configurationBuilder.Properties<AccountRole>().HaveConversion<string>();
        configurationBuilder.Properties<WorkerRegistrationState>().HaveConversion<string>();
        configurationBuilder.Properties<SharedFolderOwner>().HaveConversion<string>();
        configurationBuilder.Properties<SharedFolderApprovalState>().HaveConversion<string>();
        configurationBuilder.Properties<SharedFolderState>().HaveConversion<string>();
        configurationBuilder.Properties<SharedFolderProcessState>().HaveConversion<string>();
        configurationBuilder.Properties<SharedFolderAccessState>().HaveConversion<string>();
        // Because the member name is what gets written, renaming an enum member changes the stored
        // value and existing rows holding the old name will no longer map back.
        configurationBuilder.Properties<MediaKind>().HaveConversion<string>();
        configurationBuilder.Properties<MediaType>().HaveConversion<string>();
        configurationBuilder.Properties<MediaCatalogState>().HaveConversion<string>();
        configurationBuilder.Properties<OriginalAvailability>().HaveConversion<string>();
        configurationBuilder.Properties<MediaProcessState>().HaveConversion<string>();
        configurationBuilder.Properties<ProxyState>().HaveConversion<string>();
        configurationBuilder.Properties<AiState>().HaveConversion<string>();
        configurationBuilder.Properties<ProcessingOperationType>().HaveConversion<string>();
        configurationBuilder.Properties<ProcessingOperationState>().HaveConversion<string>();
        configurationBuilder.Properties<AiInputType>().HaveConversion<string>();
        configurationBuilder.Properties<FileTransferType>().HaveConversion<string>();
        configurationBuilder.Properties<FileTransferState>().HaveConversion<string>();
        configurationBuilder.Properties<RenderState>().HaveConversion<string>();
        // An enum type left off this list falls back to EF Core's default of storing its
        // underlying integer, so new enum types need a line here to keep the same text format.
        configurationBuilder.Properties<ReviewState>().HaveConversion<string>();
    }
}
