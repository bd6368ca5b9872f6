/*
 * Derives a shared 32-byte key from a pairing code and a random nonce with PBKDF2-SHA256, then
 * computes HMAC-SHA256 authenticators over the registration request and response fields. Both
 * sides must call DeriveKey with the same code and the CreateNonce value before building
 * authenticators, and Verify compares two Base64 authenticators in fixed time.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Nexus.Contracts.Workers;

public static class WorkerRegistrationProof
{
    /// <summary>
    /// Versioned label placed before the decoded nonce bytes to form the PBKDF2 salt, so each nonce
    /// gives a different key.
    /// </summary>
    private static readonly byte[] SaltPrefix = "Nexus.WorkerRegistration.v1"u8.ToArray();
    private const int Iterations = 600_000;

    public static string CreateNonce()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The code is normalized first, so differently formatted entries of the same code give the
    /// same key; a nonce that is not valid Base64 throws FormatException.
    /// </summary>
    public static byte[] DeriveKey(string pairingCode, string nonce)
        => Rfc2898DeriveBytes.Pbkdf2(
            NormalizeCode(pairingCode),
            SaltPrefix.Concat(Convert.FromBase64String(nonce)).ToArray(),
            Iterations,
            HashAlgorithmName.SHA256,
            32);

    /// <summary>
    /// The system information is reduced to a SHA-256 hex digest of its JSON form, and the leading
    /// label keeps request and response MACs distinct.
    /// </summary>
    public static string CreateRequestAuthenticator(byte[] key, RegisterWorkerRequest request)
        => CreateMac(
            key,
            "register-request.v1",
            request.WorkerId.ToString("D"),
            request.Name,
            request.PublicKey,
            request.ClientNonce,
            InformationDigest(request.SystemInformation),
            request.SharedFolderCount.ToString(),
            JsonSerializer.Serialize(request.ActiveProcessingCounts));

    public static string CreateResponseAuthenticator(
        byte[] key,
        WorkerRegistrationState status,
        string fingerprint,
        string adminWebAddress,
        string proxyResolution,
        Guid workerId,
        string publicKey,
        string nonce)
        => CreateMac(
            key,
            "register-response.v1",
            status.ToString(),
            fingerprint,
            adminWebAddress,
            proxyResolution,
            workerId.ToString("D"),
            publicKey,
            nonce);

    public static bool Verify(string expected, string actual)
    {
        if (string.IsNullOrWhiteSpace(actual)) return false;
        try
        {
            // Inputs whose decoded lengths differ return false rather than throwing.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(expected), Convert.FromBase64String(actual));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string NormalizeCode(string code)
        => new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string InformationDigest(WorkerSystemInformation information)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(information)));

    private static string CreateMac(byte[] key, params string[] values)
    {
        using var buffer = new MemoryStream();
        Span<byte> length = stackalloc byte[4];
        foreach (var value in values)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            // The length prefix keeps field boundaries unambiguous: ("ab","c") and ("a","bc")
            // produce different input bytes.
            BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            buffer.Write(length);
            buffer.Write(bytes);
        }

        return Convert.ToBase64String(HMACSHA256.HashData(key, buffer.ToArray()));
    }
}
