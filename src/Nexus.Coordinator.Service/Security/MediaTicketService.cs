using System.Security.Cryptography;
using System.Text;

namespace Nexus.Coordinator.Service.Security;

/// <summary>
/// Short-lived signed tickets that let a browser load media URLs (img, video) without a bearer
/// header. A ticket is "userId.expiryTicks.signature", signed with a key made at process start.
/// </summary>
public sealed class MediaTicketService(TimeProvider clock)
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public string Create(Guid userId)
    {
        var payload = $"{userId:N}.{clock.GetUtcNow().Add(Lifetime).UtcTicks}";
        return payload + "." + Sign(payload);
    }

    public bool TryReadUser(string? ticket, out Guid userId)
    {
        userId = Guid.Empty;
        var parts = (ticket ?? string.Empty).Split('.');
        if (parts.Length != 3 || !Guid.TryParseExact(parts[0], "N", out var user) || !long.TryParse(parts[1], out var expires))
            return false;
        var expected = Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1]));
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(parts[2])) ||
            clock.GetUtcNow().UtcTicks >= expires)
            return false;
        userId = user;
        return true;
    }

    private string Sign(string payload)
        => Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload)));
}
