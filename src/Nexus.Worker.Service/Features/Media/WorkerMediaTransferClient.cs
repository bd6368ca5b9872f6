/*
 * Sends worker media to the coordinator over HTTPS: it checks which media the coordinator lacks,
 * uploads thumbnails and proxies in stages, streams original files, and reports failures. Each
 * public method builds its own client through CreateClientAsync and disposes it when the method
 * returns. CreateClientAsync fails unless the runtime state holds a transfer token and the
 * database holds a completed setup row. Every request then goes through SendAsync, which turns a
 * non-success status into WorkerTransferException. A staged upload runs in a fixed order: begin,
 * then PUT the files, then complete, and the upload id returned by begin links those calls.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Worker.Service.Data;
using Nexus.Worker.Service.Features.Connection;
using Nexus.Worker.Service.Features.Setup;

namespace Nexus.Worker.Service.Features.Media;

/// <summary>
/// Worker side of /api/worker-transfers: every call goes over the client pinned to the paired
/// coordinator's certificate and carries the worker id and the transfer token of the current
/// connection.
/// </summary>
public sealed class WorkerMediaTransferClient(IServiceScopeFactory scopes, WorkerRuntimeState runtime)
{
    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive reading. The enum converter
    /// writes and reads enums as names, not numbers, in both requests and responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public async Task<IReadOnlyList<Guid>> ReadMissingMediaAsync(IReadOnlyList<MediaAvailabilityItem> items, CancellationToken cancellationToken)
    {
        // Passing false keeps the client's default timeout, since only a small JSON body is
        // exchanged here.
        using var client = await CreateClientAsync(false, cancellationToken);
        var response = await SendAsync<MediaAvailabilityResponse>(client, HttpMethod.Post, "/api/worker-transfers/media/availability", JsonContent.Create(items, options: Json), cancellationToken);
        return response.MissingMediaIds;
    }

    /// <summary>
    /// Begins the upload, sends the thumbnail and the proxy when there is one, then completes it.
    /// A version the coordinator already holds comes back confirmed at once and sends no files.
    /// </summary>
    public async Task<MediaCommitConfirmation> UploadMediaAsync(BeginMediaUploadRequest request, string thumbnailPath, string? proxyPath, CancellationToken cancellationToken)
    {
        // One client serves the begin call, the file PUTs and the complete call, so all of them
        // carry the same worker headers and have no timeout.
        using var client = await CreateClientAsync(true, cancellationToken);
        var begun = await SendAsync<BeginMediaUploadResponse>(client, HttpMethod.Post, "/api/worker-transfers/media", JsonContent.Create(request, options: Json), cancellationToken);
        if (begun.Confirmation is not null)
            return begun.Confirmation;
        // The thumbnail always goes before the proxy, and complete is sent only after every PUT
        // has succeeded. A failed PUT throws before complete is reached.
        await PutFileAsync(client, $"/api/worker-transfers/media/{begun.UploadId:D}/thumbnail", thumbnailPath, cancellationToken);
        if (proxyPath is not null)
            await PutFileAsync(client, $"/api/worker-transfers/media/{begun.UploadId:D}/proxy", proxyPath, cancellationToken);
        return await SendAsync<MediaCommitConfirmation>(client, HttpMethod.Post, $"/api/worker-transfers/media/{begun.UploadId:D}/complete", null, cancellationToken);
    }

    public async Task<ProxyCommitConfirmation> UploadProxyAsync(BeginProxyUploadRequest request, string proxyPath, CancellationToken cancellationToken)
    {
        using var client = await CreateClientAsync(true, cancellationToken);
        // This works like UploadMediaAsync, but with a single file and the proxies path.
        var begun = await SendAsync<BeginProxyUploadResponse>(client, HttpMethod.Post, "/api/worker-transfers/proxies", JsonContent.Create(request, options: Json), cancellationToken);
        if (begun.Confirmation is not null)
            return begun.Confirmation;
        await PutFileAsync(client, $"/api/worker-transfers/proxies/{begun.UploadId:D}", proxyPath, cancellationToken);
        return await SendAsync<ProxyCommitConfirmation>(client, HttpMethod.Post, $"/api/worker-transfers/proxies/{begun.UploadId:D}/complete", null, cancellationToken);
    }

    public async Task ReportProxyFailureAsync(MediaProxyRequest request, string error, CancellationToken cancellationToken)
    {
        using var client = await CreateClientAsync(false, cancellationToken);
        // Using object as the type discards any response body, so only a non-success status,
        // raised as an exception, reaches the caller.
        await SendAsync<object>(client, HttpMethod.Post, "/api/worker-transfers/proxies/failure", JsonContent.Create(
            new ProxyFailureRequest(request.OperationId, request.MediaId, request.ProcessingVersion, request.Resolution, error), options: Json), cancellationToken);
    }

    public async Task<OriginalFileCommitConfirmation> UploadOriginalAsync(OriginalFileRequest request, string sourcePath, CancellationToken cancellationToken)
    {
        using var client = await CreateClientAsync(true, cancellationToken);
        // FileShare.Read lets other readers open the file but blocks writers while it streams. The
        // 81920-byte buffer and SequentialScan suit a single front-to-back read.
        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var content = new StreamContent(source, 81920);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // An original needs no begin step: one PUT keyed by the transfer id carries the whole file
        // and returns the confirmation.
        return await SendAsync<OriginalFileCommitConfirmation>(client, HttpMethod.Put, $"/api/worker-transfers/originals/{request.TransferId:D}", content, cancellationToken);
    }

    public async Task ReportOriginalFailureAsync(OriginalFileFailure failure, CancellationToken cancellationToken)
    {
        using var client = await CreateClientAsync(false, cancellationToken);
        await SendAsync<object>(client, HttpMethod.Post, "/api/worker-transfers/originals/failure", JsonContent.Create(failure, options: Json), cancellationToken);
    }

    private static async Task PutFileAsync(HttpClient client, string path, string filePath, CancellationToken cancellationToken)
    {
        // File.OpenRead uses default buffering. The stream stays open until SendAsync has finished
        // sending the body.
        await using var file = File.OpenRead(filePath);
        using var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        await SendAsync<object>(client, HttpMethod.Put, path, content, cancellationToken);
    }

    /// <summary>
    /// A non-success answer becomes a WorkerTransferException carrying the coordinator's text; an
    /// empty success body (204) yields default.
    /// </summary>
    private static async Task<T> SendAsync<T>(HttpClient client, HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(method, path) { Content = content };
        // ResponseHeadersRead returns once the headers arrive, and the body is read afterwards
        // only as needed.
        using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Quotes are trimmed so that a reason sent as a JSON string, for example "\"Upload
            // expired\"", becomes Upload expired.
            throw new WorkerTransferException(response.StatusCode, string.IsNullOrWhiteSpace(body)
                ? $"Coordinator refused the transfer ({(int)response.StatusCode})."
                : body.Trim('"'));
        }
        // A response with no ContentLength header, such as a chunked one, still goes on to JSON
        // parsing. For object callers the body is never read.
        if (response.Content.Headers.ContentLength == 0 || typeof(T) == typeof(object))
            return default!;
        return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
    }

    /// <summary>
    /// Streaming uploads get no client timeout, so a large file ends only by completion, failure or
    /// cancellation.
    /// </summary>
    private async Task<HttpClient> CreateClientAsync(bool streaming, CancellationToken cancellationToken)
    {
        // The token is checked first, so a disconnected worker fails without touching the
        // database.
        var token = runtime.TransferToken ?? throw new InvalidOperationException("Worker is not connected to the Coordinator.");
        await using var scope = scopes.CreateAsyncScope();
        // SingleOrDefaultAsync throws if more than one settings row has SetupComplete set.
        var settings = await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().Settings.AsNoTracking()
            .SingleOrDefaultAsync(item => item.SetupComplete, cancellationToken)
            ?? throw new InvalidOperationException("Worker setup is not complete.");
        // The caller owns and disposes the client, so each transfer call gets a new pinned
        // connection.
        var client = CoordinatorClient.CreatePinnedClient(settings.CoordinatorAddress, settings.CoordinatorCertificateFingerprint);
        if (streaming)
            client.Timeout = Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.Add("X-Nexus-Worker-Id", settings.WorkerId.ToString("D"));
        client.DefaultRequestHeaders.Add("X-Nexus-Worker-Token", token);
        return client;
    }
}
