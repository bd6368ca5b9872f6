/*
 * Enums for AI and proxy processing stages, media file kinds and catalog status; each member's
 * number follows declaration order from zero.
 */
namespace Nexus.Contracts.Media;

public enum AiState
{
    Pending,
    Processing,
    Ready,
    Failed,
}

public enum ProxyState
{
    Pending,
    Processing,
    Ready,
    Failed,
}

public enum MediaFileType
{
    Video,
    Image,
    Audio,
}

public enum MediaCatalogStatus
{
    Pending,
    Processing,
    Ready,
    Error,
    Missing,
}
