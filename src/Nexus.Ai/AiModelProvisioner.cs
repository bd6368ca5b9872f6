/*
 * Four fixed model files live under one root folder. Each is written to a ".partial" path and then
 * moved onto its final name, so a final file appears only once it is whole. EnsureStartedAsync
 * probes the GPU if that is not yet known, then starts FetchAllAsync as the one shared background
 * task, which counts received bytes as the source reports them. CancelAsync and ImportAsync stop
 * that task before anything else writes. ReadStatus derives per-group and overall states from the
 * files on disk, the byte counts, capable, running and error, all read under the lock the fetch
 * updates.
 */
using System.Diagnostics.CodeAnalysis;
using Nexus.Contracts.Workers;
using Nexus.MediaProcessing;
using Nexus.SystemInformation;

namespace Nexus.Ai;

/// <summary>
/// Keeps the model files the analyzer and the text embedder load under one root folder: fetches
/// them through the model source, imports them from a folder and reports their state.
/// </summary>
public sealed class AiModelProvisioner(string root, IAiModelSource source) : IAiModelProvider
{
  /// <summary>Same limit as the desktop clients' capability check: one GPU with 4 GB.</summary>
  private const long RequiredGpuMemoryMegabytes = 4096;

  /// <summary>
  /// Each entry pairs a path under root, which is also the key in the ready set, with the
  /// identifier handed to the model source and the group that ReadStatus reports by; each group has
  /// two files.
  /// </summary>
  private static readonly AiModelFile[] Files =
  [
    new("embedding/model.onnx", "bundled:all-MiniLM-L6-v2.onnx", "Text embedding"),
    new("embedding/vocab.txt", "bundled:all-MiniLM-L6-v2-vocab.txt", "Text embedding"),
    new(MediaAnalyzer.VisionModel, "bundled:vision-model.onnx", "Vision tagging"),
    new(MediaAnalyzer.VisionLabels, "bundled:vision-labels.txt", "Vision tagging"),
  ];

  private readonly object gate = new();
  /// <summary>
  /// Byte counts per file name from fetches in this process; a count is reset to 0 when that file's
  /// fetch starts and is never removed.
  /// </summary>
  private readonly Dictionary<string, long> received = new(StringComparer.Ordinal);
  /// <summary>
  /// Starts as a completed task so CancelAsync and ImportAsync can await it before any fetch has
  /// run.
  /// </summary>
  private Task work = Task.CompletedTask;
  /// <summary>
  /// Set under the lock when a fetch starts, and disposed and cleared in its finally, so non-null
  /// means a fetch is running.
  /// </summary>
  private CancellationTokenSource? running;
  /// <summary>
  /// Null until ProbeCapabilityAsync finishes; ReadStatus reports Checking meanwhile.
  /// </summary>
  private bool? capable;
  private string? error;

  public string? PreparationMessage { get; private set; }

  public AiModelStatus ReadStatus(bool enabled)
  {
    lock(gate)
    {
      // Per group, Ready needs every final file; otherwise an error outranks partial progress, and
      // any final or partial file makes it Incomplete. Example: vision model present, labels
      // absent, no error → Incomplete. The second size is given only for a complete group.
      var groups = Files.GroupBy(file => file.Group).Select(group => new AiPreparationGroupStatus(group.Key,
        group.All(file => File.Exists(FinalPath(file))) ? AiPreparationState.Ready
          : error is not null ? AiPreparationState.Error
          : group.Any(file => File.Exists(FinalPath(file)) || File.Exists(PartialPath(file))) ? AiPreparationState.Incomplete
          : AiPreparationState.NotPrepared,
        group.Sum(file => Length(file)), group.All(file => File.Exists(FinalPath(file))) ? group.Sum(file => Length(file)) : null)).ToList();
      var ready = Files.All(file => File.Exists(FinalPath(file)));
      var downloaded = Files.Sum(file => Length(file));
      // Arm order matters: no capable GPU hides even complete files, and complete files outrank a
      // running fetch or an old error; enabled only picks between AwaitingModels and Off.
      var state = capable switch
      {
        null => AiModelReadiness.Checking,
        false => AiModelReadiness.NoCapableGpu,
        _ when ready => AiModelReadiness.Ready,
        _ when running is not null => AiModelReadiness.Downloading,
        _ when error is not null => AiModelReadiness.Error,
        _ => enabled ? AiModelReadiness.AwaitingModels : AiModelReadiness.Off,
      };
      return new AiModelStatus(state, downloaded, ready ? downloaded : null, error, groups);
    }
  }

  /// <summary>Starts fetching the missing files unless a fetch already runs or all are there.</summary>
  public async Task EnsureStartedAsync(CancellationToken cancellationToken = default)
  {
    // The probe runs outside the lock because it awaits an external read, so two concurrent
    // callers can both probe.
    if(capable is null)
    {
      await ProbeCapabilityAsync(cancellationToken);
    }
    Task current;
    lock(gate)
    {
      // The check and the start share one lock, so concurrent callers cannot start two fetches.
      if(capable != true || running is not null || Files.All(file => File.Exists(FinalPath(file))))
      {
        return;
      }
      error = null;
      running = new CancellationTokenSource();
      // The task is captured under the lock and awaited outside it, so the caller waits for the
      // whole fetch; fetch errors are caught inside FetchAllAsync and do not surface here.
      current = work = FetchAllAsync(running.Token);
    }
    await current;
  }

  public Task RetryAsync(CancellationToken cancellationToken = default)
  {
    lock(gate)
    {
      error = null;
    }
    return EnsureStartedAsync(cancellationToken);
  }

  /// <summary>Stops a running fetch and waits for it; files already received stay for a resume.</summary>
  public async Task CancelAsync(CancellationToken cancellationToken = default)
  {
    Task current;
    lock(gate)
    {
      // The finally of FetchAllAsync disposes and clears running after it sees the cancellation.
      running?.Cancel();
      current = work;
    }
    // The token only bounds this wait, not the fetch itself.
    await current.WaitAsync(cancellationToken);
  }

  /// <summary>
  /// Copies every model file from a folder laid out like the model root (embedding/model.onnx,
  /// ...). A folder that is not there is refused as an argument; one that lacks a file, as a
  /// conflict, before anything is replaced.
  /// </summary>
  public async Task ImportAsync(string directory, CancellationToken cancellationToken)
  {
    // Both checks run before CancelAsync, so a refused folder leaves a running fetch alone.
    if(string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory) || !Directory.Exists(directory))
    {
      throw new ArgumentException("Choose an existing folder that holds the AI models.");
    }
    var missing = Files.FirstOrDefault(file => !File.Exists(Path.Combine(directory, file.Name)));
    if(missing is not null)
    {
      throw new InvalidOperationException($"The folder lacks the AI model file '{missing.Name}'.");
    }
    await CancelAsync(cancellationToken);
    foreach(var file in Files)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(FinalPath(file))!);
      await using(var input = File.OpenRead(Path.Combine(directory, file.Name)))
      await using(var output = File.Create(PartialPath(file)))
      {
        // A failed or cancelled copy leaves only the partial file, which never counts as ready.
        await input.CopyToAsync(output, cancellationToken);
      }
      File.Move(PartialPath(file), FinalPath(file), true);
    }
    lock(gate)
    {
      error = null;
      PreparationMessage = null;
    }
  }

  /// <summary>Reads the GPUs through nvidia-smi; a failing read counts as no capable GPU.</summary>
  public async Task ProbeCapabilityAsync(CancellationToken cancellationToken)
  {
    bool found;
    try
    {
      // One GPU with at least 4096 MB is enough. Cancellation propagates and leaves capable as it
      // was.
      found = (await NvidiaGpuReader.ReadAsync(cancellationToken)).Any(gpu => gpu.TotalMemoryMegabytes >= RequiredGpuMemoryMegabytes);
    }
    catch(Exception exception) when(exception is not OperationCanceledException)
    {
      found = false;
    }
    lock(gate)
    {
      capable = found;
    }
  }

  public bool TryGetReady([NotNullWhen(true)] out AiModelSet? models)
  {
    var paths = Files.ToDictionary(file => file.Name, FinalPath, StringComparer.Ordinal);
    // Only final files count; a leftover partial does not make the set ready.
    models = paths.Values.All(File.Exists) ? new AiModelSet(paths) : null;
    return models is not null;
  }

  private async Task FetchAllAsync(CancellationToken cancellationToken)
  {
    // The call happens inside the lock in EnsureStartedAsync; yielding moves the file work past
    // the point where that lock is released.
    await Task.Yield();
    try
    {
      foreach(var file in Files.Where(file => !File.Exists(FinalPath(file))))
      {
        Directory.CreateDirectory(Path.GetDirectoryName(FinalPath(file))!);
        lock(gate)
        {
          PreparationMessage = $"Preparing {file.Group}: {file.Name}";
          // Reset so a restarted fetch counts from zero instead of adding to the earlier attempt.
          received[file.Name] = 0;
        }
        // The callback runs during the fetch and adds each chunk under the lock, because
        // ReadStatus reads the counts at the same time.
        await source.FetchAsync(file.Source, PartialPath(file), bytes =>
        {
          lock(gate)
          {
            received[file.Name] += bytes;
          }
        }, cancellationToken);
        File.Move(PartialPath(file), FinalPath(file), true);
      }
      lock(gate)
      {
        PreparationMessage = null;
      }
    }
    catch(OperationCanceledException)
    {
      lock(gate)
      {
        // Cancellation leaves error null, so ReadStatus falls back to AwaitingModels or Off
        // instead of Error.
        PreparationMessage = "AI model preparation was cancelled.";
      }
    }
    catch(Exception exception)
    {
      lock(gate)
      {
        error = exception.Message;
        PreparationMessage = $"AI model preparation failed: {exception.Message}";
      }
    }
    finally
    {
      lock(gate)
      {
        running?.Dispose();
        running = null;
      }
    }
  }

  /// <summary>
  /// Sizes are taken as the final file's size, else this process's count, else the partial file's
  /// size, else 0. Example: after a restart with a 40 MB partial and no count, the size is 40 MB.
  /// </summary>
  private long Length(AiModelFile file) => File.Exists(FinalPath(file)) ? new FileInfo(FinalPath(file)).Length
    : received.TryGetValue(file.Name, out var bytes) ? bytes
    : File.Exists(PartialPath(file)) ? new FileInfo(PartialPath(file)).Length : 0;

  private string FinalPath(AiModelFile file) => Path.Combine(root, file.Name);

  private string PartialPath(AiModelFile file) => FinalPath(file) + ".partial";

  private sealed record AiModelFile(string Name, string Source, string Group);
}
