// Stand-in for the device: a USB-to-I2C adapter that takes Devantech USB-ISS command bytes, and the SFP, XFP and DDM
// modules behind it, served on a pseudo-terminal. Each module is plain memory, all 00 at the start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
namespace UsbIssStandIn
{
    public class StandIn
    {
        [DllImport("libc")] static extern int posix_openpt(int Flags);
        [DllImport("libc")] static extern int grantpt(int Fd);
        [DllImport("libc")] static extern int unlockpt(int Fd);
        [DllImport("libc")] static extern IntPtr ptsname(int Fd);

        FileStream Port;
        byte Mode;
        byte Pins;
        Dictionary<(byte, int), byte[]> Memories = new Dictionary<(byte, int), byte[]>();

        // Opens a pseudo-terminal, serves it on a background thread and returns the path of the port
        public static string Start()
        {
            int Fd = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            if (Fd < 0 || grantpt(Fd) != 0 || unlockpt(Fd) != 0)
            {
                throw new IOException("no pseudo-terminal");
            }
            StandIn Device = new StandIn();
            Device.Port = new FileStream(new SafeFileHandle((IntPtr)Fd, true), FileAccess.ReadWrite, 0);
            new Thread(Device.Serve) { IsBackground = true }.Start();
            return Marshal.PtrToStringAnsi(ptsname(Fd));
        }

        static void Main(string[] args)
        {
            string PortPath = Start();
            if (args.Length > 0)
            {
                File.Delete(args[0]);
                File.CreateSymbolicLink(args[0], PortPath);
            }
            Console.WriteLine(PortPath);
            Thread.Sleep(Timeout.Infinite);
        }

        // The next byte sent; while nobody has the port open a read fails, so it waits and reads again
        byte Next()
        {
            byte[] Buffer = new byte[1];
            while (true)
            {
                try
                {
                    if (this.Port.Read(Buffer, 0, 1) == 1)
                    {
                        return Buffer[0];
                    }
                }
                catch (IOException)
                {
                }
                Thread.Sleep(20);
            }
        }

        void Answer(params byte[] Bytes)
        {
            this.Port.Write(Bytes, 0, Bytes.Length);
        }

        void Serve()
        {
            while (true)
            {
                byte Command = this.Next();
                if (Command == 0x5A)
                {
                    byte Instruction = this.Next();
                    if (Instruction == 0x01) // version: module id, firmware version, current mode
                    {
                        // Always reports firmware 01, where a real USB-ISS reports its own
                        // firmware revision.
                        this.Answer(0x07, 0x01, this.Mode);
                    }
                    else if (Instruction == 0x02) // set mode; I/O mode is followed by the I/O types
                    {
                        this.Mode = this.Next();
                        if (this.Mode == 0x10)
                        {
                            this.Next();
                        }
                        // Every mode is accepted with FF 00, where a real USB-ISS answers 00 and
                        // an error code for a mode it rejects.
                        this.Answer(0xFF, 0x00);
                    }
                }
                else if (Command == 0x63) // output pins: they select the module cage
                {
                    this.Pins = this.Next();
                    this.Answer(0xFF);
                }
                else if (Command == 0x55 || Command == 0x56) // I2C with a one-byte or a two-byte register address
                {
                    byte Address = this.Next();
                    int Register = Command == 0x55 ? this.Next() : this.Next() * 256 + this.Next();
                    int Count = this.Next();
                    byte[] Memory = this.MemoryOf(Address);
                    byte[] Data = new byte[Count];
                    for (int ii = 0; ii < Count; ii++)
                    {
                        int Index = Command == 0x55 ? Paged(Memory, (Register + ii) & 0xFF) : (Register + ii) & 0xFFFF;
                        if ((Address & 0x01) == 0x01)
                        {
                            Data[ii] = Memory[Index];
                        }
                        else
                        {
                            Memory[Index] = this.Next();
                        }
                    }
                    // A write always answers 01, where a real USB-ISS answers 00 when no device
                    // acknowledges, so every address here acts as a module that is present.
                    this.Answer((Address & 0x01) == 0x01 ? Data : new byte[] { 0x01 });
                }
            }
        }

        byte[] MemoryOf(byte Address)
        {
            (byte, int) Key = (this.Pins, Address & 0xFE);
            if (!this.Memories.ContainsKey(Key))
            {
                this.Memories[Key] = new byte[0x10000];
            }
            return this.Memories[Key];
        }

        // One-byte-addressed devices: 0-127 are the lower memory, 128-255 the upper page that lower byte 127 selects
        static int Paged(byte[] Memory, int Register)
        {
            return Register < 0x80 ? Register : 0x80 + Memory[0x7F] * 0x80 + Register - 0x80;
        }
    }
}
