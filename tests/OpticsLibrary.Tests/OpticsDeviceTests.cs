using System.Linq;
using OpticsLib;
using Xunit;
namespace OpticsLibrary.Tests
{
    public class OpticsDeviceTests
    {
        [Fact]
        public void InitDeviceReturns01WhenThePortWillNotOpen()
        {
            Assert.Equal(0x01, new OpticsDevice().InitDevice("/dev/no-such-port"));
        }

        [Fact]
        public void AccessDeviceWithAnUnhandledDevIDReturnsTheDebugFill()
        {
            byte[] Data = new OpticsDevice().AccessDevice(3, 0, 0, 0, 0, 0);
            Assert.Equal(257, Data.Length);
            Assert.All(Data, b => Assert.Equal(0xA5, b));
        }
    }
}
