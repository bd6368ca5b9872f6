/*
 * Builds the byte payloads for worker identity proofs, one for registration status and one for the
 * connection challenge.
 */
using System.Text;

namespace Nexus.Contracts.Workers;

public static class WorkerIdentityProof
{
    public static byte[] RegistrationStatus(Guid workerId, string nonce)
    {
        // The distinct versioned prefixes keep the two payloads different even for the same worker
        // id and nonce.
        return Encoding.UTF8.GetBytes($"registration-status.v1\n{workerId:D}\n{nonce}");
    }

    public static byte[] ConnectionChallenge(Guid workerId, string nonce)
    {
        return Encoding.UTF8.GetBytes($"worker-connection.v1\n{workerId:D}\n{nonce}");
    }
}
