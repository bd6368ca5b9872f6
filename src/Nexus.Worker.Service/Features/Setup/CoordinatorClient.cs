/*
 * Talks to the Coordinator over HTTPS and a WebSocket. Registration accepts whatever certificate
 * the server presents and returns that certificate's SHA-256 fingerprint. The status check, pinned
 * HttpClient and socket accept only a certificate whose fingerprint matches the one stored in
 * WorkerSettingsSnapshot. Every address passes through Normalize, which requires an absolute https
 * URI and strips path, query and fragment. Status reads sign a fresh nonce with the worker's ECDSA
 * key.
 */
namespace Nexus.Worker.Service.Features.Setup;

using Nexus.Contracts.Workers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class CoordinatorClient
{
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively; the converter
    /// writes enums as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public async Task<(RegisterWorkerResponse Response, string CertificateFingerprint)> RegisterAsync(string address, RegisterWorkerRequest request, CancellationToken cancellationToken)
    {
        // Set by the validation callback during the TLS handshake; if no certificate was seen, it
        // stays null and the method throws after the response.
        string? observedFingerprint = null;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                if (certificate is null)
                {
                    return false;
                }

                // Any non-null certificate is accepted here, so the returned fingerprint is what
                // later pinned calls compare against.
                observedFingerprint = Fingerprint(certificate);
                return true;
            },
        };

        using var client = new HttpClient(handler) { BaseAddress = Normalize(address) };
        using var response = await client.PostAsJsonAsync("/api/worker-registration/register", request, Json, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The response body becomes the exception message (see ReadErrorAsync).
            throw new InvalidOperationException(await ReadErrorAsync(response, cancellationToken));
        }

        return ((await response.Content.ReadFromJsonAsync<RegisterWorkerResponse>(Json, cancellationToken))!,
            observedFingerprint ?? throw new InvalidOperationException("Coordinator certificate was not received."));
    }

    public async Task<WorkerRegistrationState> ReadRegistrationStateAsync(WorkerSettingsSnapshot settings, CancellationToken cancellationToken)
    {
        using var key = ECDsa.Create();
        // The key holds PKCS#8 bytes and is disposed once the signature is made.
        key.ImportPkcs8PrivateKey(settings.PrivateKey, out _);

        // The worker id and nonce that are signed are sent in the request alongside the Base64
        // signature.
        var nonce = WorkerRegistrationProof.CreateNonce();
        var signature = Convert.ToBase64String(key.SignData(
            WorkerIdentityProof.RegistrationStatus(settings.WorkerId, nonce),
            HashAlgorithmName.SHA256));

        using var client = CreatePinnedClient(settings.CoordinatorAddress, settings.CertificateFingerprint);
        using var response = await client.PostAsJsonAsync(
            "/api/worker-registration/status",
            new GetWorkerRegistrationRequest(settings.WorkerId, nonce, signature),
            Json,
            cancellationToken);

        // Unlike RegisterAsync, a failure here throws HttpRequestException and does not read the
        // body.
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<GetWorkerRegistrationResponse>(Json, cancellationToken);
        return payload!.RegistrationStatus;
    }

    public ClientWebSocket CreateSocket(WorkerSettingsSnapshot settings)
    {
        // The caller connects the socket, for example to ConnectionAddress, and disposes it; the
        // handshake fails unless the fingerprint matches.
        return new ClientWebSocket
        {
            Options =
            {
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    certificate is not null && string.Equals(Fingerprint(certificate), settings.CertificateFingerprint, StringComparison.OrdinalIgnoreCase),
                KeepAliveInterval = TimeSpan.FromSeconds(20),
            },
        };
    }

    public static Uri ConnectionAddress(WorkerSettingsSnapshot settings)
    {
        var coordinator = Normalize(settings.CoordinatorAddress);
        var builder = new UriBuilder(coordinator) { Scheme = "wss", Path = "/connections/workers", Query = $"workerId={settings.WorkerId:D}" };
        return builder.Uri;
    }

    /// <summary>
    /// The handler is owned by the returned client and is disposed with it.
    /// </summary>
    public static HttpClient CreatePinnedClient(string address, string fingerprint) =>
        new(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate is not null && string.Equals(Fingerprint(certificate), fingerprint, StringComparison.OrdinalIgnoreCase),
        })
        { BaseAddress = Normalize(address) };

    private static Uri Normalize(string address)
    {
        // A default https port resolves to 443, so addresses without an explicit port pass this
        // check.
        if (!(Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Port is >= 1 and <= 65535))
        {
            throw new InvalidOperationException("Enter the Coordinator Worker HTTPS address.");
        }

        return new UriBuilder(uri) { Path = string.Empty, Query = string.Empty, Fragment = string.Empty }.Uri;
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the raw certificate bytes, 64 characters; comparisons ignore
    /// case.
    /// </summary>
    private static string Fingerprint(X509Certificate certificate) => Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A blank body gives a fixed message; otherwise, surrounding quotes from a JSON string
        // body are removed.
        return string.IsNullOrWhiteSpace(body) ? "Coordinator rejected Worker registration." : body.Trim('"');
    }
}
