/*
 * Tests the worker's shared-folder protocol, its media retry timing, its reporting of removed
 * media and its coordinator pairing, using the worker's own service classes. Each test gets its
 * own service provider over a temporary directory, and the constructor creates that directory's
 * database. Singletons are resolved straight from the provider, and each database context comes
 * from a fresh scope. The pairing test also runs a small TLS server on a loopback port. Dispose
 * releases the provider and the SQLite pools, then deletes the directory.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.MediaProcessing;
using Nexus.SharedFolders;
using Nexus.SystemInformation;
using Nexus.Worker.Service.Data;
using Nexus.Worker.Service.Features.Connection;
using Nexus.Worker.Service.Features.Media;
using Nexus.Worker.Service.Features.Setup;
using Nexus.Worker.Service.Features.SharedFolders;
using Nexus.Worker.Service.Options;

namespace Nexus.Tests.Worker;

/// <summary>The rules the worker's jobs rest on, on its own classes over a temporary database.</summary>
public sealed class WorkerRuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so the GUID gives every test its own
    /// directory and database file.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "nexus-worker-rules-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider services;

    public WorkerRuleTests()
    {
        var collection = new ServiceCollection().AddLogging();
        var options = new WorkerOptions { DataRoot = root };
        collection.AddWorkerDatabase(options);
        collection.AddSingleton(options).AddSingleton<WorkerRuntimeState>().AddSingleton<SharedFolderScanner>().AddSingleton<WorkerSharedFolderService>()
            .AddSingleton(new MediaProcessingOptions("ffmpeg", "ffprobe", null, null)).AddSingleton<IMetadataReader, FfprobeMetadataReader>()
            .AddSingleton<IThumbnailGenerator, FfmpegThumbnailGenerator>().AddSingleton<IProxyGenerator, FfmpegProxyGenerator>().AddSingleton<MediaProcessor>()
            .AddSingleton(new ProcessingFailureJournal(root, "Worker")).AddSingleton<WorkerMediaTransferClient>().AddSingleton<WorkerMediaService>();
        services = collection.BuildServiceProvider();
        // The scope only serves to create the schema and is disposed when the constructor returns;
        // EnsureCreated builds the tables straight from the model, with no migrations.
        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<WorkerDbContext>().Database.EnsureCreated();
    }

    [Fact]
    public async Task FolderProtocolSendsARequestOnceThenSummariesAndFollowsOnlyCurrentDecisions()
    {
        var folders = services.GetRequiredService<WorkerSharedFolderService>();
        var folder = await folders.AddAsync(Directory.CreateDirectory(Path.Combine(root, "a")).FullName, default);
        // A newly added folder queues exactly one message: a request at revision 1.
        var sent = Assert.Single(await folders.ReadOutgoingAsync(default));
        Assert.Equal(("SharedFolderRequest", 1L), (sent.Message.Type, sent.Revision));
        // A decision before the coordinator acknowledged the request belongs to an older request.
        await folders.ApplyDecisionAsync(new SharedFolderDecision(folder.Id, SharedFolderApprovalState.Approved, 3), default);
        // The revision-3 decision is ignored because revision 1 has not yet been marked as sent.
        Assert.Equal(SharedFolderApprovalState.Pending, (await folders.ReadAsync(default)).Single().ApprovalState);
        // Acknowledging revision 1 clears the outgoing queue until something new happens to the
        // folder.
        await folders.MarkSentAsync(folder.Id, 1, default);
        Assert.Empty(await folders.ReadOutgoingAsync(default));
        // Scanning the empty directory queues a summary with zero files and an Ok access state.
        await folders.ScanAsync(folder.Id, default);
        sent = Assert.Single(await folders.ReadOutgoingAsync(default));
        Assert.Equal(("SharedFolderSummary", 0, SharedFolderAccessState.Ok), (sent.Message.Type, sent.Message.SharedFolderSummary!.FileCount, sent.Message.SharedFolderSummary.AccessState));
        await folders.MarkSentAsync(folder.Id, 2, default);
        await folders.ApplyDecisionAsync(new SharedFolderDecision(folder.Id, SharedFolderApprovalState.Approved, 3), default);
        // This decision carries revision 2, older than the revision 3 just applied, so it is
        // ignored and the folder stays Approved.
        await folders.ApplyDecisionAsync(new SharedFolderDecision(folder.Id, SharedFolderApprovalState.Rejected, 2), default);
        Assert.Equal(SharedFolderApprovalState.Approved, (await folders.ReadAsync(default)).Single().ApprovalState);
        // The folder leaves ReadAsync at once, while its removal is still queued with the next
        // revision, 3.
        await folders.RequestRemovalAsync(folder.Id, default);
        sent = Assert.Single(await folders.ReadOutgoingAsync(default));
        Assert.Equal(("RemoveSharedFolder", 3L), (sent.Message.Type, sent.Message.RemoveSharedFolder!.Revision));
        Assert.Empty(await folders.ReadAsync(default));
        // A folder the coordinator never acknowledged is removed locally and never announced.
        var unsent = await folders.AddAsync(Directory.CreateDirectory(Path.Combine(root, "b")).FullName, default);
        await folders.RequestRemovalAsync(unsent.Id, default);
        Assert.DoesNotContain(await folders.ReadOutgoingAsync(default), update => update.Id == unsent.Id);
        // A path that does not exist cannot be added.
        await Assert.ThrowsAsync<InvalidOperationException>(() => folders.AddAsync(Path.Combine(root, "missing"), default));
    }

    [Fact]
    public async Task FailedMediaIsRetriedOldestFirstAfterADoublingDelayCappedAtFiveMinutes()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds failed jobs with 1, 3 and 10 attempts, last updated 20, 40 and 301 seconds ago.
        var jobs = new[] { (1, 20), (3, 40), (10, 301) }.Select(item => new ProcessingJob
        {
            Id = Guid.NewGuid(), MediaId = Guid.NewGuid(), ProcessingVersion = 1, RelativePath = $"{item.Item1}.mp4", SourcePath = "x", MediaType = "Video",
            TemporaryDirectory = root, Stage = "MetadataAndThumbnail", State = "Failed", ProxyResolution = "720p", AttemptCount = item.Item1, UpdatedAt = now.AddSeconds(-item.Item2)
        }).ToList();
        using (var scope = services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<WorkerDbContext>().ProcessingJobs.AddRange(jobs);
            await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().SaveChangesAsync();
        }
        var media = services.GetRequiredService<WorkerMediaService>();
        // Each read uses a new scope and context, so it sees what the service saved rather than
        // entities already tracked in another context. Ordering by attempts gives the job order 1,
        // 3, 10.
        async Task<string> States()
        {
            using var scope = services.CreateScope();
            var states = await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().ProcessingJobs.OrderBy(job => job.AttemptCount).Select(job => job.State).ToListAsync();
            return string.Join(",", states);
        }
        await media.RunMediaOnceAsync(default);
        // After one run, only the 10-attempt job, failed 301 seconds ago, is queued again.
        Assert.Equal("Failed,Failed,Queued", await States());
        await media.RunMediaOnceAsync(default);
        await media.RunMediaOnceAsync(default);
        // Two more runs also queue the 1-attempt job, while the 3-attempt job, failed 40 seconds
        // ago, stays Failed.
        Assert.Equal("Queued,Failed,Queued", await States());
    }

    [Fact]
    public async Task ACompletedFileThatVanishesForOneScanIsReportedRemovedOnlyUntilItIsBack()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "media")).FullName;
        var file = Path.Combine(folder, "still.png");
        await File.WriteAllBytesAsync(file, [1, 2, 3]);
        var folders = services.GetRequiredService<WorkerSharedFolderService>();
        // The scan records the three-byte file, and the following media run gives it exactly one
        // processing job, as SingleAsync requires below.
        await folders.ScanAsync((await folders.AddAsync(folder, default)).Id, default);
        var media = services.GetRequiredService<WorkerMediaService>();
        await media.RunMediaOnceAsync(default);
        using (var scope = services.CreateScope())
        {
            var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
            (await database.ProcessingJobs.SingleAsync()).State = "Completed";
            await database.SaveChangesAsync();
        }
        // The file is moved outside the shared folder, so the next run finds it missing.
        File.Move(file, Path.Combine(root, "still.png"));
        await media.RunMediaOnceAsync(default);
        Assert.Single(await media.ReadRemovalMessagesAsync(default));
        // Moved back, the file has its old size and time, so the job is kept and no removal is sent.
        File.Move(Path.Combine(root, "still.png"), file);
        await media.RunMediaOnceAsync(default);
        Assert.Empty(await media.ReadRemovalMessagesAsync(default));
    }

    [Fact]
    public async Task PairingNeedsAnHttpsAddressAProvenReplyAndThePinnedCertificate()
    {
        using var key = ECDsa.Create();
        // A self-signed certificate valid from yesterday to tomorrow stands in for the
        // coordinator's TLS identity.
        using var certificate = new CertificateRequest("CN=fake-coordinator", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The pin is the uppercase hex SHA-256 of the certificate's DER bytes.
        var fingerprint = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        // Answers every request with a registration reply whose authenticator was not made with the pairing code.
        var reply = JsonSerializer.Serialize(new RegisterWorkerResponse(WorkerRegistrationState.Approved, fingerprint, "https://127.0.0.1:1", "720p", Convert.ToBase64String(new byte[32])), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // Runs a server on a background task that serves one connection at a time. The loop ends
        // when listener.Stop makes AcceptTcpClientAsync throw.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                try
                {
                    await using var tls = new SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(certificate);
                    var request = new List<byte>();
                    var buffer = new byte[4096];
                    // Reads until the blank line that ends the headers has arrived, followed by at
                    // least Content-Length body bytes, or none if that header is absent. For
                    // example, headers ending at index 100 with Content-Length 50 need 154 bytes,
                    // since the four terminator bytes are also counted.
                    while (Encoding.ASCII.GetString(request.ToArray()) is var text && (!text.Contains("\r\n\r\n") ||
                        request.Count - text.IndexOf("\r\n\r\n") - 4 < (text.Contains("Content-Length: ") ? int.Parse(text.Split("Content-Length: ")[1].Split('\r')[0]) : 0)))
                        request.AddRange(buffer.AsSpan(0, await tls.ReadAsync(buffer)).ToArray());
                    // Every path gets the same JSON reply. Connection: close matches the client
                    // being disposed after each exchange.
                    await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n{reply}"));
                }
                catch (Exception exception) when (exception is IOException or AuthenticationException) { }
            }
        });
        using var scope = services.CreateScope();
        var setup = new WorkerSetupService(scope.ServiceProvider.GetRequiredService<WorkerDbContext>(), new MachineInformationReader(root, typeof(WorkerSetupService).Assembly),
            new CoordinatorClient(), services.GetRequiredService<WorkerRuntimeState>(), TimeProvider.System);
        // A plain http address is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.CompleteAsync(new CompleteWorkerSetupRequest("http://127.0.0.1:1", "CODE", "Worker"), default));
        // An https address whose reply fails the registration proof is also refused, with the
        // exact message checked below.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => setup.CompleteAsync(new CompleteWorkerSetupRequest(address, "CODE", "Worker"), default));
        Assert.Equal("Coordinator registration proof is invalid.", refused.Message);
        // A refused pairing leaves setup incomplete.
        Assert.False((await setup.ReadStatusAsync(default)).IsComplete);
        // With the matching fingerprint, the pinned client accepts the self-signed certificate and
        // gets the 200 reply.
        using (var pinned = CoordinatorClient.CreatePinnedClient(address, fingerprint))
            (await pinned.GetAsync("/api/discovery")).EnsureSuccessStatusCode();
        // A fingerprint that does not match the certificate makes the request fail with
        // HttpRequestException.
        using (var other = CoordinatorClient.CreatePinnedClient(address, new string('0', 64)))
            await Assert.ThrowsAsync<HttpRequestException>(() => other.GetAsync("/api/discovery"));
        listener.Stop();
    }

    public void Dispose()
    {
        services.Dispose();
        // Pooled SQLite connections keep the database file open, so they are cleared before the
        // delete. An IOException from the delete is swallowed so cleanup cannot fail the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
