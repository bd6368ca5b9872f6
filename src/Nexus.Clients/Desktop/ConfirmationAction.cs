/*
 * Lists the kinds of action that a confirmation can refer to.
 */
namespace Nexus.Clients.Desktop;

public enum ConfirmationAction { General, Pair, Restart, Ai, Remove, Setup, About }
