/*
 * Maps the HTTP routes a local render agent uses to work with UserSessionRenderBroker. The agent
 * reports its status, claims an assignment, reads an operation's control data, posts progress, and
 * ends the operation by completing or failing it. Each route forwards straight to the broker and
 * turns its null or false result into an empty or not-found response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nexus.Contracts.LocalControl;
using Nexus.Coordinator.Service.Routing;

namespace Nexus.Coordinator.Service.Features.DaVinci;

public static class RenderAgentEndpoints
{
    public static IEndpointRouteBuilder MapRenderAgentEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // One metadata instance is shared by all six routes and tags each with the LocalControl
        // listener type.
        var owner = new ListenerOwner(ListenerType.LocalControl);
        // Status updates always answer 204, whatever the broker does with them.
        endpoints.MapPut("/api/local/render-agent", (LocalRenderAgentStatus status, UserSessionRenderBroker broker) =>
        {
            broker.UpdateAgent(status);
            return Results.NoContent();
        }).WithMetadata(owner);

        // A null assignment means nothing was handed out and yields 204; otherwise the assignment
        // is returned with 200.
        endpoints.MapPost("/api/local/render-agent/{agentId:guid}/claim", (Guid agentId, UserSessionRenderBroker broker) =>
        {
            var assignment = broker.Claim(agentId);
            return assignment is null ? Results.NoContent() : Results.Ok(assignment);
        }).WithMetadata(owner);

        // The :guid constraints keep non-GUID segments from matching this route. The broker takes
        // operationId first and agentId second.
        endpoints.MapGet("/api/local/render-agent/{agentId:guid}/{operationId:guid}", (Guid agentId, Guid operationId, UserSessionRenderBroker broker) =>
        {
            var control = broker.ReadControl(operationId, agentId);
            return control is null ? Results.NotFound() : Results.Ok(control);
        }).WithMetadata(owner);

        // A false result from the broker, such as an operation not tied to this agent, becomes
        // 404.
        endpoints.MapPut("/api/local/render-agent/{agentId:guid}/{operationId:guid}/progress", (Guid agentId, Guid operationId, LocalRenderProgress progress, UserSessionRenderBroker broker) =>
            broker.ReportProgress(operationId, agentId, progress) ? Results.NoContent() : Results.NotFound())
            .WithMetadata(owner);

        // This follows the same pattern as progress: 204 on success and 404 when the broker
        // rejects the operation and agent pair.
        endpoints.MapPost("/api/local/render-agent/{agentId:guid}/{operationId:guid}/complete", (Guid agentId, Guid operationId, LocalRenderCompletion completion, UserSessionRenderBroker broker) =>
            broker.Complete(operationId, agentId, completion) ? Results.NoContent() : Results.NotFound())
            .WithMetadata(owner);

        endpoints.MapPost("/api/local/render-agent/{agentId:guid}/{operationId:guid}/fail", (Guid agentId, Guid operationId, LocalRenderFailure failure, UserSessionRenderBroker broker) =>
            broker.Fail(operationId, agentId, failure) ? Results.NoContent() : Results.NotFound())
            .WithMetadata(owner);

        return endpoints;
    }
}
