/*
 * Worker registration states; Pending is zero, so it is the enum's default value.
 */
namespace Nexus.Contracts.Workers;

public enum WorkerRegistrationState
{
    Pending,
    Approved,
    Removed,
}
