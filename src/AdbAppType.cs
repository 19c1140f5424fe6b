/*
 * Classifies an app by origin: system, privileged, third-party or unknown.
 */
namespace Zalnenor
{
    internal enum AdbAppType
    {
        Unknown,
        System,
        Privileged,
        ThirdParty
    }
}
