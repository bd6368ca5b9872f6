/*
 * EF Core context for the worker's local store, with tables for worker settings, shared folders,
 * processing jobs and AI jobs. OnModelCreating sets the keys and indexes that conventions would
 * not give, and ConfigureConventions stores each listed enum type as text.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;

namespace Nexus.Worker.Service.Data;

public sealed class WorkerDbContext : DbContext
{
	public WorkerDbContext(DbContextOptions<WorkerDbContext> options) : base(options) {}
	public DbSet<WorkerSettings> Settings => Set<WorkerSettings>();
	public DbSet<SharedFolderSetting> SharedFolders => Set<SharedFolderSetting>();
	public DbSet<ProcessingJob> ProcessingJobs => Set<ProcessingJob>();
	public DbSet<AiProcessingJob> AiProcessingJobs => Set<AiProcessingJob>();

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// WorkerAiService reads this table with SingleOrDefault, which throws if more than one row
		// exists.
		modelBuilder.Entity<WorkerSettings>().HasKey(item => item.Id);
		modelBuilder.Entity<SharedFolderSetting>().HasIndex(item => item.PathIdentity).IsUnique();
		// Two unique indexes per job: one per media version and one per file path within a folder.
		modelBuilder.Entity<ProcessingJob>().HasIndex(item => new { item.MediaId, item.ProcessingVersion }).IsUnique();
		modelBuilder.Entity<ProcessingJob>().HasIndex(item => new { item.SharedFolderId, item.RelativePath }).IsUnique();
		// Declared explicitly because OperationId does not match EF's Id or AiProcessingJobId key
		// convention.
		modelBuilder.Entity<AiProcessingJob>().HasKey(item => item.OperationId);
		// State comes first, so the index serves lookups by state and, within one state, ordering
		// by UpdatedAt.
		modelBuilder.Entity<AiProcessingJob>().HasIndex(item => new { item.State, item.UpdatedAt });
	}

	protected override void ConfigureConventions(ModelConfigurationBuilder builder)
	{
		// With string conversion the columns hold member names, so reordering enum members is
		// harmless, but renaming one breaks reads of rows already stored.
		builder.Properties<WorkerRegistrationState>().HaveConversion<string>();
		builder.Properties<SharedFolderAccessState>().HaveConversion<string>();
		builder.Properties<SharedFolderApprovalState>().HaveConversion<string>();
		builder.Properties<SharedFolderProcessState>().HaveConversion<string>();
		builder.Properties<ProxyState>().HaveConversion<string>();
		builder.Properties<AiState>().HaveConversion<string>();
		builder.Properties<MediaFileType>().HaveConversion<string>();
		builder.Properties<AiInputType>().HaveConversion<string>();
		builder.Properties<AiJobState>().HaveConversion<string>();
	}
}
