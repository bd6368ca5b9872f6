/*
 * Records describing a worker host's system, CPU, memory, GPUs, working storage and AI readiness;
 * nullable counts and sizes allow a value to be absent.
 */
namespace Nexus.Contracts.Workers;

/// <summary>
/// AiEnabled and AiPreparationGroups default to null, so construction may omit them.
/// </summary>
public sealed record WorkerSystemInformation(
    string OperatingSystem,
    string Architecture,
    string ProductVersion,
    string BuildRevision,
    string CpuModel,
    int? CpuLogicalProcessorCount,
    long? TotalMemoryBytes,
    IReadOnlyList<WorkerGpuInformation> Gpus,
    WorkerStorageInformation WorkingStorage,
    string AiReadiness,
    bool? AiEnabled = null,
    IReadOnlyList<AiPreparationGroup>? AiPreparationGroups = null);

public sealed record WorkerGpuInformation(
    string Model,
    long? VideoMemoryBytes,
    string DriverVersion);

public sealed record WorkerStorageInformation(
    string AccessState,
    long? TotalBytes,
    long? FreeBytes);
