/*
 * Names the eleven readiness states that a value of this enum can take.
 */
namespace MM2KLauncher.Core;

public enum Readiness
{
    NoGame,
    GameRunning,
    NotConfigured,
    Offline,
    NoRelease,
    NeedsInvite,
    LauncherOutdated,
    WrongBuild,
    NotInstalled,
    UpdateAvailable,
    Ready,
}
