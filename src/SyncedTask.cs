namespace TorlaVel;

/// <summary>
/// A task the website marked as completed; <see cref="Name"/> is shown in the activity list.
/// </summary>
internal sealed record SyncedTask(string Id, string Name);
