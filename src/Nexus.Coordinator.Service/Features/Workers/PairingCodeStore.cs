/*
 * Issues single-use pairing codes that expire after 15 minutes and matches worker registration
 * requests against them. Create stores a random 12-character code and returns it grouped in fours.
 * TryConsume derives a key from each live code and the client nonce, marks the first code whose
 * authenticator verifies as used, and returns that key. One lock guards the entry list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Nexus.Contracts.Workers;

namespace Nexus.Coordinator.Service.Features.Workers;

public sealed class PairingCodeStore
{
    private sealed record Entry(string Code, DateTimeOffset ExpiresAt)
    {
        public bool Used { get; set; }
    }

    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    private TimeProvider clock;
    private readonly object _gate = new();
    private readonly List<Entry> _entries = new();

    public PairingCodeStore(TimeProvider clock)
    {
        this.clock = clock;
    }

    public CreatePairingCodeResponse Create()
    {
        DateTimeOffset expiresAt = this.clock.GetUtcNow().AddMinutes(15);
        string code = GenerateCode();
        lock (this._gate)
        {
            // Expired and used entries are pruned only here, when a new code is added.
            this._entries.RemoveAll(item => item.ExpiresAt <= this.clock.GetUtcNow() || item.Used);
            this._entries.Add(new Entry(code, expiresAt));
        }

        return new CreatePairingCodeResponse(Format(code), expiresAt, null);
    }

    public byte[]? TryConsume(RegisterWorkerRequest request)
    {
        lock (this._gate)
        {
            // The request carries no code, so each unused, unexpired code is tried in turn.
            foreach (Entry entry in this._entries.Where(item =>
                         !item.Used && item.ExpiresAt > this.clock.GetUtcNow()))
            {
                byte[] wrappingKey;
                try
                {
                    wrappingKey = WorkerRegistrationProof.DeriveKey(entry.Code, request.ClientNonce);
                }
                catch (FormatException)
                {
                    // A FormatException returns null at once, without trying the remaining codes.
                    return null;
                }

                if (WorkerRegistrationProof.Verify(
                        WorkerRegistrationProof.CreateRequestAuthenticator(wrappingKey, request),
                        request.PairingAuthenticator))
                {
                    entry.Used = true;
                    return wrappingKey;
                }
            }
        }

        return null;
    }

    private static string GenerateCode()
    {
        Span<byte> value = stackalloc byte[12];
        RandomNumberGenerator.Fill(value);
        // Since 256 is a multiple of the 32-character alphabet, each character is equally likely,
        // which gives 60 random bits over 12 characters.
        return new string(value.ToArray().Select(item => Alphabet[item % Alphabet.Length]).ToArray());
    }

    /// <summary>
    /// For example, "ABCDEFGHJKLM" becomes "ABCD-EFGH-JKLM".
    /// </summary>
    private static string Format(string code) => $"{code[..4]}-{code.Substring(4, 4)}-{code[8..12]}";
}
