/*
 * Declares a sealed exception that carries only a message and adds no state of its own.
 */
namespace GarneZo.Launcher.Core;

public sealed class ServerConfigException : Exception
{
    public ServerConfigException(string message) : base(message)
    {
    }
}
