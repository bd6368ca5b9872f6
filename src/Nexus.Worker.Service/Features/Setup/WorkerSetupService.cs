/*
 * Reads, completes and clears the worker's single settings row. Completing setup loads the row, or
 * on first setup creates a draft with a new worker id and P-256 key pair. It then registers with
 * the coordinator using an authenticator keyed from the pairing code and a nonce, and checks the
 * coordinator's fingerprint and response proof before it writes any returned setting. A changed
 * coordinator address or a removed registration also re-queues shared folders and requests a
 * reconnect.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Discovery;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.SystemInformation;
using Nexus.Worker.Service.Data;
using Nexus.Worker.Service.Features.Connection;

namespace Nexus.Worker.Service.Features.Setup;

public sealed class WorkerSetupService
{
    private readonly WorkerDbContext database;
    private readonly MachineInformationReader information;
    private readonly CoordinatorClient coordinator;
    private readonly WorkerRuntimeState runtime;
    private readonly TimeProvider clock;

    public WorkerSetupService(WorkerDbContext database, MachineInformationReader information, CoordinatorClient coordinator, WorkerRuntimeState runtime, TimeProvider clock)
    {
        this.database = database;
        this.information = information;
        this.coordinator = coordinator;
        this.runtime = runtime;
        this.clock = clock;
    }

    /// <summary>
    /// A missing row and an incomplete setup both give the same result: every field is null and the
    /// state is Offline. Otherwise the stored values are returned with the live online flag from
    /// the runtime state.
    /// </summary>
    public async Task<WorkerSetupStatus> ReadStatusAsync(CancellationToken cancellationToken)
    {
        var settings = await this.database.Settings.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        return settings?.SetupComplete != true ? new WorkerSetupStatus(false, null, null, null, null, null, "Offline") : new WorkerSetupStatus(true, settings.WorkerId, settings.CoordinatorAddress, settings.CoordinatorAdminWebAddress, settings.ProxyResolution, settings.RegistrationState, this.runtime.IsOnline ? "Online" : "Offline");
    }

    public async Task<CompleteWorkerSetupResponse> CompleteAsync(CompleteWorkerSetupRequest request, CancellationToken cancellationToken)
    {
        var settings = await this.database.Settings.SingleOrDefaultAsync(cancellationToken);
        // A removed worker may pair again. Any other completed setup has to be logged out first.
        if (settings?.SetupComplete == true && settings.RegistrationState != WorkerRegistrationState.Removed)
        {
            throw new InvalidOperationException("Worker setup is already complete.");
        }

        ValidateRequest(request);
        // Trimming the trailing slash keeps the stored address and the comparison below in the
        // same form.
        var coordinatorAddress = CoordinatorWorkerAddress.Normalize(request.CoordinatorAddress).ToString().TrimEnd('/');
        // The folders are re-queued when the old registration was removed or the coordinator
        // address changed. The address check ignores case, and a first-time setup has no row, so
        // nothing is reset.
        var resetSharedFolders = settings is not null && (settings.RegistrationState == WorkerRegistrationState.Removed || !string.Equals(settings.CoordinatorAddress, coordinatorAddress, StringComparison.OrdinalIgnoreCase));
        // The draft is saved before registration, so the worker id and public key sent to the
        // coordinator already exist. If registration fails, the draft is left with setup
        // incomplete. A retry to the same address reuses it without any folder reset.
        settings ??= await CreateDraftAsync(request.WorkerName.Trim(), coordinatorAddress, cancellationToken);
        return await RegisterAndSaveAsync(settings, request, coordinatorAddress, resetSharedFolders, cancellationToken);
    }

    /// <summary>
    /// Does nothing unless setup is complete. Only the flag is cleared, so the worker id, key pair
    /// and addresses remain. The reconnect is requested after the save so the runtime acts on the
    /// cleared flag.
    /// </summary>
    public async Task LogOutAsync(CancellationToken cancellationToken)
    {
        var settings = await this.database.Settings.SingleOrDefaultAsync(cancellationToken);
        if (settings?.SetupComplete != true)
        {
            return;
        }

        settings.SetupComplete = false;
        await this.database.SaveChangesAsync(cancellationToken);
        this.runtime.RequestReconnect();
    }

    /// <summary>
    /// Throws before the row is changed if any of these fail: the coordinator call, the proof
    /// checks, an admin web address that is not absolute HTTPS, or an unrecognised proxy
    /// resolution.
    /// </summary>
    private async Task<CompleteWorkerSetupResponse> RegisterAndSaveAsync(WorkerSettings settings, CompleteWorkerSetupRequest request, string coordinatorAddress, bool resetSharedFolders, CancellationToken cancellationToken)
    {
        var workerName = request.WorkerName.Trim();
        var (registration, proofKey) = CreateRegistration(settings, workerName, request.PairingCode);
        var registered = await this.coordinator.RegisterAsync(coordinatorAddress, registration, cancellationToken);
        ValidateCoordinator(registered, registration, proofKey);

        if (!Uri.TryCreate(registered.Response.CoordinatorAdminWebAddress, UriKind.Absolute, out var webAddress) || webAddress.Scheme != Uri.UriSchemeHttps || !ProxyResolutions.IsValid(registered.Response.ProxyResolution))
        {
            throw new InvalidOperationException("Coordinator registration settings are invalid.");
        }

        settings.Name = workerName;
        settings.CoordinatorAddress = coordinatorAddress;
        // This is the fingerprint observed on the connection. ValidateCoordinator has already
        // matched it against the one the coordinator reported.
        settings.CoordinatorCertificateFingerprint = registered.CertificateFingerprint;
        settings.CoordinatorAdminWebAddress = webAddress.ToString().TrimEnd('/');
        settings.ProxyResolution = registered.Response.ProxyResolution;
        settings.RegistrationState = registered.Response.RegistrationStatus;
        settings.SetupComplete = true;
        if (resetSharedFolders)
        {
            await ResetSharedFoldersAsync(registered.Response.ProxyResolution, cancellationToken);
        }

        // Folder resets and settings changes are written in this one save. The runtime proxy
        // resolution and the reconnect request are applied only after the save succeeds.
        await this.database.SaveChangesAsync(cancellationToken);
        this.runtime.ProxyResolution = registered.Response.ProxyResolution;
        if (resetSharedFolders)
        {
            this.runtime.RequestReconnect();
        }

        return new CompleteWorkerSetupResponse(settings.WorkerId, registered.Response.RegistrationStatus, coordinatorAddress, registered.Response.CoordinatorAdminWebAddress, registered.Response.ProxyResolution);
    }

    /// <summary>
    /// The request is first built with an empty authenticator. The authenticator is then computed
    /// over that unsigned request and placed into a copy of it. The derived key is also returned,
    /// so the coordinator's reply can be checked with the same secret.
    /// </summary>
    private (RegisterWorkerRequest Request, byte[] ProofKey) CreateRegistration(WorkerSettings settings, string workerName, string pairingCode)
    {
        var nonce = WorkerRegistrationProof.CreateNonce();
        var unsigned = new RegisterWorkerRequest(settings.WorkerId, workerName, this.information.Read("Off"), 0, WorkerActiveProcessingCounts.Empty, Convert.ToBase64String(settings.PublicKey), nonce, string.Empty);
        var proofKey = WorkerRegistrationProof.DeriveKey(pairingCode, nonce);
        return (unsigned with { PairingAuthenticator = WorkerRegistrationProof.CreateRequestAuthenticator(proofKey, unsigned) }, proofKey);
    }

    private async Task ResetSharedFoldersAsync(string proxyResolution, CancellationToken cancellationToken)
    {
        // Rejected and removed folders and folders marked for removal keep their
        // state. Every other folder goes back to Pending.
        foreach (var folder in await this.database.SharedFolders.Where(folder => folder.ApprovalState != SharedFolderApprovalState.Rejected && folder.ApprovalState != SharedFolderApprovalState.Removed && !folder.RemovalRequested).ToListAsync(cancellationToken))
        {
            // These changes stay tracked and are written by the caller's single save.
            folder.ApprovalState = SharedFolderApprovalState.Pending;
            folder.ProxyResolution = proxyResolution;
            folder.ProxyState = null;
            folder.AiState = null;
            folder.LastSentRevision = 0;
            folder.DecisionRevision = 0;
            folder.ScanPending = true;
            folder.Revision++;
        }
    }

    /// <summary>
    /// The name must not be blank and may have at most 120 characters, counted before trimming. The
    /// pairing code must not be blank. All of these failures give the same message.
    /// </summary>
    private static void ValidateRequest(CompleteWorkerSetupRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.PairingCode) || string.IsNullOrWhiteSpace(request.WorkerName) || request.WorkerName.Length > 120)
        {
            throw new InvalidOperationException("Worker name and pairing code are required.");
        }
    }

    /// <summary>
    /// The connection's fingerprint must equal the response's fingerprint, ignoring case. The
    /// response authenticator must match one recomputed from the response fields plus this
    /// request's worker id, public key and nonce, which ties the reply to this request and pairing
    /// code.
    /// </summary>
    private static void ValidateCoordinator((RegisterWorkerResponse Response, string Fingerprint) registered, RegisterWorkerRequest request, byte[] proofKey)
    {
        if (!string.Equals(registered.Fingerprint, registered.Response.CoordinatorCertificateFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Coordinator certificate does not match the registration response.");
        }

        var expectedProof = WorkerRegistrationProof.CreateResponseAuthenticator(proofKey, registered.Response.RegistrationStatus, registered.Response.CoordinatorCertificateFingerprint, registered.Response.CoordinatorAdminWebAddress, registered.Response.ProxyResolution, request.WorkerId, request.PublicKey, request.ClientNonce);
        if (!WorkerRegistrationProof.Verify(expectedProof, registered.Response.ResponseAuthenticator))
        {
            throw new InvalidOperationException("Coordinator registration proof is invalid.");
        }
    }

    /// <summary>
    /// Id is fixed at 1 for the single-row reads. Both key halves are stored, and the ECDsa
    /// instance is disposed after export. The admin address and fingerprint start empty and the
    /// state starts Pending until registration fills them in.
    /// </summary>
    private async Task<WorkerSettings> CreateDraftAsync(string name, string coordinatorAddress, CancellationToken cancellationToken)
    {
        using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var draft = new WorkerSettings { Id = 1, WorkerId = Guid.NewGuid(), Name = name, PrivateKey = identity.ExportPkcs8PrivateKey(), PublicKey = identity.ExportSubjectPublicKeyInfo(), CoordinatorAddress = coordinatorAddress, CoordinatorAdminWebAddress = string.Empty, CoordinatorCertificateFingerprint = string.Empty, ProxyResolution = ProxyResolutions.Default, RegistrationState = WorkerRegistrationState.Pending, CreatedAt = this.clock.GetUtcNow() };
        this.database.Settings.Add(draft);
        await this.database.SaveChangesAsync(cancellationToken);
        return draft;
    }
}
