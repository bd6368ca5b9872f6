/*
 * Tests the AI rules by building the project's classes directly over a temporary folder, with no
 * running service. xUnit makes a new instance for each test, so each test gets its own root; it
 * holds the SQLite file, the models folder and any source folders, and Dispose deletes it
 * afterwards. The tests cover how model states map to the machine status, which folders an import
 * accepts, which results ingestion refuses, how a commit is repeated, and one scheduling pass of
 * AiProcessingService.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Nexus.Ai;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.Workers;
using Nexus.Coordinator.Service.Options;
using Nexus.MediaProcessing;
using Nexus.SystemInformation;

namespace Nexus.Tests.Ai;

/// <summary>The rules the AI jobs rest on, on the project's own classes over temporary folders.</summary>
public sealed class AiRuleTests : IDisposable
{
    /// <summary>
    /// The four files a model folder must hold. Write fills each one with its own last two path
    /// segments, so reading a file back shows which source file was copied.
    /// </summary>
    private static readonly string[] ModelFiles = ["embedding/model.onnx", "embedding/vocab.txt", "vision/model.onnx", "vision/labels.txt"];
    private readonly string root = Directory.CreateTempSubdirectory("nexus-ai-rules-").FullName;

    [Fact]
    public void EveryModelStateReachesTheMachineStatusUnderItsOwnName()
    {
        // Each AiModelReadiness value is passed to AiMachineStatus.From as a string and must come
        // back as a state of the same name. A value added to only one of the two enums fails here.
        foreach (var state in Enum.GetValues<AiModelReadiness>())
            Assert.Equal(state.ToString(), AiMachineStatus.From(true, state.ToString(), null, null, null, []).State.ToString());
        // The provisioner's models folder does not exist yet, so it reports Checking and every
        // preparation group reports NotPrepared.
        var status = Provisioner().ReadStatus(true);
        Assert.Equal(AiModelReadiness.Checking, status.State);
        Assert.All(status.PreparationGroups!, group => Assert.Equal(AiPreparationState.NotPrepared, group.State));
    }

    [Fact]
    public async Task ImportTakesOnlyAnExistingFolderHoldingEveryModel()
    {
        var provisioner = Provisioner();
        var source = Path.Combine(root, "source");
        // Writes every model file except the last, vision/labels.txt.
        foreach (var file in ModelFiles.SkipLast(1))
            Write(Path.Combine(source, file));
        // A relative path is refused with ArgumentException. The absolute but incomplete folder on
        // the next line is refused with InvalidOperationException instead.
        await Assert.ThrowsAsync<ArgumentException>(() => provisioner.ImportAsync("source", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => provisioner.ImportAsync(source, CancellationToken.None));
        Assert.False(provisioner.TryGetReady(out _));
        // A refused import leaves no partly filled models folder behind.
        Assert.False(Directory.Exists(Path.Combine(root, "models")));

        Write(Path.Combine(source, ModelFiles[^1]));
        await provisioner.ImportAsync(source, CancellationToken.None);
        Assert.True(provisioner.TryGetReady(out var models));
        // The file is read through models.PathOf, so this checks both that the copy happened and
        // how the path is resolved.
        Assert.Equal("vision/labels.txt", await File.ReadAllTextAsync(models.PathOf("vision/labels.txt")));
    }

    [Fact]
    public async Task IngestRefusesBrokenTagsAndCancelsAResultForAnUnknownOperation()
    {
        await using var database = await DatabaseAsync();
        var ingestion = new AiIngestionService(database, new ProcessingFailureJournal(root, "Coordinator"), TimeProvider.System);
        // The three broken tags have a blank name, a NaN in the vector and an empty vector; each
        // one makes the commit throw.
        foreach (var tag in new MediaAiTag[] { new(" ", "Visual/Setting", 0.9, [0.5f]), new("sky", "Visual/Setting", 0.9, [float.NaN]), new("sky", "Visual/Setting", 0.9, []) })
            await Assert.ThrowsAsync<InvalidOperationException>(() => ingestion.CommitAsync(null, Result(tag), CancellationToken.None));
        // With a valid tag, the random operation and media ids from Result match nothing in the
        // empty database, so the commit is reported as Cancelled instead of throwing.
        var unknown = await ingestion.CommitAsync(null, Result(new MediaAiTag("sky", "Visual/Setting", 0.9, [0.5f, 0.5f])), CancellationToken.None);
        Assert.Equal(AiCommitDisposition.Cancelled, unknown.Disposition);
    }

    [Fact]
    public async Task IngestStoresAPictureWithoutTagsAsFailedOnce()
    {
        await using var database = await DatabaseAsync();
        // The operation is in Processing state for version 1 of the media, and a thumbnail exists
        // for that version, so the result below belongs to a running AI operation.
        var media = new MediaRecord { Id = Guid.NewGuid(), FileName = "a.png", Type = MediaType.Image, State = MediaCatalogState.Ready, CurrentVersion = 1 };
        var operation = new ProcessingOperationRecord { Id = Guid.NewGuid(), MediaId = media.Id, ProcessingVersion = 1, Type = ProcessingOperationType.Ai, State = ProcessingOperationState.Processing };
        database.AddRange(media, operation, new ThumbnailRecord { MediaId = media.Id, ProcessingVersion = 1, StoragePath = "a.jpg", Checksum = new string('a', 64) });
        await database.SaveChangesAsync();
        var ingestion = new AiIngestionService(database, new ProcessingFailureJournal(root, "Coordinator"), TimeProvider.System);
        // The result keeps the valid sample tag's shape but takes the real ids and an empty tag
        // list.
        var result = Result(new MediaAiTag("sky", "Visual/Setting", 0.9, [0.5f])) with { OperationId = operation.Id, MediaId = media.Id, Tags = [] };
        Assert.Equal(AiCommitDisposition.Committed, (await ingestion.CommitAsync(null, result, CancellationToken.None)).Disposition);
        // An empty tag list is still committed, but it is stored as a Failed analysis with this
        // message.
        Assert.Equal((MediaProcessState.Failed, "AI returned no visual tags."), await database.AiAnalyses.Select(item => new ValueTuple<MediaProcessState, string?>(item.State, item.Error)).SingleAsync());
        // Committing the same result again gives AlreadyCommitted and stores no second analysis.
        Assert.Equal(AiCommitDisposition.AlreadyCommitted, (await ingestion.CommitAsync(null, result, CancellationToken.None)).Disposition);
    }

    [Fact]
    public async Task MediaWhoseInputIsNotReadyLeaveTheCreationSlotsToNewerMedia()
    {
        await using var database = await DatabaseAsync();
        var now = DateTimeOffset.UtcNow;
        // Twenty-five older videos whose proxies are not made yet, then one picture with its thumbnail.
        database.Media.AddRange(Enumerable.Range(0, 25).Select(index => new MediaRecord
            { Id = Guid.NewGuid(), FileName = $"{index}.mp4", Type = MediaType.Video, State = MediaCatalogState.Ready, CurrentVersion = 1, PublishedAt = now.AddMinutes(index - 60) }));
        var picture = new MediaRecord { Id = Guid.NewGuid(), FileName = "new.png", Type = MediaType.Image, State = MediaCatalogState.Ready, CurrentVersion = 1, PublishedAt = now };
        var thumbnail = Path.Combine(root, "new.jpg");
        await File.WriteAllBytesAsync(thumbnail, [1]);
        // An approved worker whose system information shows AI enabled and Ready.
        var worker = new WorkerRecord { Id = Guid.NewGuid(), Name = "gpu", PublicKey = [1], RegistrationState = WorkerRegistrationState.Approved };
        database.AddRange(picture, new ThumbnailRecord { MediaId = picture.Id, ProcessingVersion = 1, StoragePath = thumbnail, Length = 1, Checksum = new string('a', 64) },
            worker, new Nexus.Coordinator.Service.Data.WorkerSystemInformation { WorkerId = worker.Id, AiEnabled = true, AiReadiness = "Ready" });
        await database.SaveChangesAsync();
        var journal = new ProcessingFailureJournal(root, "Coordinator");
        var registry = new WorkerConnectionRegistry();
        var processing = new AiProcessingService(database, new CoordinatorAiService(database, Provisioner(), new CoordinatorOptions()), null!,
            new AiIngestionService(database, journal, TimeProvider.System), new AiAssignmentNotifier(registry), registry,
            new MachineInformationReader(root, typeof(AiProcessingService).Assembly), journal, NullLogger<AiProcessingService>.Instance, TimeProvider.System);
        // One pass is run. The 25 older videos have no proxy as input, and the picture gets an
        // operation only if those videos do not use up the slots the pass can create.
        await processing.RunOnceAsync(CancellationToken.None);
        Assert.True(await database.ProcessingOperations.AnyAsync(item => item.MediaId == picture.Id));
    }

    /// <summary>
    /// Random operation and media ids, processing version 1 and a 64-character checksum, with the
    /// one given tag.
    /// </summary>
    private static MediaAiResult Result(MediaAiTag tag) =>
        new(Guid.NewGuid(), Guid.NewGuid(), 1, new string('a', 64), [tag], "", "", null);

    private async Task<CoordinatorDbContext> DatabaseAsync()
    {
        // Pooling=False means no pooled connection keeps the database file open after the context
        // is disposed, so Dispose can delete the folder.
        var database = new CoordinatorDbContext(new DbContextOptionsBuilder<CoordinatorDbContext>()
            .UseSqlite($"Data Source={Path.Combine(root, "coordinator.db")};Pooling=False").Options);
        await database.Database.EnsureCreatedAsync();
        return database;
    }

    private AiModelProvisioner Provisioner() =>
        new(Path.Combine(root, "models"), new AiModelSource(new HttpClient(), Path.Combine(root, "bundled")));

    private static void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file's content is its last two path segments joined with '/', so
        // root/source/vision/labels.txt holds "vision/labels.txt".
        File.WriteAllText(path, string.Join('/', path.Split(Path.DirectorySeparatorChar).TakeLast(2)));
    }

    public void Dispose() => Directory.Delete(root, true);
}
