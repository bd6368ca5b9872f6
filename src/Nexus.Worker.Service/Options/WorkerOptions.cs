/*
 * Holds the worker settings keyed by the section name constant. Properties left unset keep the
 * defaults shown, and the two Braw paths stay null.
 */
namespace Nexus.Worker.Service.Options;

public sealed class WorkerOptions
{
    public const string SectionName = "Nexus:Worker";

    public string? BrawToolPath { get; init; }

    public string? BrawLibrariesPath { get; init; }

    public string DataRoot { get; init; } = "data/worker";

    public int LocalControlPort { get; init; } = 55282;

    public string LocalControlTokenPath { get; init; } = "%LOCALAPPDATA%/Nexus/Worker/local-control.token";

    public string FfmpegPath { get; init; } = "ffmpeg";

    public string FfprobePath { get; init; } = "ffprobe";
}
