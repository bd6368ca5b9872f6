/*
 * Persisted identity and pairing data for the worker: its key pair bytes, coordinator addresses
 * and certificate fingerprint, proxy resolution, AI switch and registration state.
 */
using Nexus.Contracts.Workers;

namespace Nexus.Worker.Service.Data;

public sealed class WorkerSettings
{
	public int Id { get; set; }
	public bool SetupComplete { get; set; }
	public Guid WorkerId { get; set; }
	public required string Name { get; set; }
	public required byte[] PrivateKey { get; set; }
	public required byte[] PublicKey { get; set; }
	public required string CoordinatorAddress { get; set; }
	public required string CoordinatorAdminWebAddress { get; set; }
	public required string CoordinatorCertificateFingerprint { get; set; }
	public required string ProxyResolution { get; set; }
	/// <summary>
	/// WorkerAiService reads and writes this flag; ResumeAsync starts model provisioning only when
	/// it is true.
	/// </summary>
	public bool AiEnabled { get; set; }
	public WorkerRegistrationState RegistrationState { get; set; }
	public DateTimeOffset CreatedAt { get; set; }
}
