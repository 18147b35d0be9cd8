/*
 * Delegate type for handlers with no parameters and no return value, the same shape as
 * loadStarted.
 */
namespace LantaTec
{
    public delegate void loadFinished();

}
