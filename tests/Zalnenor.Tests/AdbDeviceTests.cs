using Xunit;

namespace Zalnenor.Tests
{
    public class AdbDeviceTests
    {
        [Fact]
        public void CreateFromHexStateMapsTheServersStateWord()
        {
            Assert.Equal("emulator-5554 Online", AdbDevice.CreateFromHexState("emulator-5554", "device").ToString());
            Assert.Equal("R58M No Permissions", AdbDevice.CreateFromHexState("R58M", "no permissions (missing udev rules? user is in the plugdev group)").ToString());
            Assert.Equal("X Unknown", AdbDevice.CreateFromHexState("X", "sleeping").ToString());
        }
    }
}
