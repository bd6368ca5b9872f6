/*
 * Asynchronous rendering contract: query availability, or render a request while reporting
 * progress, both cancellable.
 */
namespace Nexus.Render;

public interface IRenderService
{
    Task<RenderAvailability> GetAvailabilityAsync(CancellationToken cancellationToken);

    Task<RenderResult> RenderAsync(RenderRequest request, IProgress<RenderProgress> progress, CancellationToken cancellationToken);
}
