using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Nexus.Contracts.Discovery;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Settings;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Security;

namespace Nexus.Tests.Coordinator;

/// <summary>
/// All tests share one coordinator through the class fixture. Each adds a member under a different
/// username, so the tests can run in any order without name conflicts.
/// </summary>
public sealed class CoordinatorTests(CoordinatorHost host) : IClassFixture<CoordinatorHost>
{
    private HttpClient Admin => host.Admin;

    [Fact]
    public async Task SetupOpensOnlyLocalControlThenHttpsListenersWithThePersistedCertificate()
    {
        // Captured by the fixture before setup: setup was required and no admin web URL existed
        // yet.
        Assert.Equal((true, null), (host.StatusBeforeSetup!.SetupRequired, host.StatusBeforeSetup.AdminWebUrl));
        Assert.Equal((false, host.AdminPort), (host.SetupBeforeSetup!.IsComplete, host.SetupBeforeSetup.AdminWebPort));
        Assert.True(host.NetworkPortsFreeBeforeSetup);
        Assert.Equal(new CompleteCoordinatorSetupResponse($"https://127.0.0.1:{host.AdminPort}", true), host.SetupResponse);
        var status = await (await host.LocalAsync(HttpMethod.Get, "/api/local/status")).Content.ReadFromJsonAsync<LocalServiceStatus>(CoordinatorHost.Json);
        Assert.Equal((false, host.SetupResponse!.AdminWebUrl), (status!.SetupRequired, status.AdminWebUrl));
        // The fingerprint the settings name is the one both listeners show, on each of two restarts.
        var network = await Admin.GetFromJsonAsync<NetworkSettingsResponse>("/api/admin/network");
        var seen = new List<string>();
        // Records the certificate fingerprint this client sees on the worker listener.
        using var worker = CoordinatorHost.NewClient(host.WorkerPort, seen.Add);
        (await worker.GetAsync("/api/discovery")).EnsureSuccessStatusCode();
        // Two fingerprints, one per restart the fixture ran.
        Assert.Equal(2, host.Fingerprints.Count);
        Assert.All(host.Fingerprints.Concat(seen), fingerprint => Assert.Equal(network!.CertificateFingerprint, fingerprint));
        Assert.Equal($"https://127.0.0.1:{host.WorkerPort}", network!.CoordinatorAddress);
    }

    [Fact]
    public async Task AdminSignsInAndChangesOwnAccount()
    {
        await AddMemberAsync("owner", "Admin");
        // Member-Password-1 is the password AddMemberAsync gives every member.
        var owner = await host.LoginAsync("owner", "Member-Password-1");
        var me = await owner.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal(("owner", "Admin"), (me.GetProperty("loginName").GetString(), me.GetProperty("role").GetString()));
        var ticket = await (await owner.PostAsync("/api/auth/media-ticket", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(ticket.GetProperty("expiresAt").GetDateTimeOffset() > DateTimeOffset.UtcNow);
        // A wrong current password is a bad request, not an unauthorized one, and the session
        // stays valid.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PutAsJsonAsync("/api/auth/password", new { currentPassword = "wrong-password-1", newPassword = "Changed-Password-1" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PutAsJsonAsync("/api/auth/password", new { currentPassword = "Member-Password-1", newPassword = "Changed-Password-1" })).StatusCode);
        // "admin" is already taken.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PutAsJsonAsync("/api/auth/username", new { username = "admin", currentPassword = "Changed-Password-1" })).StatusCode);
        // " Owner.Two " is trimmed and lower-cased to "owner.two".
        var renamed = await (await owner.PutAsJsonAsync("/api/auth/username", new { username = " Owner.Two ", currentPassword = "Changed-Password-1" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("owner.two", renamed.GetProperty("loginName").GetString());
        using var again = await host.LoginAsync("owner.two", "Changed-Password-1");
        // Logout ends only this session; the second session still answers.
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await owner.GetAsync("/api/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await again.GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task TeamMembersAreAddedChangedAndRemoved()
    {
        var id = await AddMemberAsync("member", "Editor");
        Assert.Contains((await Admin.GetFromJsonAsync<JsonElement>("/api/team-members")).EnumerateArray(), item => item.GetProperty("id").GetGuid() == id);
        var renamed = await (await Admin.PutAsJsonAsync($"/api/team-members/{id}/display-name", new { displayName = "Mem Ber" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Mem Ber", renamed.GetProperty("displayName").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PutAsJsonAsync($"/api/team-members/{id}/password", new { password = "Reset-Password-1" })).StatusCode);
        // An unknown folder id is refused; an empty list is accepted and clears access.
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.PutAsJsonAsync($"/api/team-members/{id}/folders", new { folderIds = new[] { Guid.NewGuid() } })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Admin.PutAsJsonAsync($"/api/team-members/{id}/folders", new { folderIds = Array.Empty<Guid>() })).StatusCode);
        var member = await host.LoginAsync("member", "Reset-Password-1");
        // A role change ends the member's existing sessions, so the session from above is now
        // refused.
        var promoted = await (await Admin.PutAsJsonAsync($"/api/team-members/{id}/role", new { role = "Admin" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("Admin", "Full"), (promoted.GetProperty("role").GetString(), promoted.GetProperty("currentAccess").GetString()));
        Assert.Equal(HttpStatusCode.Unauthorized, (await member.GetAsync("/api/auth/me")).StatusCode);
        var impact = await Admin.GetFromJsonAsync<JsonElement>($"/api/team-members/{id}/removal-impact");
        Assert.Equal(2, impact.GetProperty("buckets").GetArrayLength());
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/api/team-members/{id}")).StatusCode);
        // A second delete finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.DeleteAsync($"/api/team-members/{id}")).StatusCode);
    }

    [Fact]
    public async Task WorkersPairAndAreApprovedAndRemoved()
    {
        var code = await (await Admin.PostAsync("/api/workers/pairing-code", null)).Content.ReadFromJsonAsync<CreatePairingCodeResponse>(CoordinatorHost.Json);
        Assert.Equal($"https://127.0.0.1:{host.WorkerPort}", code!.CoordinatorAddress);
        // A P-256 key stands for the worker's identity; its public key is sent as base64
        // SubjectPublicKeyInfo.
        using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new RegisterWorkerRequest(Guid.NewGuid(), "Test worker",
            new WorkerSystemInformation("Linux", "X64", "1.0.0", "test", "CPU", 4, 1 << 30, [], new WorkerStorageInformation("Ok", 10, 5), "Off"),
            0, new WorkerActiveProcessingCounts(0, 0, 0, 0), Convert.ToBase64String(identity.ExportSubjectPublicKeyInfo()), WorkerRegistrationProof.CreateNonce(), null);
        // The key comes from the pairing code and the client nonce. The authenticator is computed
        // while PairingAuthenticator is still null, then set with a copy of the request.
        var key = WorkerRegistrationProof.DeriveKey(code.Code, request.ClientNonce);
        request = request with { PairingAuthenticator = WorkerRegistrationProof.CreateRequestAuthenticator(key, request) };
        using var worker = CoordinatorHost.NewClient(host.WorkerPort);
        var registered = await (await worker.PostAsJsonAsync("/api/worker-registration/register", request, CoordinatorHost.Json)).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<RegisterWorkerResponse>(CoordinatorHost.Json);
        Assert.Equal(WorkerRegistrationState.Pending, registered!.RegistrationStatus);
        // The response authenticator covers the status, fingerprint, admin address and proxy
        // resolution, and ties them to this worker's id, public key and nonce.
        Assert.True(WorkerRegistrationProof.Verify(WorkerRegistrationProof.CreateResponseAuthenticator(key, registered.RegistrationStatus,
            registered.CoordinatorCertificateFingerprint, registered.CoordinatorAdminWebAddress, registered.ProxyResolution, request.WorkerId,
            request.PublicKey, request.ClientNonce), registered.ResponseAuthenticator));
        // A used code does not pair a second time.
        Assert.Equal(HttpStatusCode.BadRequest, (await worker.PostAsJsonAsync("/api/worker-registration/register", request, CoordinatorHost.Json)).StatusCode);
        Assert.Equal("Pending", (await WorkerAsync(request.WorkerId)).GetProperty("registrationState").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PostAsync($"/api/workers/{request.WorkerId}/approve", null)).StatusCode);
        var nonce = WorkerRegistrationProof.CreateNonce();
        // Status queries are signed with the identity key over the worker id and a fresh nonce.
        var signature = Convert.ToBase64String(identity.SignData(WorkerIdentityProof.RegistrationStatus(request.WorkerId, nonce), HashAlgorithmName.SHA256));
        var state = await (await worker.PostAsJsonAsync("/api/worker-registration/status", new GetWorkerRegistrationRequest(request.WorkerId, nonce, signature)))
            .Content.ReadFromJsonAsync<GetWorkerRegistrationResponse>(CoordinatorHost.Json);
        Assert.Equal(WorkerRegistrationState.Approved, state!.RegistrationStatus);
        // A signature that does not verify is unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await worker.PostAsJsonAsync("/api/worker-registration/status", new GetWorkerRegistrationRequest(request.WorkerId, nonce, "AAAA"))).StatusCode);
        // The approved worker signs the connection challenge and is then online.
        using var connection = new ClientWebSocket();
        connection.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        await connection.ConnectAsync(new Uri($"wss://127.0.0.1:{host.WorkerPort}/connections/workers?workerId={request.WorkerId}"), default);
        // The coordinator speaks first with a challenge carrying the nonce to sign.
        var challenge = await ReceiveAsync(connection);
        await connection.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new WorkerConnectionMessage("Authenticate", Signature: Convert.ToBase64String(
            identity.SignData(WorkerIdentityProof.ConnectionChallenge(request.WorkerId, challenge.Nonce!), HashAlgorithmName.SHA256))), CoordinatorHost.Json),
            WebSocketMessageType.Text, true, default);
        Assert.Equal(("Challenge", "Authenticated"), (challenge.Type, (await ReceiveAsync(connection)).Type));
        Assert.Equal("Online", (await WorkerAsync(request.WorkerId)).GetProperty("connectionState").GetString());
        // A status that arrives in two frames is joined and applied, and the worker stays connected.
        var status = JsonSerializer.SerializeToUtf8Bytes(new WorkerConnectionMessage("Status", Status: new WorkerStatusUpdate(
            request.SystemInformation with { CpuModel = "Split CPU" }, 0, new WorkerActiveProcessingCounts(0, 0, 0, 0))), CoordinatorHost.Json);
        // The first 40 bytes go out with endOfMessage false; the rest completes the message.
        await connection.SendAsync(status.AsMemory(0, 40), WebSocketMessageType.Text, false, default);
        await connection.SendAsync(status.AsMemory(40), WebSocketMessageType.Text, true, default);
        await CoordinatorHost.WaitAsync(async () => (await WorkerAsync(request.WorkerId)).GetProperty("systemInformation").GetProperty("cpuModel").GetString() == "Split CPU" ? "applied" : null, 10);
        Assert.Equal("Online", (await WorkerAsync(request.WorkerId)).GetProperty("connectionState").GetString());
        // A worker with no work assigned reports zero impact.
        Assert.Equal(new WorkerRemovalImpact(0, 0), await Admin.GetFromJsonAsync<WorkerRemovalImpact>($"/api/workers/{request.WorkerId}/removal-impact"));
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/api/workers/{request.WorkerId}")).StatusCode);
        Assert.DoesNotContain((await Admin.GetFromJsonAsync<JsonElement>("/api/workers")).GetProperty("workers").EnumerateArray(),
            item => item.GetProperty("id").GetString() == request.WorkerId.ToString("D"));
        // The fixture's live update stream reports the removal as WorkerChanged for this worker.
        await CoordinatorHost.WaitAsync(() => Task.FromResult(host.Updates.Any(update => update.GetProperty("type").GetString() == "WorkerChanged" &&
            update.GetProperty("entityId").GetGuid() == request.WorkerId) ? "seen" : null), 10);
    }

    [Fact]
    public async Task SettingsStorageNetworkLogsAndAbout()
    {
        var storage = await Admin.GetFromJsonAsync<JsonElement>("/api/settings/storage");
        // The defaults are 720p and a Proxies folder under the storage root.
        Assert.Equal(("720p", Path.Combine(host.Root, "storage", "Proxies")), (storage.GetProperty("proxyResolution").GetString(), storage.GetProperty("proxyStoragePath").GetString()));
        var saved = await (await Admin.PutAsJsonAsync("/api/settings/storage", new { resolution = "1080p" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("1080p", saved.GetProperty("proxyResolution").GetString());
        Assert.True((await Admin.GetFromJsonAsync<JsonElement>("/api/settings/logs")).GetProperty("fileCount").GetInt32() > 0);
        using var zip = new ZipArchive(await Admin.GetStreamAsync("/api/settings/logs/download"));
        Assert.Contains(zip.Entries, entry => entry.Name.EndsWith(".log"));
        // Clearing the logs reports the count left, which is 0.
        Assert.Equal(0, (await (await Admin.DeleteAsync("/api/settings/logs")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("fileCount").GetInt32());
        Assert.Equal("Coordinator", (await Admin.GetFromJsonAsync<JsonElement>("/api/about")).GetProperty("component").GetString());
        Assert.Equal("Online", (await Admin.GetFromJsonAsync<JsonElement>("/api/coordinator/status")).GetProperty("mode").GetString());
    }

    [Fact]
    public async Task DiscoveryAnswersOverHttpsAndMdnsAndAdminsGetLiveUpdates()
    {
        using var worker = CoordinatorHost.NewClient(host.WorkerPort);
        Assert.Equal(new CoordinatorDiscoveryProbe("Nexus", Environment.MachineName, host.WorkerPort, host.AdminPort),
            await worker.GetFromJsonAsync<CoordinatorDiscoveryProbe>("/api/discovery"));
        // The responder shares port 5353 with any other coordinator here, so any coordinator's answer counts.
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The query goes to 5353 on loopback; the answer must arrive within 5 seconds.
        await socket.SendAsync(DnsServiceMessage.CreateQuery(), new IPEndPoint(IPAddress.Loopback, 5353));
        var answer = await socket.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(DnsServiceMessage.TryReadResponse(answer.Buffer, out var name, out var address, out var port));
        Assert.True(name.EndsWith("._nexus-coordinator._tcp.local") && port > 0 && address.AddressFamily == AddressFamily.InterNetwork);
        var id = await AddMemberAsync("watched", "Editor");
        // Changing a member's folders sends MediaVisibilityChanged for that member to admins.
        await Admin.PutAsJsonAsync($"/api/team-members/{id}/folders", new { folderIds = Array.Empty<Guid>() });
        await CoordinatorHost.WaitAsync(() => Task.FromResult(host.Updates.Any(update => update.GetProperty("type").GetString() == "MediaVisibilityChanged" &&
            update.GetProperty("entityId").GetGuid() == id) ? "seen" : null), 10);
    }

    [Fact]
    public async Task RoutesAnswerOnlyOnTheirListenerAndLocalControlNeedsTheToken()
    {
        using var worker = CoordinatorHost.NewClient(host.WorkerPort);
        worker.DefaultRequestHeaders.Authorization = Admin.DefaultRequestHeaders.Authorization;
        // Admin routes are not mapped on the worker listener, local routes are not mapped on
        // admin, and admin routes are not mapped on local control.
        Assert.Equal(HttpStatusCode.NotFound, (await worker.GetAsync("/api/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync("/api/local/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.LocalAsync(HttpMethod.Get, "/api/about")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.LocalAsync(HttpMethod.Get, "/api/local/status", token: "wrong")).StatusCode);
        // No token header at all is also unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Local.GetAsync($"http://127.0.0.1:{host.LocalPort}/api/local/setup")).StatusCode);
    }

    [Fact]
    public async Task SessionsAndTheAdminRoleGuardRoutes()
    {
        using var anonymous = CoordinatorHost.NewClient(host.AdminPort);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/team-members")).StatusCode);
        anonymous.DefaultRequestHeaders.Authorization = new("Bearer", "not-a-session");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/auth/me")).StatusCode);
        await AddMemberAsync("editor", "Editor");
        using var editor = await host.LoginAsync("editor", "Member-Password-1");
        Assert.Equal(HttpStatusCode.OK, (await editor.GetAsync("/api/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.GetAsync("/api/team-members")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.PostAsync("/api/workers/pairing-code", null)).StatusCode);
    }

    [Fact]
    public async Task WrongPasswordsAreRefusedAndThrottled()
    {
        await AddMemberAsync("guessed", "Editor");
        using var client = CoordinatorHost.NewClient(host.AdminPort);
        // "GUESSED" counts against "guessed", so login names are matched without case.
        for (var attempt = 0; attempt < LoginThrottle.MaximumFailures; attempt++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { loginName = "GUESSED", password = "Wrong-Password-1" })).StatusCode);
        // Blocked now, even with the right password; another account is not.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await client.PostAsJsonAsync("/api/auth/login", new { loginName = "guessed", password = "Member-Password-1" })).StatusCode);
        // The block is per account: admin still gets 401, not 429.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { loginName = "admin", password = "Wrong-Password-1" })).StatusCode);
        // Time starts at the Unix epoch. Moving it forward by exactly Window lifts the block.
        var clock = new ManualClock();
        var throttle = new LoginThrottle(clock);
        for (var attempt = 0; attempt < LoginThrottle.MaximumFailures; attempt++) throttle.RecordFailure("key");
        Assert.True(throttle.IsBlocked("key"));
        clock.Now += LoginThrottle.Window;
        Assert.False(throttle.IsBlocked("key"));
    }

    [Fact]
    public async Task PasswordAndUsernameRulesHold()
    {
        // Twelve characters is the shortest password accepted; 11 and 129 are refused.
        Assert.Null(PasswordRules.Validate("twelve chars"));
        Assert.NotNull(PasswordRules.Validate("eleven char"));
        Assert.NotNull(PasswordRules.Validate(new string('x', 129)));
        Assert.Equal("ann.b_c-1", UsernameRules.Normalize("  Ann.B_c-1 "));
        // Refused usernames: two characters, spaces, a leading underscore, an @, and 65
        // characters.
        foreach (var bad in new[] { "ab", "a b c", "_ann", "ann@example.com", new string('a', 65) })
            Assert.Throws<InvalidOperationException>(() => UsernameRules.Normalize(bad));
        var response = await Admin.PostAsJsonAsync("/api/team-members", new { displayName = "Bad", username = "bad name", email = "bad@example.com", role = "Editor", password = "Member-Password-1" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        response = await Admin.PostAsJsonAsync("/api/team-members", new { displayName = "Bad", username = "short", email = "short@example.com", role = "Editor", password = "short" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public void WorkerAddressesAreNormalized()
    {
        // A bare host gains https, port 55279 and a trailing slash; an explicit https port is
        // kept; http and blank input are refused.
        Assert.Equal("https://127.0.0.1:55279/", CoordinatorWorkerAddress.Normalize(" 127.0.0.1 ").ToString());
        Assert.Equal("https://127.0.0.1:56100/", CoordinatorWorkerAddress.Normalize("https://127.0.0.1:56100/").ToString());
        Assert.Equal(443, CoordinatorWorkerAddress.Normalize("https://coordinator").Port);
        Assert.Throws<InvalidOperationException>(() => CoordinatorWorkerAddress.Normalize("http://127.0.0.1:55279"));
        Assert.Throws<InvalidOperationException>(() => CoordinatorWorkerAddress.Normalize(" "));
    }

    private async Task<Guid> AddMemberAsync(string username, string role)
    {
        var response = await Admin.PostAsJsonAsync("/api/team-members",
            new { displayName = username, username, email = $"{username}@example.com", role, password = "Member-Password-1" });
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    private static async Task<WorkerConnectionMessage> ReceiveAsync(ClientWebSocket socket)
    {
        var buffer = new byte[65_536];
        var result = await socket.ReceiveAsync(buffer, default);
        return JsonSerializer.Deserialize<WorkerConnectionMessage>(buffer.AsSpan(0, result.Count), CoordinatorHost.Json)!;
    }

    /// <summary>
    /// Single throws if the worker is missing or listed twice.
    /// </summary>
    private async Task<JsonElement> WorkerAsync(Guid id) =>
        (await Admin.GetFromJsonAsync<JsonElement>("/api/workers")).GetProperty("workers").EnumerateArray().Single(item => item.GetProperty("id").GetString() == id.ToString("D"));

    /// <summary>
    /// A clock that moves only when Now is set, so the throttle window can be crossed without
    /// waiting.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
