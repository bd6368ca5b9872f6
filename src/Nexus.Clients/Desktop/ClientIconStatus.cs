/*
 * Lists the client icon states and defines a source of restart requests.
 */
namespace Nexus.Clients.Desktop;

public enum ClientIconStatus { Online, Offline, SetupRequired }

public interface IClientRestartSource {
    event EventHandler? RestartRequested;
}
