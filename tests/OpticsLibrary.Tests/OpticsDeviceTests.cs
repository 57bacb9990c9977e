using System;
using System.Threading.Tasks;
using OpticsLib;
using UsbIssStandIn;
using Xunit;
namespace OpticsLibrary.Tests
{
    public class OpticsDeviceTests
    {
        // An OpticsDevice set up on the port of a stand-in of its own
        static OpticsDevice Started()
        {
            OpticsDevice Device = new OpticsDevice();
            // A nonzero result fails the test here, before any access is tried.
            Assert.Equal(0x00, Device.InitDevice(StandIn.Start()));
            return Device;
        }

        // What a read returns: 256 bytes, 00 but for those given, then status 01
        static byte[] Read(params (int Offset, byte Value)[] Bytes)
        {
            byte[] Data = new byte[257];
            foreach ((int Offset, byte Value) in Bytes)
            {
                Data[Offset] = Value;
            }
            Data[256] = 0x01;
            return Data;
        }

        [Fact]
        public void InitDeviceReturns01WhenThePortWillNotOpenAndTimesOutWhenTheAdapterDoesNotAnswer()
        {
            Assert.Equal(0x01, new OpticsDevice().InitDevice("/dev/no-such-port"));
            // A new pseudo-terminal's master side opens as a port, but nothing answers on it
            Task<byte> Init = Task.Run(() => new OpticsDevice().InitDevice("/dev/ptmx"));
            // Task.Wait wraps the task's exception in an AggregateException. If InitDevice is
            // still waiting after 5000 ms, Wait returns false and throws nothing, and
            // Assert.Throws fails, so InitDevice must give up sooner.
            Assert.IsType<TimeoutException>(Assert.Throws<AggregateException>(() => Init.Wait(5000)).InnerException);
        }

        [Fact]
        public void AccessDeviceWithAnUnhandledDevIDReturnsTheDebugFill()
        {
            // No InitDevice call is made, so device id 3 is answered without any port.
            byte[] Data = new OpticsDevice().AccessDevice(3, 0, 0, 0, 0, 0);
            Assert.Equal(257, Data.Length);
            Assert.All(Data, b => Assert.Equal(0xA5, b));
        }

        [Fact]
        public void SFPWritesReadBackFromA0hAndA2hEachInItsOwnMemory()
        {
            OpticsDevice Device = Started();
            Assert.Equal(0x01, Device.AccessDevice(0, 1, 0, 0, 0x14, 0x41)[256]);
            Assert.Equal(0x01, Device.AccessDevice(0, 1, 1, 0, 0xFF, 0x42)[256]);
            Assert.Equal(Read((0x14, 0x41)), Device.AccessDevice(0, 0, 0, 0, 0, 0));
            Assert.Equal(Read((0xFF, 0x42)), Device.AccessDevice(0, 0, 1, 0, 0, 0));
        }

        [Fact]
        public void XFPWritesReadBackFromTheirOwnPage()
        {
            OpticsDevice Device = Started();
            Assert.Equal(0x01, Device.AccessDevice(1, 1, 0, 1, 0x80, 0x11)[256]);
            Assert.Equal(0x01, Device.AccessDevice(1, 1, 0, 2, 0xFF, 0x22)[256]);
            Assert.Equal(Read((0x7F, 1), (0x80, 0x11)), Device.AccessDevice(1, 0, 0, 1, 0, 0));
            Assert.Equal(Read((0x7F, 2), (0xFF, 0x22)), Device.AccessDevice(1, 0, 0, 2, 0, 0));
        }

        [Fact]
        public void XFPPasswordIsEnteredOnlyWhenEnabledAndBeforeWritingPages1And2()
        {
            OpticsDevice Device = Started();
            byte[] Location = { 0x7B, 0x7C, 0x7D, 0x7E };
            byte[] Password = { 0x01, 0x02, 0x03, 0x04 };
            Device.SetXFPPasswordAndEnableUseOfPassword(Location, Password);
            Device.XFPDisableUseOfPassword();
            Device.AccessDevice(1, 1, 0, 1, 0x80, 0x11);
            Device.SetXFPPasswordAndEnableUseOfPassword(Location, Password);
            Device.AccessDevice(1, 1, 0, 0, 0x80, 0x11);
            // Byte 7F reads 00 although the earlier page-1 write left it at 01, so page-0 access
            // rewrites the page select. 7B-7E stay 00: the password was disabled for the page-1
            // write, and the page-0 write does not enter it.
            Assert.Equal(Read((0x80, 0x11)), Device.AccessDevice(1, 0, 0, 0, 0, 0));

            Device.AccessDevice(1, 1, 0, 1, 0x80, 0x11);
            Device.SetXFPPasswordAndEnableUseOfPassword(new byte[] { 0x70, 0x71, 0x72, 0x73 }, Password);
            Device.AccessDevice(1, 1, 0, 2, 0x80, 0x22);
            // The page-1 write entered the password at 7B-7E, and the page-2 write entered it at
            // the new location 70-73. Both are in lower memory, so this page-2 read sees both
            // copies, while the 0x11 written to page 1 does not show.
            Assert.Equal(Read((0x70, 1), (0x71, 2), (0x72, 3), (0x73, 4), (0x7B, 1), (0x7C, 2), (0x7D, 3), (0x7E, 4), (0x7F, 2), (0x80, 0x22)), Device.AccessDevice(1, 0, 0, 2, 0, 0));
        }

        [Fact]
        public void DDMWritesReadBackInPlace()
        {
            OpticsDevice Device = Started();
            Assert.Equal(0x01, Device.AccessDevice(2, 1, 0, 0, 0x05, 0x77)[256]);
            Assert.Equal(0x01, Device.AccessDevice(2, 1, 0, 0, 0xFF, 0x78)[256]);
            Assert.Equal(Read((0x05, 0x77), (0xFF, 0x78)), Device.AccessDevice(2, 0, 0, 0, 0, 0));
        }
    }
}
