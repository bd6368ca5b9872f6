using Nexus.SystemInformation;

namespace Nexus.Clients.Desktop;

public static class ClientAiCapability
{
    /// <summary>
    /// 4096 MB equals 4 GB of GPU memory.
    /// </summary>
    private const long RequiredGpuMemoryMegabytes = 4096;

    /// <summary>
    /// Supported when any one NVIDIA GPU meets the limit on its own; memory is not summed across
    /// cards.
    /// </summary>
    public static async Task<bool> IsSupportedAsync(CancellationToken cancellationToken)
    {
        // Awaited inside the catch blocks of async void handlers, so a failed or cancelled probe
        // counts as not supported rather than throwing there.
        try
        {
            return (await NvidiaGpuReader.ReadAsync(cancellationToken))
                .Any(gpu => gpu.TotalMemoryMegabytes >= RequiredGpuMemoryMegabytes);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
