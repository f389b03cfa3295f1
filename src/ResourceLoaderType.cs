/*
 * Lists four kinds of resource loader: Local, Delayed, Cdn and Remote.
 */
namespace Elravan.Rambo.Resources
{
    public enum ResourceLoaderType
    {
        Local,
        Delayed,
        Cdn,
        Remote
    }
}
