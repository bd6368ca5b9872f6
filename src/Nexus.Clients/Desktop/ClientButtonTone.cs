/*
 * Lists the filled-button tones; the AI setup dialog uses Ice and Purple.
 */
namespace Nexus.Clients.Desktop;

public enum ClientButtonTone { Accent, Cyan, Purple, Ice, Secondary, Warning, Danger, Success }
