using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Nexus.Coordinator.Service.Features.Diagnostics;

/// <summary>
/// Stores deliberately bounded coordinator logs for support and operations.
///
/// Files are UTF-8 JSON Lines and rotate when they reach the size limit. All
/// retained files are returned as one dated ZIP package that is staged in a
/// temporary file instead of memory. Sensitive values are redacted before
/// disk I/O.
/// </summary>
public sealed class DiagnosticLogStore
{
    /// <summary>
    /// Retains enough recent history for incident diagnosis while guaranteeing
    /// automatic cleanup of old support data.
    /// </summary>
    public const int RetentionDays = 14;

    /// <summary>
    /// Keeps many hours of normal coordinator activity even after several
    /// restarts, without permitting the log directory to consume unbounded disk.
    /// </summary>
    public const int RetainedFileCount = 20;

    /// <summary>
    /// Keeps downloads small while still preserving meaningful startup and
    /// failure context.
    /// </summary>
    public const long MaximumFileBytes = 5L * 1024 * 1024;

    private readonly string logDirectory;
    private DateOnly activeDate;
    private int activeSequence;
    private string? activePath;
    private readonly object gate = new();

    /// <summary>
    /// Creates the log directory and serializes all file operations because the
    /// coordinator can receive administrator downloads concurrently.
    /// </summary>
    public DiagnosticLogStore(string dataRoot)
    {
        // Expanding variables and resolving to a full path first means a relative or %VAR%-based
        // root always maps to one absolute logs directory, whatever the working directory.
        string rootedDataRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataRoot));
        logDirectory = Path.Combine(rootedDataRoot, "logs");
        Directory.CreateDirectory(logDirectory);
        // The purge runs under the gate even in the constructor, so the single rule holds that
        // every directory scan or delete happens under the lock.
        lock (gate)
        {
            PurgeExpiredFiles();
        }
    }

    /// <summary>
    /// Appends one redacted log record as a single JSON line.
    /// </summary>
    public void Write(
        Microsoft.Extensions.Logging.LogLevel level,
        string category,
        EventId eventId,
        string message,
        Exception? exception,
        IReadOnlyList<string>? scopes)
    {
        try
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Activity? activity = Activity.Current;
            var record = new
            {
                TimestampUtc = now,
                Level = level.ToString(),
                Category = category,
                EventId = eventId.Id,
                EventName = eventId.Name,
                Message = Redact(message),
                TraceId = activity?.TraceId.ToString(),
                SpanId = activity?.SpanId.ToString(),
                Scopes = scopes is { Count: > 0 } ? scopes.Select(Redact).ToArray() : null,
                Exception = exception is null ? null : new
                {
                    Type = exception.GetType().FullName,
                    Message = Redact(exception.Message),
                    Details = Redact(exception.ToString())
                }
            };

            // The byte count is taken on the exact text that gets appended, newline included, so
            // the size check in SelectWritableFile matches what reaches disk. For example, a
            // 200-character ASCII line plus "\r\n" counts as 202 bytes.
            string line = JsonSerializer.Serialize(record) + Environment.NewLine;
            int lineBytes = Utf8WithoutBom.GetByteCount(line);
            lock (gate)
            {
                // File selection and the append share one lock, so two writers cannot both see
                // room in a file and together push it past MaximumFileBytes.
                string filePath = SelectWritableFile(now, lineBytes);
                File.AppendAllText(filePath, line, Utf8WithoutBom);
            }
        }
        catch
        {
            // Logging must never make coordinator processing fail.
        }
    }

    /// <summary>
    /// Captures the retained files as one count/size snapshot while holding the
    /// same lock used by the writer.
    /// </summary>
    public DiagnosticLogSnapshot Snapshot()
    {
        lock (gate)
        {
            return SnapshotUnsafe();
        }
    }

    /// <summary>
    /// Removes support logs without deleting unrelated files from the configured
    /// data directory.
    /// </summary>
    public DiagnosticLogSnapshot Clear()
    {
        lock (gate)
        {
            foreach (string path in LogFiles())
            {
                File.Delete(path);
            }
            // Resetting the active state makes the next Write rescan the directory and start again
            // at sequence 01 instead of appending to a deleted path.
            activePath = null;
            activeDate = default;
            activeSequence = 0;
            return SnapshotUnsafe();
        }
    }

    /// <summary>
    /// Streams the retained log files and a JSON manifest into a compressed
    /// package. Source paths are kept private and only file names are exposed.
    /// </summary>
    public DiagnosticLogDownload CreateDownload()
    {
        List<(string Name, FileStream Stream)> logFiles;
        lock (gate)
        {
            // Purging before the file handles are opened keeps expired or excess files out of the
            // package.
            PurgeExpiredFiles();
            // Handles are opened inside the lock, but copying happens outside it, so writers are
            // blocked only while files are opened. The share flags let writers keep appending and
            // the purge keep deleting while the copy runs. Each entry holds whatever length the
            // file had as it was read.
            logFiles = LogFiles()
                .Select(path => (
                    Path.GetFileName(path),
                    new FileStream(
                        path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete)))
                .ToList();
        }

        DateTimeOffset generatedAt = DateTimeOffset.UtcNow;
        // The staging file's name starts with a dot and ends in .tmp, so it never matches the
        // nexus-coordinator-*.log pattern and is never purged, cleared or packaged.
        string temporaryPath = Path.Combine(logDirectory, $".nexus-diagnostics-{Guid.NewGuid():N}.tmp");
        try
        {
            using (FileStream archiveStream = new(
                temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (ZipArchive archive = new(archiveStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                foreach ((string name, FileStream stream) in logFiles)
                {
                    using Stream entryStream = archive.CreateEntry(name, CompressionLevel.Fastest).Open();
                    stream.CopyTo(entryStream);
                }

                using Stream manifestStream = archive.CreateEntry("manifest.json", CompressionLevel.Fastest).Open();
                JsonSerializer.Serialize(manifestStream, new
                {
                    Product = "Nexus",
                    Component = "Coordinator",
                    Version = ProductVersion(),
                    GeneratedAtUtc = generatedAt,
                    MachineName = Environment.MachineName,
                    OperatingSystem = Environment.OSVersion.VersionString,
                    RuntimeVersion = Environment.Version.ToString(),
                    Format = "One JSON object per line. Passwords, tokens, cookies and API keys are redacted.",
                    RetentionDays
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // The archive is reopened for reading with DeleteOnClose, so disposing the returned
            // stream removes the staging file. On failure, the catch block deletes it instead.
            FileStream output = new(
                temporaryPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
            return new DiagnosticLogDownload(
                output,
                $"Nexus-Coordinator-Diagnostics-{generatedAt:yyyyMMdd-HHmmss}.zip");
        }
        catch
        {
            try { File.Delete(temporaryPath); }
            catch { }
            throw;
        }
        finally
        {
            // The source handles are released on every path. The returned download depends only on
            // the temporary archive.
            foreach ((_, FileStream stream) in logFiles)
            {
                stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Uses regular expressions to redact common secret-bearing properties,
    /// query parameters, bearer headers and connection-string segments. It is
    /// deliberately conservative but still permits normal diagnostic context.
    /// </summary>
    internal static string Redact(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        try
        {
            // Bearer values are replaced before named secrets so that an "Authorization: Bearer x"
            // header loses its token in the first pass. The second pass then redacts whatever
            // follows "Authorization:".
            string redacted = BearerSecret.Replace(value, "Bearer [REDACTED]");
            return NamedSecret.Replace(redacted, match =>
                match.Groups[1].Value + match.Groups[2].Value + "[REDACTED]");
        }
        catch (RegexMatchTimeoutException)
        {
            // A match timeout gives a fixed placeholder instead of the raw text, so a value that
            // cannot be scanned within 100 ms is never written.
            return "[Content omitted because it could not be safely sanitized]";
        }
    }

    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private static readonly Regex NamedSecret = new(
        @"(?i)([\""']?(?:password|passwd|token|authorization|cookie|secret|api[-_]?key)[\""']?)(\s*[=:]\s*)(?:\""[^\""]*\""|'[^']*'|[^\s,;]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex BearerSecret = new(
        @"(?i)bearer\s+[a-z0-9._~+\-/]+=*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    private string SelectWritableFile(DateTimeOffset now, int incomingBytes)
    {
        DateOnly today = DateOnly.FromDateTime(now.UtcDateTime);
        // A new active file is chosen when nothing is active yet, when the UTC date has changed,
        // or when the current file was deleted outside the store.
        if (activePath is null || activeDate != today || !File.Exists(activePath))
        {
            if (activePath is not null && activeDate != today)
            {
                PurgeExpiredFiles();
            }

            activeDate = today;
            // Resuming from the highest existing sequence means a restart on the same day appends
            // to that day's latest file instead of reusing 01.
            activeSequence = Math.Max(1, ExistingSequence(today));
            activePath = FilePath(today, activeSequence);
        }

        // The check runs only against an existing file, so one line larger than the limit still
        // goes into a fresh file rather than advancing the sequence forever. For example, a 4.9 MB
        // file plus a 0.2 MB line moves writing to the next sequence.
        if (File.Exists(activePath) && new FileInfo(activePath).Length + incomingBytes > MaximumFileBytes)
        {
            activeSequence++;
            activePath = FilePath(today, activeSequence);
            // Each rotation adds a file, so retention runs again to keep the count at
            // RetainedFileCount.
            PurgeExpiredFiles();
        }

        return activePath;
    }

    private int ExistingSequence(DateOnly date)
    {
        string prefix = $"nexus-coordinator-{date:yyyyMMdd}-";
        return Directory.EnumerateFiles(logDirectory, prefix + "*.log", SearchOption.TopDirectoryOnly)
            .Select(path => Path.GetFileNameWithoutExtension(path))
            .Select(name => name?[prefix.Length..])
            .Select(value => int.TryParse(value, out int sequence) ? sequence : 0)
            .DefaultIfEmpty(0)
            .Max();
    }

    private string FilePath(DateOnly date, int sequence)
    {
        // The D2 format gives 01 to 99 zero-padded. Once 100 is reached, the ordinal name sort no
        // longer matches the numeric order.
        return Path.Combine(logDirectory, $"nexus-coordinator-{date:yyyyMMdd}-{Math.Max(1, sequence):D2}.log");
    }

    private IEnumerable<string> LogFiles()
    {
        return Directory.EnumerateFiles(logDirectory, "nexus-coordinator-*.log", SearchOption.TopDirectoryOnly)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
    }

    private DiagnosticLogSnapshot SnapshotUnsafe()
    {
        FileInfo[] files = LogFiles().Select(path => new FileInfo(path)).ToArray();
        bool enabled = true;
        int fileCount = files.Length;
        long sizeBytes = files.Sum(file => file.Length);
        DateTimeOffset? latest = files.Length == 0
            ? null
            : files.Max(file => file.LastWriteTimeUtc);
        return new DiagnosticLogSnapshot(
            enabled, fileCount, sizeBytes, latest,
            RetentionDays, MaximumFileBytes);
    }

    /// <summary>
    /// Deletes files older than the retention period and files beyond the
    /// retained count. Unrelated files never enter the candidate set.
    /// </summary>
    private void PurgeExpiredFiles()
    {
        DateTime cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        FileInfo[] files = LogFiles()
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToArray();
        // Files are ordered newest first by write time, so everything after the first 20 is
        // excess. Files older than 14 days are added to that set, and DistinctBy stops either rule
        // from deleting the same file twice.
        foreach (FileInfo file in files
            .Skip(RetainedFileCount)
            .Concat(files.Where(file => file.LastWriteTimeUtc < cutoff))
            .DistinctBy(file => file.FullName))
        {
            try
            {
                file.Delete();
            }
            catch
            {
                // Shared log files can transiently refuse deletion. A later
                // retention attempt retries.
            }
        }
    }

    private static string ProductVersion()
    {
        Assembly assembly = typeof(DiagnosticLogStore).Assembly;
        string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        // Build metadata after '+', such as a source revision hash, is removed, so the manifest
        // reports only the version.
        int metadataStart = version.IndexOf('+');
        return metadataStart >= 0 ? version[..metadataStart] : version;
    }
}
