/*
 * A sealed exception type that carries only a message, passed unchanged to Exception.
 */
namespace Outcrop;

public sealed class SessionExpiredException : Exception
{
    public SessionExpiredException(string message) : base(message)
    {
    }
}
