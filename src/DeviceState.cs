/*
 * Lists the states a device can report, each tagged with a display text that GetDescription reads.
 */
using System.ComponentModel;

namespace Zalnenor
{
    internal enum DeviceState
    {
        [Description("Offline")]        Offline,
        [Description("BootLoader")]     BootLoader,
        [Description("Online")]         Online,
        [Description("Host")]           Host,
        [Description("Recovery")]       Recovery,
        /// <summary>
        /// This is the only member whose text differs from its name.
        /// </summary>
        [Description("No Permissions")] NoPermissions,
        [Description("Sideload")]       Sideload,
        [Description("Unauthorized")]   Unauthorized,
        [Description("Unknown")]        Unknown,
        [Description("None")]           None,
        [Description("Connecting")]     Connecting,
    }
}
