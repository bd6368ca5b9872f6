/*
 * Carries a coordinator's product and name, plus its worker and admin port numbers.
 */
namespace Nexus.Contracts.Discovery;

public sealed record CoordinatorDiscoveryProbe(
    string Product,
    string Name,
    int WorkerPort,
    int AdminPort);
