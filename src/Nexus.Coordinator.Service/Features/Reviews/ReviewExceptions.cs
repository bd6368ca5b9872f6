/*
 * Exceptions that add no members of their own and are told apart only by type.
 */
namespace Nexus.Coordinator.Service.Features.Reviews;

public sealed class ReviewNotFoundException : Exception;

public sealed class ReviewAccessException : Exception;
