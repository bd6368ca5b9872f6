namespace Nexus.Coordinator.Service.Options;

/// <summary>
/// Settings bound from the "Nexus:Coordinator" configuration section; every property has a default
/// or is nullable, so an empty section still yields a usable instance.
/// </summary>
public sealed record CoordinatorOptions
{
    public const string SectionName = "Nexus:Coordinator";

    public string DataRoot { get; init; } = "data/coordinator";

    /// <summary>
    /// LAN address Workers connect to. The default is loopback for a local deployment;
    /// bind all interfaces only on a managed, isolated production LAN.
    /// </summary>
    public string WorkerAddress { get; init; } = "127.0.0.1";

    /// <summary>
    /// The discovery announcement narrows this to ushort with checked, so a value above 65535
    /// throws an OverflowException there instead of wrapping.
    /// </summary>
    public int WorkerPort { get; init; } = 55279;

    public string AdminWebAddress { get; init; } = "127.0.0.1";

    /// <summary>
    /// Also announced over discovery, so it must fit in 0..65535 like WorkerPort.
    /// </summary>
    public int AdminWebPort { get; init; } = 55280;

    public int LocalControlPort { get; init; } = 55281;

    public string StorageRoot { get; init; } = "data/coordinator/storage";

    /// <summary>
    /// Kept as an unexpanded environment-variable template here; nothing in this record expands it.
    /// </summary>
    public string LocalControlTokenPath { get; init; } = "%LOCALAPPDATA%/Nexus/Coordinator/local-control.token";

    public string? CertificatePath { get; init; }

    public string? CertificatePassword { get; init; }

    public string FfmpegPath { get; init; } = "ffmpeg";

    public string FfprobePath { get; init; } = "ffprobe";

    public string? BrawToolPath { get; init; }

    public string? BrawLibrariesPath { get; init; }

    public string? ResolveExecutablePath { get; init; }

    /// <summary>
    /// Number of renders run at the same time; by default only one render runs at once.
    /// </summary>
    public int RenderConcurrency { get; init; } = 1;
}
