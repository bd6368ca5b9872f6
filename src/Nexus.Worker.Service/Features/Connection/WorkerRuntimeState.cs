/*
 * Holds connection state shared across threads, using volatile reads and writes without locks.
 */
using Nexus.Contracts.SharedFolders;

namespace Nexus.Worker.Service.Features.Connection;

public sealed class WorkerRuntimeState
{
    private int online;
    private string proxyResolution = ProxyResolutions.Default;
    private string? transferToken;
    private CancellationTokenSource reconnect = new();

    public bool IsOnline
    {
        get => Volatile.Read(ref online) == 1;

        set => Volatile.Write(ref online, value ? 1 : 0);
    }

    public string ProxyResolution
    {
        get => Volatile.Read(ref proxyResolution);

        set => Volatile.Write(ref proxyResolution, value);
    }

    public string? TransferToken
    {
        get => Volatile.Read(ref transferToken);

        set => Volatile.Write(ref transferToken, value);
    }

    public CancellationToken ReconnectToken => Volatile.Read(ref reconnect).Token;

    public void RequestReconnect()
    {
        IsOnline = false;
        TransferToken = null;
        // Installs a fresh source before cancelling the old one, so later reads of ReconnectToken
        // get an uncancelled token while holders of the previous token are signalled.
        Interlocked.Exchange(ref reconnect, new CancellationTokenSource()).Cancel();
    }
}
