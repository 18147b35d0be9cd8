/*
 * Delegate type for handlers with no parameters and no return value, the same shape as
 * loadFinished.
 */
namespace LantaTec
{
    public delegate void loadStarted();
}
