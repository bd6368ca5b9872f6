/*
 * Tags one media file. For images and videos, ffmpeg decodes 224×224 RGB frames, the ONNX vision
 * session scores each one, and every label keeps its best score across frames. For every type,
 * mean loudness comes from ffmpeg's volumedetect output. A summary search tag is then added, and
 * every tag's text is embedded. The session and labels load once, lazily, behind a semaphore, from
 * paths the provider hands out only when every model file is present. Both ffprobe and ffmpeg run
 * as child processes whose output streams are drained while they run.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Nexus.MediaProcessing;

namespace Nexus.Ai;

/// <summary>
/// Tags one media file: frames taken with ffmpeg run through the vision model, the audio level is
/// read with ffmpeg's volumedetect, and every tag carries the text embedder's vector for search.
/// </summary>
public sealed class MediaAnalyzer(IAiModelProvider models, ITextEmbedder embedder, string ffmpegPath, string ffprobePath) : IMediaAnalyzer, IDisposable
{
  /// <summary>
  /// Relative paths under the model root; the provisioner stores the files under these same names.
  /// </summary>
  public const string VisionModel = "vision/model.onnx";
  public const string VisionLabels = "vision/labels.txt";

  /// <summary>The vision model takes one RGB frame of this size, values 0..1, laid out 1×3×H×W.</summary>
  private const int FrameSize = 224;
  private const int VideoFrames = 4;
  private const int MaxVisualTags = 8;
  /// <summary>
  /// Labels after the first are kept only at or above this score, and at most MaxVisualTags in all.
  /// </summary>
  private const double TagThreshold = 0.5;

  private readonly SemaphoreSlim gate = new(1, 1);
  private InferenceSession? session;
  /// <summary>
  /// Entry i names output score i; empty until EnsureLoadedAsync runs.
  /// </summary>
  private (string Category, string Value)[] labels = [];

  public async Task<MediaAnalysisResult> AnalyzeAsync(string path, MediaFileType type, CancellationToken cancellationToken)
  {
    if(!models.TryGetReady(out var prepared))
    {
      throw new InvalidOperationException("AI models are not ready on this machine.");
    }
    var found = new List<(string Value, string Category, double Confidence)>();
    if(type != MediaFileType.Audio)
    {
      await EnsureLoadedAsync(prepared, cancellationToken);
      // An image gives one frame with no seek, and a video samples several.
      var frames = type == MediaFileType.Image
        ? [await FrameAsync(path, null, cancellationToken)]
        : await VideoFramesAsync(path, cancellationToken);
      // Each label keeps its highest score across frames. Example: 0.2, 0.7, 0.4 over three frames
      // → 0.7.
      var scores = new double[labels.Length];
      foreach(var frame in frames)
      {
        var frameScores = Score(frame);
        for(var index = 0; index < scores.Length; ++index)
        {
          scores[index] = Math.Max(scores[index], frameScores[index]);
        }
      }
      var ranked = Enumerable.Range(0, labels.Length).OrderByDescending(index => scores[index]).ToList();
      // At least the best label is kept, since the catalogue takes a visual result without tags
      // as failed.
      found.AddRange(ranked.Where((index, position) => position == 0 || scores[index] >= TagThreshold).Take(MaxVisualTags)
        .Select(index => (labels[index].Value, labels[index].Category, Math.Round(scores[index], 4))));
    }
    // Runs for every type, so a video with an audio track also gets a sound tag. Example: mean −42
    // dB → "quiet sound" with confidence (−42+91)/91 ≈ 0.5385; −91 gives 0.
    if(await MeanVolumeAsync(path, cancellationToken) is { } volume)
    {
      found.Add((volume < -50 ? "silence" : volume < -30 ? "quiet sound" : "loud sound", "Audio/Sound",
        Math.Round(Math.Clamp((volume + 91) / 91, 0, 1), 4)));
    }
    if(found.Count > 0)
    {
      var kind = type switch { MediaFileType.Image => "photo", MediaFileType.Audio => "recording", _ => "video" };
      // The summary tag is built from the tags before it, e.g. "video of beach, loud sound", with
      // confidence 1.
      found.Add(($"{kind} of {string.Join(", ", found.Select(tag => tag.Value))}", "Search", 1));
    }
    var tags = new List<MediaAnalysisTag>(found.Count);
    foreach(var tag in found)
    {
      // Embeddings run one at a time, and a null result aborts the whole analysis.
      var embedding = await embedder.EmbedAsync(tag.Value, cancellationToken)
        ?? throw new InvalidOperationException("The text embedding model is not ready.");
      tags.Add(new MediaAnalysisTag(tag.Value, tag.Category, tag.Confidence, embedding));
    }
    return new MediaAnalysisResult(tags);
  }

  private async Task EnsureLoadedAsync(AiModelSet prepared, CancellationToken cancellationToken)
  {
    // Checked once without the semaphore for speed and once inside it, so concurrent first calls
    // load only one session.
    if(session is not null)
    {
      return;
    }
    await gate.WaitAsync(cancellationToken);
    try
    {
      if(session is not null)
      {
        return;
      }
      // One label per output score, in order, written as "Category<TAB>Value".
      labels = (await File.ReadAllLinesAsync(prepared.PathOf(VisionLabels), cancellationToken))
        .Where(line => line.Contains('\t'))
        .Select(line => (line[..line.IndexOf('\t')], line[(line.IndexOf('\t') + 1)..]))
        .ToArray();
      // Labels are assigned before the session, so a caller that sees a session also finds the
      // labels. Lines without a tab are dropped, so Score checks the count against the model
      // output.
      session = new InferenceSession(prepared.PathOf(VisionModel));
    }
    finally
    {
      gate.Release();
    }
  }

  private float[] Score(byte[] rgb)
  {
    // Converts ffmpeg's interleaved RGB into the planar layout the model takes. Example: the blue
    // byte of pixel 1, rgb[5], goes to input[2·50176 + 1].
    var input = new float[3 * FrameSize * FrameSize];
    for(var pixel = 0; pixel < FrameSize * FrameSize; ++pixel)
    {
      for(var channel = 0; channel < 3; ++channel)
      {
        input[(channel * FrameSize * FrameSize) + pixel] = rgb[(pixel * 3) + channel] / 255f;
      }
    }
    using var tensor = OrtValue.CreateTensorValueFromMemory(input, [1, 3, FrameSize, FrameSize]);
    using var options = new RunOptions();
    // Only the model's first input and first output are used.
    using var results = session!.Run(options, [session.InputNames[0]], [tensor], [session.OutputNames[0]]);
    var scores = results[0].GetTensorDataAsSpan<float>().ToArray();
    if(scores.Length != labels.Length)
    {
      throw new InvalidDataException("The vision model and its labels do not match.");
    }
    return scores;
  }

  private async Task<List<byte[]>> VideoFramesAsync(string path, CancellationToken cancellationToken)
  {
    // Unparsable, zero or negative durations become 0.
    var (_, output, _) = await RunAsync(ffprobePath, ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path], cancellationToken);
    var duration = double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0 ? seconds : 0;
    var frames = new List<byte[]>();
    for(var index = 0; index < VideoFrames; ++index)
    {
      // Frames sit at the middle of equal slices; a seek past a very short clip's last frame gives
      // none, and the first frame stands in when no seek gives one.
      try
      {
        // Example: a 10 s clip is sampled at 1.25, 3.75, 6.25 and 8.75 s.
        frames.Add(await FrameAsync(path, duration * (index + 0.5) / VideoFrames, cancellationToken));
      }
      catch(InvalidDataException)
      {
      }
      // With no known duration every seek would be 0, so one attempt is enough.
      if(duration == 0)
      {
        break;
      }
    }
    // If even the unseeked frame fails, its InvalidDataException reaches the caller.
    return frames.Count > 0 ? frames : [await FrameAsync(path, null, cancellationToken)];
  }

  private async Task<byte[]> FrameAsync(string path, double? at, CancellationToken cancellationToken)
  {
    var arguments = new List<string> { "-v", "error" };
    if(at is { } seconds)
    {
      // Formatted with the invariant culture and up to three decimals, so a comma locale cannot
      // break ffmpeg's argument.
      arguments.AddRange(["-ss", seconds.ToString("0.###", CultureInfo.InvariantCulture)]);
    }
    // Scaling to exactly 224×224 ignores the aspect ratio, and rgb24 output to stdout gives 150528
    // bytes per frame.
    arguments.AddRange(["-i", path, "-frames:v", "1", "-vf", $"scale={FrameSize}:{FrameSize}", "-f", "rawvideo", "-pix_fmt", "rgb24", "-"]);
    using var process = Start(ffmpegPath, arguments);
    using var frame = new MemoryStream();
    // Both pipes are drained at the same time so a full stderr buffer cannot stall ffmpeg while
    // stdout is read.
    var reading = process.StandardOutput.BaseStream.CopyToAsync(frame, cancellationToken);
    var errors = process.StandardError.ReadToEndAsync(cancellationToken);
    await reading;
    await process.WaitForExitAsync(cancellationToken);
    // A non-zero exit or less than one whole frame's bytes counts as no frame.
    if(process.ExitCode != 0 || frame.Length < 3 * FrameSize * FrameSize)
    {
      throw new InvalidDataException($"ffmpeg could not read a frame: {(await errors).Trim()}");
    }
    return frame.ToArray();
  }

  /// <summary>Returns null when the file has no audio stream ffmpeg can decode.</summary>
  private async Task<double?> MeanVolumeAsync(string path, CancellationToken cancellationToken)
  {
    var (exitCode, _, errors) = await RunAsync(ffmpegPath, ["-hide_banner", "-nostats", "-i", path, "-vn", "-af", "volumedetect", "-f", "null", "-"], cancellationToken);
    // volumedetect writes its report to stderr, and silence is reported as -inf.
    var match = Regex.Match(errors, @"mean_volume:\s*(-?[0-9.]+|-inf) dB");
    if(exitCode != 0 || !match.Success)
    {
      return null;
    }
    // −91 stands in for -inf, which gives a confidence of 0 above.
    return match.Groups[1].Value == "-inf" ? -91 : double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
  }

  private static async Task<(int ExitCode, string Output, string Errors)> RunAsync(string file, IEnumerable<string> arguments, CancellationToken cancellationToken)
  {
    using var process = Start(file, arguments);
    var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
    var errors = process.StandardError.ReadToEndAsync(cancellationToken);
    // Both reads start before the wait so neither pipe fills and blocks the process.
    await process.WaitForExitAsync(cancellationToken);
    return (process.ExitCode, await output, await errors);
  }

  private static Process Start(string file, IEnumerable<string> arguments)
  {
    // ArgumentList passes each argument whole, so paths with spaces need no quoting.
    var start = new ProcessStartInfo(file)
    {
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      UseShellExecute = false,
    };
    foreach(var argument in arguments)
    {
      start.ArgumentList.Add(argument);
    }
    return Process.Start(start) ?? throw new InvalidOperationException($"{file} could not be started.");
  }

  public void Dispose()
  {
    session?.Dispose();
    gate.Dispose();
  }
}
