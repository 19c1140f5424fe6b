/*
 * Names where an app is installed: internal or external memory.
 */
namespace Zalnenor
{
    internal enum AdbAppLocation
    {
        InternalMemory,
        ExternalMemory
    }
}
