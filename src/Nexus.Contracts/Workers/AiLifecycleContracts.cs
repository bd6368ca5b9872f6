/*
 * Single-line enums for AI preparation, readiness, cancellation reasons, commit outcomes and input
 * kinds; because members are numbered from zero in declared order, inserting or reordering members
 * changes their stored values.
 */
namespace Nexus.Contracts.Workers;

public enum AiPreparationState { Ready, Incomplete, NotPrepared, NotApplicable, NotMeasured, Error }
public enum AiReadiness { Off, NoCapableGpu, PackageMissing, DriverTooOld, GpuMemoryLow, Downloading, AwaitingModels, Ready, GpuRuntimeFailed, Checking, Error }
public enum AiCancellationReason { Removed, Superseded, Reassigned }
public enum AiCommitDisposition { Committed, AlreadyCommitted, Stale, Cancelled }
public enum AiInputType { Original, Thumbnail, Proxy }
