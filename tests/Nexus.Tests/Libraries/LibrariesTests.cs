/*
 * Tests the media, file and system-information libraries directly, without a host. MediaFiles is a
 * class fixture that makes a short video with sound, a tone and a still with real ffmpeg in a
 * temporary directory, then deletes it. MediaProcessingTests probes, thumbnails and proxies those
 * files. FileAndFolderTests gets a fresh temporary root for each test, because xUnit builds a new
 * instance per test and disposes it afterwards. That class covers checksums, atomic moves, folder
 * scans and machine information.
 */
using Nexus.Contracts.SharedFolders;
using Nexus.FileTransfer;
using Nexus.MediaProcessing;
using Nexus.SharedFolders;
using Nexus.SystemInformation;

namespace Nexus.Tests.Libraries;

/// <summary>Tiny media made once with the real ffmpeg: 1 s 1280x720 video with a tone, 1 s tone, one still.</summary>
public sealed class MediaFiles : IAsyncLifetime
{
    /// <summary>
    /// A uniquely named temporary directory created when the fixture is built, before
    /// InitializeAsync writes any media into it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("nexus-libs-").FullName;
    public MediaProcessingOptions Options { get; } = new("ffmpeg", "ffprobe", null, null);
    public string Video => Path.Combine(Root, "clip.mp4");
    public string Audio => Path.Combine(Root, "tone.wav");
    public string Image => Path.Combine(Root, "still.png");

    public async Task InitializeAsync()
    {
        // Adds -v error to keep ffmpeg quiet except for errors and -y to overwrite any existing
        // output; each run gets a one-minute timeout.
        Task Make(params string[] arguments) => MediaProcessRunner.RunAsync("ffmpeg", ["-v", "error", "-y", .. arguments],
            TimeSpan.FromMinutes(1), CancellationToken.None);
        // The three outputs are independent, so they are made at the same time.
        await Task.WhenAll(
            Make("-f", "lavfi", "-i", "testsrc=duration=1:size=1280x720:rate=10", "-f", "lavfi", "-i", "sine=duration=1",
                "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", Video),
            Make("-f", "lavfi", "-i", "sine=duration=1", Audio),
            Make("-f", "lavfi", "-i", "testsrc=size=160x120", "-frames:v", "1", Image));
    }

    public Task DisposeAsync()
    {
        // Recursive, so the work folders, proxies and extra files that the tests write under Root
        // are removed too.
        Directory.Delete(Root, true);
        return Task.CompletedTask;
    }
}

public sealed class MediaProcessingTests(MediaFiles media) : IClassFixture<MediaFiles>
{
    /// <summary>
    /// One probe reader serves every test, both directly and inside the processors built from it.
    /// </summary>
    private readonly FfprobeMetadataReader reader = new(media.Options);

    [Fact]
    public async Task ProcessorHashesReadsMetadataAndWritesAJpegThumbnail()
    {
        var work = Path.Combine(media.Root, "work-video");
        var processor = new MediaProcessor(reader, new FfmpegThumbnailGenerator(media.Options));

        // A null known checksum makes the processor compute the SHA-256 itself; the work directory
        // receives thumbnail.jpg.
        var result = await processor.ProcessAsync(media.Video, work, null, CancellationToken.None);

        Assert.Equal(await FileChecksum.ReadSha256Async(media.Video, CancellationToken.None), result.SourceChecksum);
        Assert.Equal((new FileInfo(media.Video).Length, "h264", "aac", 1280, 720, 10.0),
            (result.Metadata.FileSizeBytes, result.Metadata.VideoCodec, result.Metadata.AudioCodec,
                result.Metadata.Width, result.Metadata.Height, result.Metadata.FrameRate));
        // Checked as a range, because the container's reported duration can differ slightly from
        // the requested 1 s.
        Assert.InRange(result.Metadata.DurationSeconds!.Value, 0.9, 1.2);
        var thumbnail = Path.Combine(work, "thumbnail.jpg");
        Assert.Equal(new FileInfo(thumbnail).Length, result.ThumbnailLength);
        Assert.Equal(await FileChecksum.ReadSha256Async(thumbnail, CancellationToken.None), result.ThumbnailChecksum);
        var probed = await reader.ReadAsync(thumbnail, MediaFileType.Video, CancellationToken.None);
        // The thumbnail keeps the 16:9 shape at half the source size: 1280x720 becomes 640x360 as
        // an MJPEG picture.
        Assert.Equal(("mjpeg", 640, 360), (probed.VideoCodec, probed.Width, probed.Height));
        // A checksum the caller already has is kept rather than recomputed.
        Assert.Equal("known", (await processor.ProcessAsync(media.Video, work, "known", CancellationToken.None)).SourceChecksum);
    }

    [Fact]
    public async Task ImagesKeepSizeWithoutPlaybackFieldsAndAudioGetsAWaveformThumbnail()
    {
        // A still reports its size but no codec, frame rate or duration.
        var image = await reader.ReadAsync(media.Image, MediaFileType.Image, CancellationToken.None);
        Assert.Equal((160, 120), (image.Width, image.Height));
        Assert.Null(image.VideoCodec);
        Assert.Null(image.FrameRate);
        Assert.Null(image.DurationSeconds);
        // A still whose probe lists two pictures takes the size of the first one.
        var pictures = Path.Combine(media.Root, "two-pictures.mkv");
        // Maps a 160x120 and a 32x16 testsrc into one MKV as two single-frame MJPEG streams.
        await MediaProcessRunner.RunAsync("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=160x120", "-f", "lavfi", "-i", "testsrc=size=32x16",
            "-map", "0", "-map", "1", "-frames:v", "1", "-c:v", "mjpeg", pictures], TimeSpan.FromMinutes(1), CancellationToken.None);
        var first = await reader.ReadAsync(pictures, MediaFileType.Image, CancellationToken.None);
        Assert.Equal((160, 120), (first.Width, first.Height));

        var processor = new MediaProcessor(reader, new FfmpegThumbnailGenerator(media.Options));
        var audio = await processor.ProcessAsync(media.Audio, Path.Combine(media.Root, "work-audio"), null, CancellationToken.None);
        // ffmpeg writes a WAV as pcm_s16le by default; audio has no width, but processing still
        // writes a non-empty thumbnail.
        Assert.Equal("pcm_s16le", audio.Metadata.AudioCodec);
        Assert.Null(audio.Metadata.Width);
        Assert.True(audio.ThumbnailLength > 0);
    }

    [Fact]
    public async Task ProbeFailureOfANonMediaFileSurfacesAsAnError()
    {
        var broken = Path.Combine(media.Root, "broken.mp4");
        // Text under an mp4 name makes the probe fail, and ProcessAsync reports this as
        // InvalidOperationException.
        await File.WriteAllTextAsync(broken, "not media");
        var processor = new MediaProcessor(reader, new FfmpegThumbnailGenerator(media.Options));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            processor.ProcessAsync(broken, Path.Combine(media.Root, "work-broken"), null, CancellationToken.None));
    }

    [Fact]
    public async Task ProxiesAreDownscaledMp4ForVideoAndAudioOnlyM4aForAudio()
    {
        var generator = new FfmpegProxyGenerator(media.Options);
        // The proxy file extension is taken from the generator for each media type.
        var videoProxy = Path.Combine(media.Root, "proxy" + FfmpegProxyGenerator.Extension(MediaFileType.Video));
        var audioProxy = Path.Combine(media.Root, "proxy" + FfmpegProxyGenerator.Extension(MediaFileType.Audio));
        var source = await reader.ReadAsync(media.Video, MediaFileType.Video, CancellationToken.None);

        // 540p keeps the aspect ratio: 720 to 540 is a factor of 0.75, so 1280 becomes 960.
        await generator.CreateAsync(media.Video, videoProxy, MediaFileType.Video, source, "540p", CancellationToken.None);
        await generator.CreateAsync(media.Audio, audioProxy, MediaFileType.Audio,
            await reader.ReadAsync(media.Audio, MediaFileType.Audio, CancellationToken.None), "540p", CancellationToken.None);

        var video = await reader.ReadAsync(videoProxy, MediaFileType.Video, CancellationToken.None);
        Assert.Equal(("h264", "aac", 960, 540), (video.VideoCodec, video.AudioCodec, video.Width, video.Height));
        var audio = await reader.ReadAsync(audioProxy, MediaFileType.Audio, CancellationToken.None);
        // The audio proxy carries AAC and has no video stream.
        Assert.Equal(("aac", null), (audio.AudioCodec, audio.VideoCodec));
        // An unknown resolution such as 4k throws ArgumentException in the library.
        await Assert.ThrowsAsync<ArgumentException>(() => generator.CreateAsync(media.Video, videoProxy,
            MediaFileType.Video, source, "4k", CancellationToken.None));
    }

    [Fact]
    public void TypesAreDetectedFromTheExtensionIgnoringCase()
    {
        // Upper-case extensions such as MOV and JPG map like lower case, and braw counts as video.
        Assert.Equal(MediaFileType.Video, MediaTypeDetector.FromPath("/a/Clip.MOV"));
        Assert.Equal(MediaFileType.Video, MediaTypeDetector.FromPath("/a/camera.braw"));
        Assert.Equal(MediaFileType.Audio, MediaTypeDetector.FromPath("/a/song.flac"));
        Assert.Equal(MediaFileType.Image, MediaTypeDetector.FromPath("/a/photo.JPG"));
        // For an unsupported extension, IsSupported returns false and FromPath throws instead of
        // guessing a type.
        Assert.False(MediaTypeCatalog.IsSupported("/a/notes.txt"));
        Assert.Throws<NotSupportedException>(() => MediaTypeDetector.FromPath("/a/notes.txt"));
    }
}

public sealed class FileAndFolderTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("nexus-files-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task ChecksumIsLowercaseHexSha256()
    {
        var path = Path.Combine(root, "abc.txt");
        await File.WriteAllTextAsync(path, "abc");
        // This is the well-known SHA-256 digest of the three bytes abc, in lower-case hex;
        // WriteAllTextAsync writes UTF-8 without a byte order mark, so the file holds exactly
        // those bytes.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            await FileChecksum.ReadSha256Async(path, CancellationToken.None));
    }

    [Fact]
    public void AtomicMoveCreatesTheFolderAndReplacesAnExistingFile()
    {
        var source = Path.Combine(root, "new.part");
        var destination = Path.Combine(root, "a", "b", "file.bin");
        File.WriteAllText(source, "first");
        // The destination's parent folders a/b do not exist yet, and the second move must replace
        // the file already there.
        AtomicFile.Move(source, destination);
        File.WriteAllText(source, "second");
        AtomicFile.Move(source, destination);
        Assert.Equal("second", File.ReadAllText(destination));
        Assert.False(File.Exists(source));
    }

    [Fact]
    public void ScannerCountsOnlySupportedMediaAndReportsMissingFolders()
    {
        var folder = Path.Combine(root, "Shared");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllBytes(Path.Combine(folder, "B.mp4"), new byte[10]);
        File.WriteAllBytes(Path.Combine(folder, "sub", "c.JPG"), new byte[5]);
        File.WriteAllBytes(Path.Combine(folder, "a.wav"), new byte[1]);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "skip");
        var scanner = new SharedFolderScanner();

        // A trailing separator still yields the name Shared; the size is 10 + 5 + 1 = 16 bytes
        // over three files, and notes.txt is skipped.
        Assert.Equal(new SharedFolderScan("Shared", 3, 16, SharedFolderAccessState.Ok), scanner.Scan(folder + "/"));
        // Paths are relative, including the one in the subfolder. a.wav comes before B.mp4, the
        // reverse of ordinal order, where upper case sorts first.
        Assert.Equal(["a.wav", "B.mp4", Path.Combine("sub", "c.JPG")], scanner.Discover(folder).Select(file => file.RelativePath));
        Assert.Equal(SharedFolderAccessState.Ok, scanner.Validate(folder));
        Assert.Equal(SharedFolderAccessState.Missing, scanner.Validate(Path.Combine(root, "gone")));
        // A missing folder reports its name with no file count or size.
        Assert.Equal(new SharedFolderScan("gone", null, null, SharedFolderAccessState.Missing),
            scanner.Scan(Path.Combine(root, "gone")));
    }

    [Fact]
    public void MachineInformationReportsStorageAndTheGpusNvidiaSmiLists()
    {
        // A fake nvidia-smi ahead of the real PATH prints what the real query prints.
        var tools = Directory.CreateDirectory(Path.Combine(root, "tools")).FullName;
        var tool = Path.Combine(tools, "nvidia-smi");
        // Prints one CSV line per GPU: a memory figure for the first and [N/A] for the second.
        File.WriteAllText(tool, "#!/bin/sh\necho 'NVIDIA GeForce RTX 4090, 24564, 550.54.14'\necho 'NVIDIA T400, [N/A], 550.54.14'\n");
        // Setting a Unix file mode makes the script executable and needs a Unix platform.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the tools directory makes the fake nvidia-smi the one PATH finds first.
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
        try
        {
            // root serves as the working storage whose access state and total size are reported,
            // and Ready is passed through as the AI readiness.
            var information = new MachineInformationReader(root, typeof(MachineInformationReader).Assembly).Read("Ready");

            Assert.Equal(("Ready", "Ok"), (information.AiReadiness, information.WorkingStorage.AccessState));
            Assert.True(information.WorkingStorage.TotalBytes > 0);
            // The memory figure is in MiB: 24564 × 1024 × 1024 = 25,757,220,864 bytes, while [N/A]
            // becomes null.
            Assert.Equal(24564L * 1024 * 1024, information.Gpus[0].VideoMemoryBytes);
            Assert.Equal(("NVIDIA T400", (long?)null), (information.Gpus[1].Model, information.Gpus[1].VideoMemoryBytes));
            // A reader over a missing folder reports its working storage as Missing.
            Assert.Equal("Missing", new MachineInformationReader(Path.Combine(root, "gone"),
                typeof(MachineInformationReader).Assembly).Read(null).WorkingStorage.AccessState);
        }
        finally
        {
            // PATH belongs to the whole process, so it is restored here even if an assertion
            // fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
