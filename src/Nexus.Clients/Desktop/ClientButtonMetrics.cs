using Avalonia;

namespace Nexus.Clients.Desktop;

/// <summary>
/// Shared sizing for card action buttons.
/// </summary>
public static class ClientButtonMetrics
{
    /// <summary>Card footer actions share one click width.</summary>
    public const double CardActionWidth = 120;

    /// <summary>Every card button keeps the same padding.</summary>
    public static Thickness CardActionPadding => new(14, 9);
}
