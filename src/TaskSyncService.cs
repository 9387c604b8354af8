/*
 * Outcome codes and result for a task sync. The shared Failed instance carries no game mode and an
 * empty task list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVel;

internal enum TaskSyncStatus
{
    Failed,
    Success,
    ProfileMissing,
    Unauthorized
}

internal sealed record TaskSyncResult(TaskSyncStatus Status, string? GameMode, IReadOnlyList<SyncedTask> Tasks)
{
    public static readonly TaskSyncResult Failed = new(TaskSyncStatus.Failed, null, Array.Empty<SyncedTask>());
}
