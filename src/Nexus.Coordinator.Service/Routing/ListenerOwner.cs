using Nexus.Coordinator.Service.Options;

namespace Nexus.Coordinator.Service.Routing;

/// <summary>
/// Endpoint metadata naming the one listener that serves the route; on any other port it answers 404.
/// </summary>
public sealed class ListenerOwner(ListenerType listener)
{
    public ListenerType Listener { get; } = listener;

    public bool Matches(int localPort, CoordinatorOptions options) => Listener switch
    {
        ListenerType.Worker => localPort == options.WorkerPort,
        ListenerType.AdminWeb => localPort == options.AdminWebPort,
        ListenerType.LocalControl => localPort == options.LocalControlPort,
        _ => false
    };
}

/// <summary>
/// Endpoint metadata asking for a signed-in session; AdminOnly also asks for the Admin role.
/// </summary>
public sealed class SessionRequired(bool adminOnly)
{
    public bool AdminOnly { get; } = adminOnly;
}
