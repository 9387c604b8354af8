namespace TorlaVel;

/// <summary>How the update dialog ended; only DeclinedSnooze lets the app go on running.</summary>
internal enum UpdateOutcome
{
    DeclinedSnooze,
    DeclinedMustExit,
    InstallerStarted,
}
