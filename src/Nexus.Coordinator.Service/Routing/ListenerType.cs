/*
 * Names the coordinator's three listener kinds: worker, admin web and local control.
 */
using Nexus.Contracts;

namespace Nexus.Coordinator.Service.Routing;

public enum ListenerType
{
    Worker,
    AdminWeb,
    LocalControl
}
