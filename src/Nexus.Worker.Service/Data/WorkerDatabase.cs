/*
 * Registers the worker's SQLite database under the configured data root and creates its schema at
 * startup; AddWorkerDatabase runs during service registration, and EnsureWorkerDatabaseAsync runs
 * once the app is built.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Nexus.Worker.Service.Options;

namespace Nexus.Worker.Service.Data;

public static class WorkerDatabase
{
	public static void AddWorkerDatabase(this IServiceCollection services, WorkerOptions options)
	{
		// Variables such as %NAME% are expanded first, and then the path is made absolute, so a
		// relative root resolves against the current directory.
		var root = Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot));
		// The folder must exist before SQLite can create the file there; if it already exists,
		// this does nothing.
		Directory.CreateDirectory(root);
		services.AddDbContext<WorkerDbContext>(builder => builder.UseSqlite("Data Source=" + Path.Combine(root, "nexus-worker.db")),
			ServiceLifetime.Scoped, ServiceLifetime.Scoped);
	}

	public static async Task EnsureWorkerDatabaseAsync(this WebApplication app)
	{
		await using var scope = app.Services.CreateAsyncScope();
		var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
		// Creates the tables only when the database does not exist yet; it leaves an existing
		// schema as it is.
		await database.Database.EnsureCreatedAsync();
	}
}
