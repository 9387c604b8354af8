/*
 * Immutable record pairing a task identifier with a game mode string.
 */
namespace TorlaVel;

internal sealed record PendingTask(string TaskId, string GameMode);
