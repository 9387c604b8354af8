/*
 * Value record holding a companion's username, login type and registration timestamp, all as
 * strings.
 */
namespace TorlaVel;

internal record CompanionProfile(string Username, string LoginType, string RegisteredAt);
