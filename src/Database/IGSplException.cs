/*
 * Declares an exception that exposes a stored routine's signalled error.
 */
namespace Telvovio.Support.Database
{
    public interface IGSplException
    {
        GSplError SplError { get; }
    }
}
