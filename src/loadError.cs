/*
 * Delegate type for handlers that take one message string and return nothing.
 */
namespace LantaTec
{
    public delegate void loadError(string message);
}
