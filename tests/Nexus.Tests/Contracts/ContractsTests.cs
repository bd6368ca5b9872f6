using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Workers;

namespace Nexus.Tests.Contracts;

public sealed class ContractsTests
{
    [Fact]
    public void AiMachineStatusFromMapsUnknownStatesToErrorAndCleansGroups()
    {
        // Ten groups with 71-character names. The first is "Ready" and the rest are an unknown
        // state; each has ReadyBytes -1 and a total of 5.
        var groups = Enumerable.Range(0, 10)
            .Select(index => (new string('g', 70) + index, index == 0 ? "Ready" : "Bogus", (long?)-1, (long?)5));
        // "NotAState" is not a readiness value, so the machine state falls back to Error.
        var status = AiMachineStatus.From(true, "NotAState", 1, 2, null, groups);

        Assert.Equal(AiReadiness.Error, status.State);
        // The list is cut to MaxPreparationGroups and each name to MaxGroupNameLength.
        Assert.Equal(AiMachineStatus.MaxPreparationGroups, status.PreparationGroups.Count);
        Assert.Equal(AiMachineStatus.MaxGroupNameLength, status.PreparationGroups[0].Name.Length);
        Assert.Equal(AiPreparationState.Ready, status.PreparationGroups[0].State);
        Assert.Equal(AiPreparationState.Error, status.PreparationGroups[1].State);
        // A negative ReadyBytes is dropped to null.
        Assert.Null(status.PreparationGroups[0].ReadyBytes);
    }

    [Fact]
    public void LocalAiStatusIsCompleteOnlyWhenEveryGroupIsReadyOrNotApplicable()
    {
        AiPreparationGroup Group(AiPreparationState state) => new("g", state, null, null);
        // An empty group list does not count as complete.
        Assert.False(new LocalAiStatus(true, AiReadiness.Ready, null, null, null, []).PreparationComplete);
        Assert.True(new LocalAiStatus(true, AiReadiness.Ready, null, null, null,
            [Group(AiPreparationState.Ready), Group(AiPreparationState.NotApplicable)]).PreparationComplete);
        Assert.False(new LocalAiStatus(true, AiReadiness.Ready, null, null, null,
            [Group(AiPreparationState.Ready), Group(AiPreparationState.Error)]).PreparationComplete);
    }

    [Fact]
    public void LocalControlTokenMatchesOnlyItsOwnValue()
    {
        var token = LocalControlToken.Create();
        Assert.True(token.Matches(token.Value));
        Assert.False(token.Matches(LocalControlToken.Create().Value));
        Assert.False(token.Matches(null));
        // Input that is not base64 gives false instead of throwing.
        Assert.False(token.Matches("not base64!"));
    }

    [Fact]
    public void RegistrationProofVerifiesOnlyWithTheSamePairingCode()
    {
        var nonce = WorkerRegistrationProof.CreateNonce();
        var request = new RegisterWorkerRequest(
            Guid.NewGuid(), "worker",
            new WorkerSystemInformation("os", "x64", "1", "1", "cpu", 4, 1024, [], new WorkerStorageInformation("Ok", 1, 1), "Off"),
            0, WorkerActiveProcessingCounts.Empty, "key", nonce, null);
        // The key is derived from "ab-12", yet "AB12" verifies below, so case and the dash do not
        // change the derived key.
        var sent = WorkerRegistrationProof.CreateRequestAuthenticator(WorkerRegistrationProof.DeriveKey("ab-12", nonce), request);

        Assert.True(WorkerRegistrationProof.Verify(
            WorkerRegistrationProof.CreateRequestAuthenticator(WorkerRegistrationProof.DeriveKey("AB12", nonce), request), sent));
        Assert.False(WorkerRegistrationProof.Verify(
            WorkerRegistrationProof.CreateRequestAuthenticator(WorkerRegistrationProof.DeriveKey("CD34", nonce), request), sent));
        // An empty authenticator never verifies.
        Assert.False(WorkerRegistrationProof.Verify(sent, ""));
    }
}
