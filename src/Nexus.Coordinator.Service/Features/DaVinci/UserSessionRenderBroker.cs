/*
 * Brokers render jobs between callers in this service and one desktop render agent that polls for
 * work. RenderAsync queues an operation and waits, while the agent reports its status through
 * UpdateAgent, takes work with Claim, keeps the claim alive with ReadControl and ReportProgress,
 * and settles the waiting task with Complete or Fail. The agent snapshot and the operations
 * dictionary are the shared state, and every access to them happens inside lock(gate). The agent
 * counts as offline once its last status is more than ten seconds old.
 */
using Nexus.Contracts.LocalControl;
using Nexus.Render;
using System.IO;

namespace Nexus.Coordinator.Service.Features.DaVinci;

public sealed class UserSessionRenderBroker : IRenderService
{
    private static readonly TimeSpan AgentTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// An assigned operation with no agent contact for longer than this goes back to the claimable
    /// pool.
    /// </summary>
    private static readonly TimeSpan ClaimTimeout = TimeSpan.FromSeconds(10);

    private readonly object gate = new();
    private readonly Dictionary<Guid, Operation> operations = [];

    private TimeProvider clock;
    private Agent? agent;

    public UserSessionRenderBroker(TimeProvider clock)
    {
        this.clock = clock;
    }

    /// <summary>
    /// Replaces the agent snapshot and stamps LastSeen with the current time. When a different
    /// agent id reports, every operation is unassigned so the new agent can claim it at once.
    /// </summary>
    public void UpdateAgent(LocalRenderAgentStatus status)
    {
        // Expands environment variables and makes the root absolute, so every working directory
        // built from it is a full path.
        var workingRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(status.WorkingRoot));

        lock (gate)
        {
            if (agent != null && agent.Id != status.AgentId)
                foreach (var item in operations.Values)
                {
                    item.AgentId = null;
                    item.LastContact = null;
                }

            agent = new Agent(status.AgentId, status.IsAvailable, status.Version, status.Reason, workingRoot, clock.GetUtcNow());
        }
    }

    public Task<RenderAvailability> GetAvailabilityAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            // Example: with LastSeen at T and now at T plus 11 seconds, the ten-second timeout is
            // exceeded, so this reports offline even if the last status said available.
            if (agent == null || clock.GetUtcNow() - agent.LastSeen > AgentTimeout)
                return Task.FromResult(new RenderAvailability(false, null, "The Coordinator desktop render agent is offline."));

            return Task.FromResult(new RenderAvailability(
                agent.IsAvailable,
                agent.Version,
                agent.IsAvailable ? null : agent.Reason ?? "DaVinci Resolve is unavailable."));
        }
    }

    /// <summary>
    /// Registers an operation and polls once per second until Complete or Fail settles it. It
    /// throws on cancellation or a stale agent, and on every exit it removes the operation and
    /// schedules deletion of its folder.
    /// </summary>
    public async Task<RenderResult> RenderAsync(RenderRequest request, IProgress<RenderProgress>? progress, CancellationToken cancellationToken)
    {
        Operation operation;
        lock (gate)
        {
            if (agent == null || clock.GetUtcNow() - agent.LastSeen > AgentTimeout)
                throw new InvalidOperationException("The Coordinator desktop render agent is offline.");

            if (!agent.IsAvailable)
                throw new InvalidOperationException(agent.Reason ?? "DaVinci Resolve is unavailable.");

            var id = Guid.NewGuid();
            // Each operation gets its own subfolder named by its id, and Complete later checks the
            // output path against that folder.
            var workingDirectory = Path.Combine(agent.WorkingRoot, id.ToString("D"));
            var assignment = new LocalRenderAssignment(
                id,
                request.ProjectFilePath,
                request.TimelineName,
                request.TimelineUniqueId,
                request.OutputFileName,
                request.RenderFormat,
                request.RenderCodec,
                request.OutputExtension,
                workingDirectory,
                [.. request.Sources.Select(source => new LocalRenderSource(source.ProjectMediaReference, source.OriginalFilePath))]);
            operation = new Operation(id, assignment, progress);
            operations.Add(id, operation);
        }

        try
        {
            while (true)
            {
                // A cancelled token ends the delay early, but WhenAny does not throw, so the
                // cancellation surfaces through ThrowIfCancellationRequested below.
                var completed = await Task.WhenAny(operation.Completion.Task, Task.Delay(TimeSpan.FromSeconds(1), cancellationToken));
                if (completed == operation.Completion.Task)
                    return await operation.Completion.Task;

                cancellationToken.ThrowIfCancellationRequested();

                lock (gate)
                {
                    if (agent == null || clock.GetUtcNow() - agent.LastSeen > AgentTimeout)
                        throw new InvalidOperationException("The Coordinator desktop render agent is offline.");
                }
            }
        }
        finally
        {
            lock (gate)
                operations.Remove(operation.Id);

            // Deletion waits ten minutes, which leaves the caller time to use the output file,
            // because that file lies inside this folder.
            ScheduleCleanup(operation.Assignment.WorkingDirectory);
        }
    }

    /// <summary>
    /// Hands the oldest claimable operation to the current agent. It returns null if the caller is
    /// not that agent, if the agent is unavailable, or if nothing is claimable. An operation is
    /// claimable when it is unassigned or when its last contact is more than ClaimTimeout ago. For
    /// example, an operation last touched 12 seconds ago is reassigned and its contact time is
    /// reset.
    /// </summary>
    public LocalRenderAssignment? Claim(Guid agentId)
    {
        lock (gate)
        {
            if (agent == null || agent.Id != agentId || !agent.IsAvailable)
                return null;

            var now = clock.GetUtcNow();
            var operation = operations.Values
                .OrderBy(item => item.CreatedAt)
                .FirstOrDefault(item => !item.AgentId.HasValue || !item.LastContact.HasValue || now - item.LastContact > ClaimTimeout);
            if (operation == null)
                return null;

            operation.AgentId = agentId;
            operation.LastContact = now;
            return operation.Assignment;
        }
    }

    /// <summary>
    /// Acts as a heartbeat that refreshes LastContact so the claim does not expire. For a matching
    /// operation it always returns a control built with false.
    /// </summary>
    public LocalRenderControl? ReadControl(Guid operationId, Guid agentId)
    {
        lock (gate)
        {
            if (!TryGetOperation(operationId, agentId, out var operation))
                return null;

            operation.LastContact = clock.GetUtcNow();
            return new LocalRenderControl(false);
        }
    }

    public bool ReportProgress(Guid operationId, Guid agentId, LocalRenderProgress report)
    {
        lock (gate)
        {
            if (!TryGetOperation(operationId, agentId, out var operation))
                return false;

            operation.LastContact = clock.GetUtcNow();
            // Clamps the percent into 0 to 100, so a report of 120 arrives as 100. A null progress
            // sink drops the report.
            operation.Progress?.Report(new RenderProgress(Math.Clamp(report.Percent, 0d, 100d)));
            return true;
        }
    }

    /// <summary>
    /// Accepts the result only when the absolute path lies inside the operation's folder and
    /// exists; otherwise the waiting render fails. Both branches return true because the operation
    /// and agent matched.
    /// </summary>
    public bool Complete(Guid operationId, Guid agentId, LocalRenderCompletion completion)
    {
        lock (gate)
        {
            if (!TryGetOperation(operationId, agentId, out var operation))
                return false;

            var outputFile = Path.GetFullPath(completion.OutputFilePath);
            // The trailing separator stops a sibling folder whose name only starts with the id
            // from passing the prefix test.
            var allowedRoot = Path.GetFullPath(operation.Assignment.WorkingDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!outputFile.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(outputFile))
            {
                operation.Completion.TrySetException(new InvalidOperationException("The desktop render agent returned an invalid output file."));
                return true;
            }

            operation.LastContact = clock.GetUtcNow();
            operation.Completion.TrySetResult(new RenderResult(outputFile));
            return true;
        }
    }

    public bool Fail(Guid operationId, Guid agentId, LocalRenderFailure failure)
    {
        lock (gate)
        {
            if (!TryGetOperation(operationId, agentId, out var operation))
                return false;

            operation.LastContact = clock.GetUtcNow();
            var error = string.IsNullOrWhiteSpace(failure.Error) ? "DaVinci Resolve rendering failed." : failure.Error.Trim();
            operation.Completion.TrySetException(new InvalidOperationException(error));
            return true;
        }
    }

    /// <summary>
    /// Matches only an existing operation assigned to this agent, which rejects an agent that lost
    /// its claim. Callers must hold gate.
    /// </summary>
    private bool TryGetOperation(Guid operationId, Guid agentId, out Operation operation)
    {
        if (operations.TryGetValue(operationId, out operation!) && operation.AgentId == agentId)
            return true;

        operation = null!;
        return false;
    }

    /// <summary>
    /// Runs without being awaited: it waits ten minutes, deletes the folder recursively and ignores
    /// any error.
    /// </summary>
    private static void ScheduleCleanup(string path)
        => _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(10));
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
            }
            catch { }
        });

    private sealed record Agent(
        Guid Id,
        bool IsAvailable,
        string? Version,
        string? Reason,
        string WorkingRoot,
        DateTimeOffset LastSeen);

    private sealed class Operation
    {
        public Operation(Guid id, LocalRenderAssignment assignment, IProgress<RenderProgress>? progress)
        {
            Id = id;
            Assignment = assignment;
            Progress = progress;
            CreatedAt = DateTimeOffset.UtcNow;
        }

        public Guid Id { get; }
        public LocalRenderAssignment Assignment { get; }
        public IProgress<RenderProgress>? Progress { get; }
        /// <summary>
        /// Continuations run asynchronously, so settling this inside lock(gate) does not resume the
        /// caller of RenderAsync while the lock is still held.
        /// </summary>
        public TaskCompletionSource<RenderResult> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DateTimeOffset CreatedAt { get; }
        public Guid? AgentId { get; set; }
        public DateTimeOffset? LastContact { get; set; }
    }
}
