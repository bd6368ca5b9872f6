/*
 * Runs the coordinator's one-time setup. It reports status from the stored settings row, or from
 * configured options when no row exists. On completion it validates the request, writes runtime
 * settings and storage folders, creates a certificate, and stores the admin account, workspace and
 * settings row in one database transaction. A static semaphore makes completion calls run one at a
 * time within the process. If setup is already recorded as complete, the stored values are written
 * out again instead of being replaced.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.SharedFolders;
using Nexus.Coordinator.Service.Configuration;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Options;
using Nexus.Coordinator.Service.Security;

namespace Nexus.Coordinator.Service.Features.Setup;

public sealed class CoordinatorSetupService
{
    /// <summary>
    /// Static, so every service instance shares it; its single permit lets only one completion run
    /// at a time in this process.
    /// </summary>
    static readonly SemaphoreSlim SetupLock = new(1, 1);
    CoordinatorDbContext database;
    CoordinatorOptions options;
    TimeProvider clock;

    public CoordinatorSetupService(CoordinatorDbContext database, CoordinatorOptions options, TimeProvider clock)
    {
        this.database = database;
        this.options = options;
        this.clock = clock;
    }

    public async Task<CoordinatorSetupStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if more than one settings row exists; with no row, setup has
        // not finished and status comes from options.
        CoordinatorSettings? settings = await database.Settings.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        return settings == null 
            ? FromOptions(complete: false)
            : new(
                settings.SetupComplete,
                settings.NetworkAddress,
                settings.WorkerPort,
                settings.AdminWebPort,
                settings.LocalControlPort,
                settings.StorageRoot,
                settings.AiEnabled,
                NetworkAddressSelector.GetAddresses(settings.NetworkAddress));
    }

    public async Task<SetupResult> CompleteAsync(CompleteCoordinatorSetupRequest request, CancellationToken cancellationToken)
    {
        await SetupLock.WaitAsync(cancellationToken);
        try
        {
            // Read inside the lock, so a completion that finished while this call waited is seen
            // here.
            CoordinatorSettings? existing = await database.Settings.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
            // Already complete: the request is neither validated nor applied; the stored values
            // are rewritten to the data root and marked complete again, and the restart flag is
            // computed against the running options.
            if (existing?.SetupComplete == true)
            {
                await new CoordinatorRuntimeSettings(
                    existing.NetworkAddress,
                    existing.WorkerPort,
                    existing.AdminWebPort,
                    existing.LocalControlPort,
                    existing.StorageRoot,
                    existing.AiEnabled).SaveAsync(options.DataRoot, cancellationToken);
                await CoordinatorRuntimeSettings.MarkSetupCompleteAsync(options.DataRoot, cancellationToken);
                return SetupResult.Success(AdminWebUrl(existing.NetworkAddress, existing.AdminWebPort), RequiresRestart(existing));
            }

            // Validation runs only for first setup, before any file or database change.
            string? error = Validate(request);
            if (error != null)
                return SetupResult.Invalid(error);

            return await CompleteFirstSetupAsync(request, cancellationToken);
        }
        finally
        {
            SetupLock.Release();
        }
    }

    async Task<SetupResult> CompleteFirstSetupAsync(CompleteCoordinatorSetupRequest request, CancellationToken cancellationToken)
    {
        CoordinatorRuntimeSettings runtime = ToRuntimeSettings(request);
        // Storage folders and the runtime settings file are written before the transaction and are
        // not undone if it fails.
        CreateStorage(runtime.StorageRoot);
        await runtime.SaveAsync(options.DataRoot, cancellationToken);

        using X509Certificate2 certificate = CoordinatorCertificate.CreateForSetup(
            options,
            runtime.NetworkAddress,
            NetworkAddressSelector.GetCertificateAddresses(runtime.NetworkAddress));
        UserAccount admin = CreateInitialAdmin(request.AdminPassword);
        WorkspaceRecord workspace = WorkspaceProvisioner.Create(admin, runtime.StorageRoot, admin.CreatedAt);
        try
        {
            // Admin, workspace and settings row commit together; if saving or committing throws,
            // the transaction is disposed without commit and none of them persist.
            await using var transaction = await database.Database.BeginTransactionAsync(cancellationToken);
            database.Users.Add(admin);
            database.Workspaces.Add(workspace);
            database.Settings.Add(CreateSettings(runtime, CoordinatorCertificate.Fingerprint(certificate)));
            await database.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Cleans up the provisioned workspace storage path, then rethrows the original
            // exception.
            WorkspaceProvisioner.DeleteIfEmpty(workspace.StoragePath);
            throw;
        }
        // Marked complete only after the commit succeeds; first setup always reports that a
        // restart is required.
        await CoordinatorRuntimeSettings.MarkSetupCompleteAsync(options.DataRoot, cancellationToken);
        return SetupResult.Success(AdminWebUrl(runtime.NetworkAddress, runtime.AdminWebPort), true);
    }

    CoordinatorSetupStatus FromOptions(bool complete)
    {
        // AI is reported as disabled until a settings row exists.
        return new(complete, options.WorkerAddress, options.WorkerPort, options.AdminWebPort, options.LocalControlPort, options.StorageRoot,
            false, NetworkAddressSelector.GetAddresses(options.WorkerAddress));
    }

    UserAccount CreateInitialAdmin(string password)
    {
        return new()
        {
            Id = Guid.NewGuid(),
            LoginName = "admin",
            DisplayName = "Admin",
            Email = null,
            Role = AccountRole.Admin,
            PasswordHash = PasswordHasher.Hash(password),
            CreatedAt = clock.GetUtcNow()
        };
    }

    static CoordinatorSettings CreateSettings(CoordinatorRuntimeSettings runtime, string certificateFingerprint)
    {
        return new CoordinatorSettings
        {
            Id = 1,
            SetupComplete = true,
            NetworkAddress = runtime.NetworkAddress,
            WorkerPort = runtime.WorkerPort,
            AdminWebPort = runtime.AdminWebPort,
            LocalControlPort = runtime.LocalControlPort,
            StorageRoot = runtime.StorageRoot,
            ProxyResolution = ProxyResolutions.Default,
            AiEnabled = runtime.AiEnabled,
            CertificateFingerprint = certificateFingerprint
        };
    }

    static CoordinatorRuntimeSettings ToRuntimeSettings(CompleteCoordinatorSetupRequest request)
    {
        // Example: " data\..\store " is trimmed and expanded, is not rooted, so it is joined to
        // AppContext.BaseDirectory, and GetFullPath then collapses it to BaseDirectory\store.
        string storageRoot = Environment.ExpandEnvironmentVariables(request.StorageRoot.Trim());
        if (!Path.IsPathRooted(storageRoot))
            storageRoot = Path.Combine(AppContext.BaseDirectory, storageRoot);

        return new(
            request.NetworkAddress.Trim(),
            request.WorkerPort,
            request.AdminWebPort,
            request.LocalControlPort,
            Path.GetFullPath(storageRoot),
            request.EnableAi);
    }

    /// <summary>
    /// Checks run in order and return the first failure message; null means the request is valid.
    /// </summary>
    string? Validate(CompleteCoordinatorSetupRequest request)
    {
        string? passwordError = PasswordRules.Validate(request.AdminPassword);
        if (passwordError != null)
            return passwordError;
        if (!IPAddress.TryParse(request.NetworkAddress, out IPAddress? address))
            return "Select a valid network address.";
        if (string.IsNullOrWhiteSpace(request.StorageRoot))
            return "Storage root is required.";
        int[] ports = [request.WorkerPort, request.AdminWebPort, request.LocalControlPort];
        // Example: ports 5000, 5000, 5001 give a distinct count of 2 against 3 and fail, as would
        // 0 or 70000.
        if (ports.Any(port => port is < 1 or > 65_535) || ports.Distinct().Count() != ports.Length)
            return "Coordinator ports must be valid and different.";
        // An endpoint this process already listens on would fail a bind probe, so a worker or
        // admin-web endpoint matching the current options is accepted without probing; others are
        // probed on the selected address.
        if ((!IsCurrentEndpoint(address, request.WorkerPort, options.WorkerAddress, options.WorkerPort) &&
                !CanBind(address, request.WorkerPort)) || (!IsCurrentEndpoint(address, request.AdminWebPort,
                    options.AdminWebAddress, options.AdminWebPort) && !CanBind(address, request.AdminWebPort)))
        {
            return "The selected network address or port is not available.";
        }

        // Local control is probed on loopback only, and an unchanged port is not probed at all.
        if (request.LocalControlPort != options.LocalControlPort &&
            !CanBind(IPAddress.Loopback, request.LocalControlPort))
        {
            return "The selected local-control port is not available.";
        }

        return null;
    }

    static bool IsCurrentEndpoint(IPAddress requestedAddress, int requestedPort, string currentAddress, int currentPort)
    {
        return requestedPort == currentPort && IPAddress.TryParse(currentAddress, out IPAddress? current) &&
            requestedAddress.Equals(current);
    }

    /// <summary>
    /// Binds and releases at once; only SocketException counts as unavailable, and the port can
    /// still be taken before the real bind.
    /// </summary>
    static bool CanBind(IPAddress address, int port)
    {
        try
        {
            TcpListener listener = new(address, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    static void CreateStorage(string root)
    {
        // CreateDirectory also creates the root and does nothing for folders that already exist,
        // so calling this again is harmless.
        foreach (string child in new[] { "Thumbnails", "Proxies", "RenderProjects", Path.Combine("Temp", "Transfers"),
            Path.Combine("Temp", "Media"), Path.Combine("Temp", "Renders"), "Workspaces" })
        {
            Directory.CreateDirectory(Path.Combine(root, child));
        }
    }

    static string AdminWebUrl(string address, int port) => Program.HttpsUrl(address, port);

    bool RequiresRestart(CoordinatorSettings settings)
    {
        // Compares the stored values with the options this process started with. The stored
        // address is checked against both the worker and admin-web addresses, so options with two
        // different addresses always need a restart.
        return settings.NetworkAddress != options.WorkerAddress || settings.NetworkAddress != options.AdminWebAddress ||
            settings.WorkerPort != options.WorkerPort || settings.AdminWebPort != options.AdminWebPort ||
            settings.LocalControlPort != options.LocalControlPort;
    }
}

public sealed record SetupResult(bool IsSuccess, string? Error, CompleteCoordinatorSetupResponse? Response)
{
    public static SetupResult Invalid(string error) => new(false, error, null);
    public static SetupResult Success(string adminWebUrl, bool restartRequired)
        => new(true, null, new CompleteCoordinatorSetupResponse(adminWebUrl, restartRequired));
}
