// STAND-IN for DaVinci Resolve Studio (the host program and its scripting API that renders a
// project's timeline). This machine cannot have Resolve, so the Nexus Coordinator desktop app uses
// this IRenderService instead: it checks the project file exists, then renders a real video file
// with ffmpeg from the assignment's sources (each source clip, at most 10 s, scaled to 1280x720 at
// 25 fps, one after another, no audio) into the assignment's working directory, reporting progress
// per clip. It is available when `ffmpeg` runs from PATH; otherwise it reports Resolve as not
// installed. Compiled into src/Nexus.Coordinator.Client.
using System.Diagnostics;
using Nexus.Render;

namespace Nexus.Stubs;

public sealed class DaVinciResolveStandIn : IRenderService
{
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic"];
    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".aac", ".flac", ".m4a", ".ogg", ".opus", ".aif", ".aiff"];
    private readonly string ffmpeg;
    private string? version;

    public DaVinciResolveStandIn(string ffmpeg = "ffmpeg")
    {
        this.ffmpeg = ffmpeg;
    }

    public async Task<RenderAvailability> GetAvailabilityAsync(CancellationToken cancellationToken)
    {
        if (version is null)
        {
            try
            {
                var output = await RunAsync(["-hide_banner", "-version"], cancellationToken);
                // The reported version is built from the first three words of ffmpeg's own version
                // line, not from any Resolve version.
                version = "Stand-in (" + string.Join(' ', output.Split('\n')[0].Trim().Split(' ').Take(3)) + ")";
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                return new RenderAvailability(false, null, "DaVinci Resolve Studio is not installed.");
            }
        }
        return new RenderAvailability(true, version, null);
    }

    public async Task<RenderResult> RenderAsync(RenderRequest request, IProgress<RenderProgress> progress, CancellationToken cancellationToken)
    {
        // The project file is only checked to exist and is never read. The clips rendered come
        // from the request's sources instead of from a timeline in that project, which is what
        // Resolve renders.
        if (!File.Exists(request.ProjectFilePath))
        {
            throw new InvalidOperationException("The DaVinci project file could not be opened.");
        }
        var clips = request.Sources
            .Where(source => !string.IsNullOrWhiteSpace(source.OriginalFilePath) && File.Exists(source.OriginalFilePath))
            .Select(source => source.OriginalFilePath!)
            .Where(path => !AudioExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            .ToList();
        if (clips.Count == 0)
        {
            throw new InvalidOperationException("The timeline has no video or image media to render.");
        }
        Directory.CreateDirectory(request.WorkingDirectory);
        var mxf = request.OutputExtension.Equals(".mxf", StringComparison.OrdinalIgnoreCase);
        string[] codec = mxf ? ["-c:v", "mpeg2video", "-b:v", "8M"] : ["-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p"];
        var segments = new List<string>();
        progress.Report(new RenderProgress(0));
        for (var index = 0; index < clips.Count; index++)
        {
            var segment = Path.Combine(request.WorkingDirectory, $"segment-{index:D4}.mkv");
            List<string> arguments = ["-hide_banner", "-loglevel", "error", "-y"];
            if (ImageExtensions.Contains(Path.GetExtension(clips[index]).ToLowerInvariant()))
            {
                arguments.AddRange(["-loop", "1", "-t", "3"]);
            }
            arguments.AddRange(["-i", clips[index], "-t", "10", "-an", "-sn", "-dn",
                "-vf", "scale=1280:720:force_original_aspect_ratio=decrease,pad=1280:720:(ow-iw)/2:(oh-ih)/2,setsar=1,fps=25,format=yuv420p"]);
            arguments.AddRange(["-c:v", "libx264", "-preset", "ultrafast", segment]);
            await RunAsync(arguments, cancellationToken);
            segments.Add(segment);
            progress.Report(new RenderProgress(90.0 * (index + 1) / clips.Count));
        }
        var list = Path.Combine(request.WorkingDirectory, "segments.txt");
        await File.WriteAllLinesAsync(list, segments.Select(path => "file '" + path.Replace("'", "'\\''") + "'"), cancellationToken);
        var output = Path.Combine(request.WorkingDirectory, request.OutputFileName + request.OutputExtension);
        await RunAsync(["-hide_banner", "-loglevel", "error", "-y", "-f", "concat", "-safe", "0", "-i", list, "-r", "25", .. codec, output], cancellationToken);
        foreach (var segment in segments)
        {
            File.Delete(segment);
        }
        File.Delete(list);
        progress.Report(new RenderProgress(100));
        return new RenderResult(output);
    }

    private async Task<string> RunAsync(IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(ffmpeg) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg could not be started.");
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
        if (process.ExitCode != 0)
        {
            var detail = (await error).Trim();
            throw new InvalidOperationException("DaVinci Resolve rendering failed: " + (detail.Length > 500 ? detail[..500] : detail));
        }
        return await output;
    }
}
