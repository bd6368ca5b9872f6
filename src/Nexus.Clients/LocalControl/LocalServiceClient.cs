/*
 * Wraps the local service's HTTP API in typed async calls. Each public method picks a verb, a path
 * and an optional body, then hands off to GetAsync or SendAsync. Those go through
 * SendRequestAsync, which attaches the token header and the JSON body, and then through
 * EnsureSuccessAsync, which turns a failure status into InvalidOperationException before the reply
 * is deserialized with the shared Json options. Two HttpClient instances share one base address,
 * and each call chooses between them by passing the setup client or leaving it out.
 * ClaimRenderAsync and GetRenderControlAsync check the status themselves so that one chosen status
 * becomes null instead of an error.
 */
using System.Net;
using System.Net.Http.Json;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.SharedFolders;

namespace Nexus.Clients.LocalControl;

/// <summary>
/// Typed client for the local service API; every request carries the token read from disk.
/// </summary>
public sealed class LocalServiceClient : IDisposable
{
    /// <summary>
    /// Used by every call that does not pass a client explicitly.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly HttpClient _setupHttpClient;
    private readonly string _tokenPath;

    public LocalServiceClient(LocalControlSettings settings)
    {
        var baseAddress = new Uri(settings.Address);
        // Normal commands stay responsive; setup calls may legitimately take longer.
        _httpClient = new HttpClient
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(3)
        };
        // Setup, AI cancel and AI import calls use this client with no timeout; the caller's token
        // is the only limit.
        _setupHttpClient = new HttpClient
        {
            BaseAddress = baseAddress,
            Timeout = Timeout.InfiniteTimeSpan
        };
        _tokenPath = settings.TokenPath;
    }

    public Task<LocalServiceStatus> GetStatusAsync(CancellationToken cancellationToken) =>
        GetAsync<LocalServiceStatus>("/api/local/status", cancellationToken);

    /// <summary>
    /// This hits the same endpoint as GetWorkerSetupAsync. Only the type the JSON is read into
    /// differs, and properties missing from that type are ignored, so the caller has to pick the
    /// method that matches the service's role.
    /// </summary>
    public Task<CoordinatorSetupStatus> GetCoordinatorSetupAsync(CancellationToken cancellationToken) =>
        GetAsync<CoordinatorSetupStatus>("/api/local/setup", cancellationToken);

    /// <summary>
    /// The setup client is passed here, so only the cancellation token can end a long setup.
    /// </summary>
    public Task<CompleteCoordinatorSetupResponse> CompleteCoordinatorSetupAsync(
        CompleteCoordinatorSetupRequest setup,
        CancellationToken cancellationToken) =>
        SendAsync<CompleteCoordinatorSetupResponse>(HttpMethod.Post, "/api/local/setup", setup, cancellationToken, _setupHttpClient);

    public Task<WorkerSetupStatus> GetWorkerSetupAsync(CancellationToken cancellationToken) =>
        GetAsync<WorkerSetupStatus>("/api/local/setup", cancellationToken);

    /// <summary>
    /// A blank hint lists all coordinators; otherwise the trimmed hint is URL-escaped into the
    /// query.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredCoordinator>> DiscoverCoordinatorsAsync(string hint, CancellationToken cancellationToken)
    {
        // For example, a hint of "  node 1 " becomes "/api/local/coordinators?hint=node%201", and
        // a null, empty or all-space hint takes the first branch.
        var path = string.IsNullOrWhiteSpace(hint)
            ? "/api/local/coordinators"
            : $"/api/local/coordinators?hint={Uri.EscapeDataString(hint.Trim())}";
        return GetAsync<IReadOnlyList<DiscoveredCoordinator>>(path, cancellationToken);
    }

    public Task<CompleteWorkerSetupResponse> CompleteWorkerSetupAsync(
        CompleteWorkerSetupRequest setup,
        CancellationToken cancellationToken) =>
        SendAsync<CompleteWorkerSetupResponse>(HttpMethod.Post, "/api/local/setup", setup, cancellationToken, _setupHttpClient);

    /// <summary>
    /// This runs on the 3-second client, and nothing is read from a successful response.
    /// </summary>
    public Task LogOutWorkerAsync(CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "/api/local/setup/logout", body: null, cancellationToken);

    public Task<IReadOnlyList<LocalSharedFolder>> GetSharedFoldersAsync(CancellationToken cancellationToken) =>
        GetAsync<IReadOnlyList<LocalSharedFolder>>("/api/local/shared-folders", cancellationToken);

    public Task<LocalSharedFolder> AddSharedFolderAsync(string path, CancellationToken cancellationToken) =>
        SendAsync<LocalSharedFolder>(HttpMethod.Post, "/api/local/shared-folders", new AddLocalSharedFolderRequest(path), cancellationToken);

    /// <summary>
    /// The Guid is written in its default hyphenated form inside the path.
    /// </summary>
    public Task RemoveSharedFolderAsync(Guid id, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Delete, $"/api/local/shared-folders/{id}", body: null, cancellationToken);

    public Task<LocalAiStatus> GetAiStatusAsync(CancellationToken cancellationToken) =>
        GetAsync<LocalAiStatus>("/api/local/ai", cancellationToken);

    public Task<LocalAiStatus> SetAiEnabledAsync(bool enabled, CancellationToken cancellationToken) =>
        SendAsync<LocalAiStatus>(HttpMethod.Put, "/api/local/ai", new SetLocalAiRequest(enabled), cancellationToken);

    public Task<LocalAiStatus> SetUpAiAsync(CancellationToken cancellationToken) =>
        SendAsync<LocalAiStatus>(HttpMethod.Post, "/api/local/ai/setup", body: null, cancellationToken);

    public Task<LocalAiStatus> RetryAiSetupAsync(CancellationToken cancellationToken) =>
        SendAsync<LocalAiStatus>(HttpMethod.Post, "/api/local/ai/retry", body: null, cancellationToken);

    /// <summary>
    /// Cancel goes through the untimed client, so a slow cancel is not cut off after 3 seconds.
    /// </summary>
    public Task<LocalAiStatus> CancelAiSetupAsync(CancellationToken cancellationToken) =>
        SendAsync<LocalAiStatus>(HttpMethod.Post, "/api/local/ai/cancel", body: null, cancellationToken, _setupHttpClient);

    public Task<LocalAiStatus> ImportAiAsync(string sourceDirectory, CancellationToken cancellationToken) =>
        SendAsync<LocalAiStatus>(HttpMethod.Post, "/api/local/ai/import", new ImportLocalAiRequest(sourceDirectory), cancellationToken, _setupHttpClient);

    public Task<LocalProcessingStatus> GetProcessingStatusAsync(CancellationToken cancellationToken) =>
        GetAsync<LocalProcessingStatus>("/api/local/processing", cancellationToken);

    public Task UpdateRenderAgentAsync(LocalRenderAgentStatus status, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Put, "/api/local/render-agent", status, cancellationToken);

    /// <summary>
    /// Returns null on 204, meaning no render is waiting for this agent.
    /// </summary>
    public async Task<LocalRenderAssignment?> ClaimRenderAsync(Guid agentId, CancellationToken cancellationToken)
    {
        // The 204 test must come before EnsureSuccessAsync. 204 counts as success, so without the
        // test the code would try to read JSON from an empty body and throw.
        using var response = await SendRequestAsync(HttpMethod.Post, $"/api/local/render-agent/{agentId}/claim", null, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<LocalRenderAssignment>(Json, cancellationToken);
    }

    /// <summary>
    /// Returns null on 404, meaning the service no longer knows this operation.
    /// </summary>
    public async Task<LocalRenderControl?> GetRenderControlAsync(Guid agentId, Guid operationId, CancellationToken cancellationToken)
    {
        using var response = await SendRequestAsync(HttpMethod.Get, $"/api/local/render-agent/{agentId}/{operationId}", null, cancellationToken);
        // Because 404 is not a success status, EnsureSuccessAsync would throw for it. Checking it
        // first turns it into null.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<LocalRenderControl>(Json, cancellationToken);
    }

    /// <summary>
    /// The percent value is sent exactly as given, with no range check on this side.
    /// </summary>
    public Task ReportRenderProgressAsync(Guid agentId, Guid operationId, double percent, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Put, $"/api/local/render-agent/{agentId}/{operationId}/progress", new LocalRenderProgress(percent), cancellationToken);

    public Task CompleteRenderAsync(Guid agentId, Guid operationId, string outputFilePath, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            $"/api/local/render-agent/{agentId}/{operationId}/complete",
            new LocalRenderCompletion(outputFilePath),
            cancellationToken);

    public Task FailRenderAsync(Guid agentId, Guid operationId, string error, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, $"/api/local/render-agent/{agentId}/{operationId}/fail", new LocalRenderFailure(error), cancellationToken);

    private Task<T> GetAsync<T>(string path, CancellationToken cancellationToken) =>
        SendAsync<T>(HttpMethod.Get, path, body: null, cancellationToken);

    /// <summary>
    /// All typed calls end here. The null-forgiving operator means a body of JSON null returns null
    /// even though T is not marked nullable.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken,
        HttpClient? httpClient = null)
    {
        using var response = await SendRequestAsync(method, path, body, cancellationToken, httpClient);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
    }

    /// <summary>
    /// This overload takes no client, so every untyped command uses the 3-second client. A
    /// successful response body is discarded.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendRequestAsync(method, path, body, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// The token file is read on every request, so a token rewritten by the service takes effect
    /// without restarting the client. Surrounding whitespace such as a trailing newline is trimmed
    /// before sending.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequestAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken,
        HttpClient? httpClient = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // If the token file is missing or unreadable, the read throws before any request goes out.
        // Cancelling during the read also stops the call.
        request.Headers.Add(LocalControlHeaders.Token, (await File.ReadAllTextAsync(_tokenPath, cancellationToken)).Trim());
        if (body is not null)
        {
            // Bodies are serialized with the same options used to read replies, so names are
            // camelCase and enums are written as strings.
            request.Content = JsonContent.Create(body, options: Json);
        }
        // Callers that pass no client get the 3-second one.
        return await (httpClient ?? _httpClient).SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Turns an error response into InvalidOperationException carrying the body text, trimmed and
    /// unquoted so a JSON string body reads plainly; an empty body gets a generic message.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // For example, a body of "\"Folder already shared\"\n" becomes Folder already shared.
        // Trim('"') strips every quote at either end, but escape sequences inside the text stay as
        // written.
        var detail = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim().Trim('"');
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail) ? "The local service rejected the request." : detail);
    }

    /// <summary>
    /// Both clients are owned by this instance. Any call made after Dispose fails on the disposed
    /// HttpClient.
    /// </summary>
    public void Dispose()
    {
        _setupHttpClient.Dispose();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; enums travel as names, not
    /// numbers.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
