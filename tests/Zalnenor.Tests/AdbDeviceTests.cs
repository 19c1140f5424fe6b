/*
 * Checks that CreateFromState maps server state words, including the no-permissions word with its
 * trailing hint and an unknown word that falls back to Unknown.
 */
using Xunit;

namespace Zalnenor.Tests
{
    public class AdbDeviceTests
    {
        [Fact]
        public void CreateFromStateMapsTheServersStateWord()
        {
            Assert.Equal("emulator-5554 Online", AdbDevice.CreateFromState("emulator-5554", "device").ToString());
            Assert.Equal("R58M No Permissions", AdbDevice.CreateFromState("R58M", "no permissions (missing udev rules? user is in the plugdev group)").ToString());
            Assert.Equal("X Unknown", AdbDevice.CreateFromState("X", "sleeping").ToString());
        }
    }
}
