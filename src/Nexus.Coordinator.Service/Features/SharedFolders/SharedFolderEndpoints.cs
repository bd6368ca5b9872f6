/*
 * Exposes the shared-folder service over HTTP on two sets of routes. Admin routes carry AdminWeb
 * listener and session-required metadata, and local routes carry LocalControl listener metadata.
 * Each handler resolves SharedFolderService from the request and turns its results or known
 * exceptions into status codes. Approve, reject and both remove routes share one mapping: a
 * missing item becomes 404 and an InvalidOperationException becomes 409.
 */
using Nexus.Coordinator.Service.Routing;
using Nexus.Contracts.SharedFolders;

namespace Nexus.Coordinator.Service.Features.SharedFolders;

public static class SharedFolderEndpoints
{
    public static void MapSharedFolderEndpoints(this WebApplication app)
    {
        // One metadata array is shared by all five admin routes.
        var admin = new object[] { new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true) };
        app.MapGet("/api/shared-folders", ReadAsync).WithMetadata(admin);
        app.MapPost("/api/shared-folders/{id:guid}/approve", ApproveAsync).WithMetadata(admin);
        app.MapPost("/api/shared-folders/{id:guid}/reject", RejectAsync).WithMetadata(admin);
        app.MapGet("/api/shared-folders/{id:guid}/removal-impact", ReadImpactAsync).WithMetadata(admin);
        app.MapDelete("/api/shared-folders/{id:guid}", RemoveAsync).WithMetadata(admin);

        var local = new ListenerOwner(ListenerType.LocalControl);
        app.MapGet("/api/local/shared-folders", ReadLocalAsync).WithMetadata(local);
        app.MapPost("/api/local/shared-folders", AddLocalAsync).WithMetadata(local);
        // Local removal reuses the admin handler, so it gets the same 404 and 409 mapping.
        app.MapDelete("/api/local/shared-folders/{id:guid}", RemoveAsync).WithMetadata(local);
    }

    private static async Task<IResult> ReadAsync(SharedFolderService folders, CancellationToken token) =>
        Results.Ok(await folders.ReadAsync(token));

    private static async Task<IResult> ReadLocalAsync(SharedFolderService folders, CancellationToken token) =>
        Results.Ok(await folders.ReadLocalAsync(token));

    private static async Task<IResult> AddLocalAsync(
        AddLocalSharedFolderRequest request,
        SharedFolderService folders,
        CancellationToken token)
    {
        // Only InvalidOperationException and ArgumentException become 400 with the exception
        // message. Other exceptions propagate.
        try { return Results.Ok(await folders.AddLocalAsync(request.Path, token)); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return Results.BadRequest(exception.Message);
        }
    }

    private static Task<IResult> ApproveAsync(Guid id, SharedFolderService folders, CancellationToken token) =>
        DecideAsync(folders.ApproveAsync(id, token));

    private static Task<IResult> RejectAsync(Guid id, SharedFolderService folders, CancellationToken token) =>
        DecideAsync(folders.RejectAsync(id, token));

    private static Task<IResult> RemoveAsync(Guid id, SharedFolderService folders, CancellationToken token) =>
        DecideAsync(folders.RemoveAsync(id, token));

    /// <summary>
    /// The service result is wrapped in 200 as it is, with no not-found mapping, unlike
    /// DecideAsync.
    /// </summary>
    private static async Task<IResult> ReadImpactAsync(
        Guid id, SharedFolderService folders, CancellationToken token) =>
        Results.Ok(await folders.ReadRemovalImpactAsync(id, token));

    /// <summary>
    /// Takes a task already started by the caller. A null result becomes 404, a decision becomes
    /// 200, and an InvalidOperationException becomes 409 with its message.
    /// </summary>
    private static async Task<IResult> DecideAsync(Task<SharedFolderDecision?> decision)
    {
        try
        {
            var result = await decision;
            return result is null ? Results.NotFound() : Results.Ok(result);
        }
        catch (InvalidOperationException exception) { return Results.Conflict(exception.Message); }
    }
}
