/*
 * Maps the two local-control setup routes: GET returns the current setup status from
 * CoordinatorSetupService, and POST submits the setup request and turns the service's result into
 * a 200 or 400 response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Nexus.Contracts.LocalControl;
using Nexus.Coordinator.Service.Routing;

namespace Nexus.Coordinator.Service.Features.Setup;

public static class SetupEndpoints
{
    public static void MapSetupEndpoints(this WebApplication app)
    {
        app.MapGet("/api/local/setup",
                (CoordinatorSetupService setup, CancellationToken cancellationToken) =>
                    setup.GetStatusAsync(cancellationToken))
            .WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        app.MapPost("/api/local/setup", CompleteAsync)
            .WithMetadata(new ListenerOwner(ListenerType.LocalControl));
    }

    private static async Task<IResult> CompleteAsync(
        CompleteCoordinatorSetupRequest request,
        CoordinatorSetupService setup,
        IHostApplicationLifetime applicationLifetime)
    {
        // The application-stopping token lets setup work be cancelled on shutdown rather than on
        // client disconnect; a failure returns its Error as a 400 body.
        var result = await setup.CompleteAsync(request, applicationLifetime.ApplicationStopping);
        return result.IsSuccess
            ? Results.Ok(result.Response)
            : Results.BadRequest(result.Error);
    }
}
