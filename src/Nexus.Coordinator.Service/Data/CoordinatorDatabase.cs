/*
 * Registers the SQLite catalog context and, at startup, creates the schema, adds any columns an
 * older database file lacks, and provisions a workspace for each account. AddCoordinatorDatabase
 * must run during service registration. EnsureCoordinatorDatabaseAsync must run after the app is
 * built and before requests use the context. All of the upgrade steps share one connection that
 * stays open until they finish.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Nexus.Coordinator.Service.Options;

namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// Opens the local SQLite catalog, creating and upgrading its schema on startup.
/// </summary>
public static class CoordinatorDatabase
{
    public static void AddCoordinatorDatabase(
        this IServiceCollection services,
        CoordinatorOptions options)
    {
        // Environment variables are expanded before the path is made absolute, so a relative
        // DataRoot resolves against the current directory. The folder is created first because
        // SQLite creates the database file but not missing parent directories.
        var dataRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot));
        Directory.CreateDirectory(dataRoot);
        var databasePath = Path.Combine(dataRoot, "nexus-coordinator.db");
        services.AddDbContext<CoordinatorDbContext>(builder =>
            builder.UseSqlite($"Data Source={databasePath}"));
    }

    public static async Task EnsureCoordinatorDatabaseAsync(this WebApplication app)
    {
        // The context is scoped, so it is taken from a scope that is disposed once the startup
        // work ends.
        await using var scope = app.Services.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
        var options = scope.ServiceProvider.GetRequiredService<CoordinatorOptions>();
        var clock = scope.ServiceProvider.GetRequiredService<TimeProvider>();
        await database.Database.EnsureCreatedAsync();
        // The explicit open keeps one connection alive until the finally block, so the raw
        // commands built from GetDbConnection run on an open connection.
        await database.Database.OpenConnectionAsync();
        try
        {
            // EnsureCreated does not alter an existing database file, so columns
            // added in later releases are added here before normal operation begins.
            await EnsureRenderColumnAsync(
                database,
                "RenderFormat",
                "TEXT NOT NULL DEFAULT 'mp4'");
            await EnsureRenderColumnAsync(
                database,
                "RenderCodec",
                "TEXT NOT NULL DEFAULT 'H264'");
            await EnsureRenderColumnAsync(
                database,
                "TimelineUniqueId",
                "TEXT NULL");
            await EnsureRenderColumnAsync(
                database,
                "AttemptCount",
                "INTEGER NOT NULL DEFAULT 0");
            await EnsureRenderColumnAsync(
                database,
                "NextAttemptAt",
                "TEXT NULL");
            // The default of 1 matches the PipelineVersion initializer on AiAnalysisRecord, so
            // rows that existed before the column read as pipeline 1.
            await EnsureColumnAsync(
                database,
                "AiAnalyses",
                "PipelineVersion",
                "INTEGER NOT NULL DEFAULT 1");

            // Makes sure every account has its workspace; runs on every start.
            await WorkspaceProvisioner.EnsureForEveryAccountAsync(
                database,
                options.StorageRoot,
                clock.GetUtcNow());
        }
        finally
        {
            await database.Database.CloseConnectionAsync();
        }
    }

    private static async Task EnsureRenderColumnAsync(
        CoordinatorDbContext database,
        string column,
        string definition)
        => await EnsureColumnAsync(database, "RenderJobs", column, definition);

    private static async Task EnsureColumnAsync(
        CoordinatorDbContext database,
        string table,
        string column,
        string definition)
    {
        await using var command = database.Database.GetDbConnection().CreateCommand();
        command.CommandText = $"PRAGMA table_info(\"{table}\")";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Field 1 of each table_info row is the column name. The comparison ignores case, as
            // SQLite does for identifiers.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return;
        }

        // The reader is disposed before the ALTER, so no query is still open on the shared
        // connection when the schema changes.
        await reader.DisposeAsync();
        await using var alter = database.Database.GetDbConnection().CreateCommand();
        alter.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}";
        await alter.ExecuteNonQueryAsync();
    }
}
