/*
 * A base launcher error that carries only a message, plus one sealed subtype that can be caught on
 * its own.
 */
namespace MM2KLauncher.Core;

public class LauncherException : Exception
{
    public LauncherException(string message) : base(message) { }
}

public sealed class NoReleaseException : LauncherException
{
    public NoReleaseException(string message) : base(message) { }
}
