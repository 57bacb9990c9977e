// Replacement for .NET Framework's Microsoft.VisualBasic.Devices.Computer, which is Windows-only and absent here.
// It holds only what OpticsDevice.InitDevice calls: Computer.Ports.OpenSerialPort.
using System.IO.Ports;
namespace Microsoft.VisualBasic.Devices
{
    public class Computer
    {
        public Ports Ports { get; } = new Ports();
    }

    public class Ports
    {
        // Creates the port with these settings and opens it; Open throws when the port will not open.
        public SerialPort OpenSerialPort(string PortName, int BaudRate, Parity Parity, int DataBits, StopBits StopBits)
        {
            SerialPort Port = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits);
            Port.Open();
            return Port;
        }
    }
}
