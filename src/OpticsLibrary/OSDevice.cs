/*
 * Drives a serial USB-to-I2C adapter to read and write the memory of SFP, XFP and DDM optical
 * transceivers. InitDevice opens the COM port at 19200 baud, 8 data bits, no parity, two stop
 * bits, and sends three setup commands; it must succeed before AccessDevice is called, because
 * every transfer goes through that port. AccessDevice picks a branch from DevID and ReadWrite,
 * switches the adapter's mode, then exchanges small command frames one byte at a time. Reads fill
 * a 257-byte array, and single-byte writes report their result in its last byte. The stored XFP
 * password is sent before writes to XFP pages 1 and 2 only.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using Microsoft.VisualBasic.Devices;
namespace OpticsLib
{
    /// <summary>
    /// One instance owns one adapter connection plus the XFP password settings, and every method
    /// works on that shared state without locking, so calls from more than one thread would
    /// interleave frames on the same port.
    /// </summary>
    public class OpticsDevice
    {
        /// <summary>
        /// Created closed by the constructor and replaced by an open port in InitDevice; before
        /// that, Write on it throws InvalidOperationException.
        /// </summary>
        SerialPort USB_I2C;
        /// <summary>
        /// Four internal addresses on device 0xA0, paired by index with XFPPassword, so location[i]
        /// receives password[i].
        /// </summary>
        byte[] XFPPasswordLocation;
        byte[] XFPPassword;
        /// <summary>
        /// Consulted only by the XFP write branch, and only when XFPPageNum is 1 or 2.
        /// </summary>
        bool XFPUsePassword;

        /// <summary>
        /// Sets up state without opening any port; the port's ReadTimeout keeps its default until
        /// InitDevice sets it to 500 ms.
        /// </summary>
        public OpticsDevice()
        {
            this.USB_I2C = new SerialPort();
            this.XFPPasswordLocation = new byte[4];
            this.XFPPassword = new byte[4];
            this.XFPUsePassword = false;
        }

        // XFP
        public void SetXFPPasswordAndEnableUseOfPassword(byte[] Location, byte[] Password)
        {
            // Exactly four bytes are copied from each argument: a shorter array makes Array.Copy
            // throw before the flag is set, extra bytes are ignored, and later changes to the
            // caller's arrays have no effect here.
            Array.Copy(Location, 0, this.XFPPasswordLocation, 0, 4);
            Array.Copy(Password, 0, this.XFPPassword, 0, 4);
            this.XFPUsePassword = true;
        }

        public void XFPDisableUseOfPassword()
        {
            // The stored location and password bytes are kept, so turning the password back on
            // still requires calling SetXFPPasswordAndEnableUseOfPassword.
            this.XFPUsePassword = false;
        }

        // This is from byte to byte
        public byte[] AccessDevice(byte DevID, byte ReadWrite, byte SFPDevAddress, byte XFPPageNum, byte IntAdd, byte DataToWrite)
        {
            // Dispatches on DevID (0 SFP, 1 XFP, 2 DDM) and ReadWrite (0 read the whole 256-byte
            // space, 1 write IntAdd with DataToWrite); each branch opens with the 0x63 mode
            // command, whose selector byte is 1, 2 or 3 to match DevID. FlagAdd holds reply bytes
            // that are read only to drain the port.
            byte ii, FlagAdd;
            // Indices 0-255 hold the bytes read from internal addresses 0x00-0xFF; index 256 is
            // the status, 0x01 or 0xF0.
            byte[] DataToRead = new byte[257]; // 256 data bytes + 1 status byte
            byte[] TransmitBuffer = new byte[401]; // Note that the program will stall if the amount transmitted is lower than this (i.e. at least 257 bytes plus bytes for communications)
            byte[] ReceiveBuffer = new byte[257]; // Note that the program will stall if the amount transmitted is lower than this (i.e. at least 257 bytes plus bytes for communications)

            // Any DevID/ReadWrite pair not matched below returns this array untouched, so the
            // caller gets 0xA5 in all 257 bytes, including the status byte.
            for (int kk = 0; kk < 257; kk++)
            {
                DataToRead[kk] = 0xA5; // this is just for debug, could take this part out
            }

            // SFP read: fetches internal addresses 0-255 one byte per request, from device 0xA1 or
            // 0xA3.
            if (DevID == 0 & ReadWrite == 0) // Write/Read Serial ID to SFP device from 160h or 162h
            {   // Send command to .NET receiver to change to I2C mode
                // Mode selector 0x01 is the SFP mode; the DDM branches use 0x03 and the XFP
                // branches 0x02.
                TransmitBuffer[0] = 0x63;
                TransmitBuffer[1] = 0x01;
                this.USB_I2C.Write(TransmitBuffer, 0, 2); // load instr and address to buffer to send
                // Receive (and ignore) status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                // SpinUntil returns false quietly on timeout; Read then blocks for up to
                // ReadTimeout (500 ms after InitDevice) and throws TimeoutException if no byte
                // arrives, and nothing in this method catches it.
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                FlagAdd = ReceiveBuffer[0];
                // Each request is followed by a 6 ms pause before the next frame is sent.
                Thread.Sleep(6);

                ii = 0;
                // ii is a byte, so a condition such as ii <= 255 could never turn false and the
                // loop would wrap from 255 to 0; stopping at 254 and reading 0xFF separately below
                // keeps the loop finite.
                while (ii < 255) //---> note this will not read last one
                {
                    TransmitBuffer[0] = 0x55;
                    // Only zero selects the 0xA1 device; any nonzero SFPDevAddress selects 0xA3.
                    // Reads use the odd form of the I2C address, which carries the read bit, while
                    // the write branch uses the even 0xA0/0xA2.
                    if (SFPDevAddress == 0x00)
                    {
                        TransmitBuffer[1] = 0xA1;
                    }
                    else
                    {
                        TransmitBuffer[1] = 0xA3;
                    }
                    // Frame layout: command 0x55, device address, internal address, count 1.
                    TransmitBuffer[2] = ii;
                    TransmitBuffer[3] = 0x01;
                    this.USB_I2C.Write(TransmitBuffer, 0, 4); // load instr and address to buffer to send
                    // Receive read data and status byte
                    SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                    this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                    // One byte is consumed per request and stored as the data for address ii; no
                    // separate status byte is read.
                    DataToRead[ii] = ReceiveBuffer[0];
                    ii += 0x01;
                    Thread.Sleep(6);
                }
                TransmitBuffer[0] = 0x55;
                if (SFPDevAddress == 0x00)
                {
                    TransmitBuffer[1] = 0xA1;
                }
                else
                {
                    TransmitBuffer[1] = 0xA3;
                }
                // Address 0xFF, the one the loop skips, filling DataToRead[255].
                TransmitBuffer[2] = 0xFF;
                TransmitBuffer[3] = 0x01;
                this.USB_I2C.Write(TransmitBuffer, 0, 4); // load instr and address to buffer to send
                // Receive read data and status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                Thread.Sleep(6);
                DataToRead[255] = ReceiveBuffer[0];
                // Reads always report 0x01; a missing reply surfaces as an exception from Read,
                // not as a status value.
                DataToRead[256] = 0x01; // Just to indicate success
            }
            else if (DevID == 1 & ReadWrite == 0) // Read Serial ID from XFP device
            {
                // Send command to .NET receiver to change to I2C mode
                TransmitBuffer[0] = 0x63;
                // Selector 0x02 puts the adapter in the XFP mode used by both XFP branches.
                TransmitBuffer[1] = 0x02;
                this.USB_I2C.Write(TransmitBuffer, 0, 2); // load instr and address to buffer to send
                // Receive (and ignore) status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                FlagAdd = ReceiveBuffer[0];
                Thread.Sleep(6);

                // Enter the 0A0h address
                TransmitBuffer[0] = 0x55;
                // Writes XFPPageNum to internal address 0x7F of device 0xA0 before reading, so the
                // bytes read come from the page the caller chose.
                TransmitBuffer[1] = 0xA0;
                TransmitBuffer[2] = 0x7F;
                TransmitBuffer[3] = 0x01;
                TransmitBuffer[4] = XFPPageNum;
                this.USB_I2C.Write(TransmitBuffer, 0, 5);
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                FlagAdd = ReceiveBuffer[0];
                Thread.Sleep(6);

                ii = 0;
                while (ii < 255) //---> note this will not read last one
                {
                    TransmitBuffer[0] = 0x55;
                    // XFP reads always address 0xA1; SFPDevAddress is ignored in this branch.
                    TransmitBuffer[1] = 0xA1;
                    TransmitBuffer[2] = ii;
                    TransmitBuffer[3] = 0x01;
                    this.USB_I2C.Write(TransmitBuffer, 0, 4);
                    SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                    this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                    DataToRead[ii] = ReceiveBuffer[0];
                    ii += 0x01;
                    Thread.Sleep(6);
                }
                TransmitBuffer[0] = 0x55;
                TransmitBuffer[1] = 0xA1;
                TransmitBuffer[2] = 0xFF;
                TransmitBuffer[3] = 0x01;
                this.USB_I2C.Write(TransmitBuffer, 0, 4);
                // Receive read data and status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                Thread.Sleep(6);
                DataToRead[255] = ReceiveBuffer[0];
                DataToRead[256] = 0x01; // Just to indicate success
            }
            else if (DevID == 2 & ReadWrite == 0) // DDM devicce, read.  Warning: no comments or error checking were done on this case, may not work with certain optics
            {                                    // Only used on Avago SFP for now
                // Send command to .NET receiver to change to I2C mode
                TransmitBuffer[0] = 0x63;
                // Selector 0x03 is shared with the DDM write branch.
                TransmitBuffer[1] = 0x03;
                this.USB_I2C.Write(TransmitBuffer, 0, 2); // load instr and address to buffer to send
                // Receive (and ignore) status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                FlagAdd = ReceiveBuffer[0];
                Thread.Sleep(6);

                ii = 0x00;
                while (ii < 0xFF) //---> note this will not read last one
                {
                    // DDM frames use command 0x56 with a 0x00 byte placed before the internal
                    // address, so each frame is five bytes: command, device 0xAF, 0x00, address,
                    // count.
                    TransmitBuffer[0] = 0x56;
                    TransmitBuffer[1] = 0xAF;
                    TransmitBuffer[2] = 0x00;
                    TransmitBuffer[3] = ii;
                    TransmitBuffer[4] = 0x01;
                    this.USB_I2C.Write(TransmitBuffer, 0, 5);
                    SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                    this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                    DataToRead[ii] = ReceiveBuffer[0];
                    ii += 0x01;
                    Thread.Sleep(6);
                }
                TransmitBuffer[0] = 0x56;
                TransmitBuffer[1] = 0xAF;
                TransmitBuffer[2] = 0x00;
                TransmitBuffer[3] = 0xFF;
                TransmitBuffer[4] = 0x01;
                this.USB_I2C.Write(TransmitBuffer, 0, 5);
                // Receive read data and status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                Thread.Sleep(6);
                DataToRead[255] = ReceiveBuffer[0];
                // As with the other reads, success is reported unconditionally once all 256 bytes
                // are in.
                DataToRead[256] = 0x01; // Just to indicate success
            }
            else if (DevID == 0 & ReadWrite == 1) // Write single byte to SFP device from 0xA0h or 0xA2h
            {
                // Send command to .NET receiver to change to I2C mode
                TransmitBuffer[0] = 0x63;
                // SFP single-byte write: same mode command as the SFP read, then one five-byte
                // write frame.
                TransmitBuffer[1] = 0x01;
                this.USB_I2C.Write(TransmitBuffer, 0, 2); // load instr and address to buffer to send
                // Receive (and ignore) status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                FlagAdd = ReceiveBuffer[0];
                Thread.Sleep(6);

                TransmitBuffer[0] = 0x55;
                if (SFPDevAddress == 0x00)
                {
                    // SFPDevAddress zero writes to 0xA0, anything else to 0xA2, the even forms of
                    // the addresses the read branch uses.
                    TransmitBuffer[1] = 0xA0;
                }
                else
                {
                    TransmitBuffer[1] = 0xA2;
                }
                TransmitBuffer[2] = IntAdd;
                TransmitBuffer[3] = 0x01;
                // Frame: command 0x55, device, IntAdd, count 1, then the data byte, which is why
                // five bytes are sent here against four for a read.
                TransmitBuffer[4] = DataToWrite;
                this.USB_I2C.Write(TransmitBuffer, 0, 5); // load instr and address to buffer to send
                // Receive read data and status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                // A 0x00 reply marks failure with 0xF0, and any other reply marks success with
                // 0x01; in both cases indices 0-255 keep their 0xA5 fill.
                if (ReceiveBuffer[0] == 0x00)
                {
                    DataToRead[256] = 0xF0; // This means it is NOT ok now
                }
                else
                {
                    DataToRead[256] = 0x01; // Just to indicate success
                }
                // Write paths pause 100 ms instead of 6 ms, so consecutive write calls are spaced
                // at least that far apart.
                Thread.Sleep(100);
            }
            else if (DevID == 1 & ReadWrite == 1) // Write single byte to XFP device from 0xA0h
            {
                // Send command to .NET receiver to change to I2C mode
                TransmitBuffer[0] = 0x63;
                TransmitBuffer[1] = 0x02;
                this.USB_I2C.Write(TransmitBuffer, 0, 2); // load instr and address to buffer to send
                // Receive (and ignore) status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                FlagAdd = ReceiveBuffer[0];
                // Same mode switch and page selection as the XFP read; here the page write is
                // followed by a 100 ms pause.
                Thread.Sleep(6);

                // Enter the 0A0h address
                TransmitBuffer[0] = 0x55;
                TransmitBuffer[1] = 0xA0;
                TransmitBuffer[2] = 0x7F;
                TransmitBuffer[3] = 0x01;
                TransmitBuffer[4] = XFPPageNum;
                this.USB_I2C.Write(TransmitBuffer, 0, 5);
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                FlagAdd = ReceiveBuffer[0];
                Thread.Sleep(100);

                // Password bytes go out only when the flag is set and the target page is 1 or 2;
                // writes to page 0 or any other page skip straight to the data write.
                if (XFPUsePassword)
                {
                    if (XFPPageNum == 0x01)
                    {
                        // Four separate single-byte writes to device 0xA0, each storing
                        // XFPPassword[i] at XFPPasswordLocation[i] in order 0-3, with every reply
                        // discarded and a 100 ms pause after each.
                        TransmitBuffer[0] = 0x55;
                        TransmitBuffer[1] = 0xA0;
                        TransmitBuffer[2] = XFPPasswordLocation[0];
                        TransmitBuffer[3] = 0x01;
                        TransmitBuffer[4] = XFPPassword[0];
                        this.USB_I2C.Write(TransmitBuffer, 0, 5);
                        SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                        this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                        FlagAdd = ReceiveBuffer[0];
                        Thread.Sleep(100);
                        TransmitBuffer[0] = 0x55;
                        TransmitBuffer[1] = 0xA0;
                        TransmitBuffer[2] = XFPPasswordLocation[1];
                        TransmitBuffer[3] = 0x01;
                        TransmitBuffer[4] = XFPPassword[1];
                        this.USB_I2C.Write(TransmitBuffer, 0, 5);
                        SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                        this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                        FlagAdd = ReceiveBuffer[0];
                        Thread.Sleep(100);
                        TransmitBuffer[0] = 0x55;
                        TransmitBuffer[1] = 0xA0;
                        TransmitBuffer[2] = XFPPasswordLocation[2];
                        TransmitBuffer[3] = 0x01;
                        TransmitBuffer[4] = XFPPassword[2];
                        this.USB_I2C.Write(TransmitBuffer, 0, 5);
                        SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                        this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                        FlagAdd = ReceiveBuffer[0];
                        Thread.Sleep(100);
                        TransmitBuffer[0] = 0x55;
                        TransmitBuffer[1] = 0xA0;
                        TransmitBuffer[2] = XFPPasswordLocation[3];
                        TransmitBuffer[3] = 0x01;
                        TransmitBuffer[4] = XFPPassword[3];
                        this.USB_I2C.Write(TransmitBuffer, 0, 5);
                        SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                        this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                        FlagAdd = ReceiveBuffer[0];
                        Thread.Sleep(100);
                    }
                    else if (XFPPageNum == 0x02)
                    {
                        // Same four-byte password sequence as page 1, with no differences.
                        TransmitBuffer[0] = 0x55;
                        TransmitBuffer[1] = 0xA0;
                        TransmitBuffer[2] = XFPPasswordLocation[0];
                        TransmitBuffer[3] = 0x01;
                        TransmitBuffer[4] = XFPPassword[0];
                        this.USB_I2C.Write(TransmitBuffer, 0, 5);
                        SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                        this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                        FlagAdd = ReceiveBuffer[0];
                        Thread.Sleep(100);
                        TransmitBuffer[0] = 0x55;
                        TransmitBuffer[1] = 0xA0;
                        TransmitBuffer[2] = XFPPasswordLocation[1];
                        TransmitBuffer[3] = 0x01;
                        TransmitBuffer[4] = XFPPassword[1];
                        this.USB_I2C.Write(TransmitBuffer, 0, 5);
                        SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                        this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                        FlagAdd = ReceiveBuffer[0];
                        Thread.Sleep(100);
                        TransmitBuffer[0] = 0x55;
                        TransmitBuffer[1] = 0xA0;
                        TransmitBuffer[2] = XFPPasswordLocation[2];
                        TransmitBuffer[3] = 0x01;
                        TransmitBuffer[4] = XFPPassword[2];
                        this.USB_I2C.Write(TransmitBuffer, 0, 5);
                        SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                        this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                        FlagAdd = ReceiveBuffer[0];
                        Thread.Sleep(100);
                        TransmitBuffer[0] = 0x55;
                        TransmitBuffer[1] = 0xA0;
                        TransmitBuffer[2] = XFPPasswordLocation[3];
                        TransmitBuffer[3] = 0x01;
                        TransmitBuffer[4] = XFPPassword[3];
                        this.USB_I2C.Write(TransmitBuffer, 0, 5);
                        SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                        this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                        FlagAdd = ReceiveBuffer[0];
                        Thread.Sleep(100);
                    }
                }
                // The requested write, sent after the page select and any password bytes; only its
                // reply decides the status.
                TransmitBuffer[0] = 0x55;
                TransmitBuffer[1] = 0xA0;
                TransmitBuffer[2] = IntAdd;
                TransmitBuffer[3] = 0x01;
                TransmitBuffer[4] = DataToWrite;
                this.USB_I2C.Write(TransmitBuffer, 0, 5);
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                // Only this final reply is checked; failed replies from the page select or
                // password writes do not change the status.
                if (ReceiveBuffer[0] == 0x00)
                {
                    DataToRead[256] = 0xF0; // This means it is NOT ok now
                }
                else
                {
                    DataToRead[256] = 0x01; // Just to indicate success
                }
                Thread.Sleep(100);
            }
            else if (DevID == 2 & ReadWrite == 1) // DDM devicce, write single byte to Avago SFP DDM device, at full SMF present  - NOT tested
            {
                // Send command to .NET receiver to change to I2C mode
                TransmitBuffer[0] = 0x63;
                // After the mode switch, this branch waits 100 ms where the DDM read waits 6 ms.
                TransmitBuffer[1] = 0x03;
                this.USB_I2C.Write(TransmitBuffer, 0, 2); // load instr and address to buffer to send
                // Receive (and ignore) status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                FlagAdd = ReceiveBuffer[0];
                Thread.Sleep(100);

                TransmitBuffer[0] = 0x56;
                // The write frame addresses 0xAE where the read frame addresses 0xAF, and adds the
                // data byte, making six bytes.
                TransmitBuffer[1] = 0xAE;
                TransmitBuffer[2] = 0x00;
                TransmitBuffer[3] = IntAdd;
                TransmitBuffer[4] = 0x01;
                TransmitBuffer[5] = DataToWrite;
                this.USB_I2C.Write(TransmitBuffer, 0, 6);
                // Receive read data and status byte
                SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 1, this.USB_I2C.ReadTimeout);
                this.USB_I2C.Read(ReceiveBuffer, 0, 1);
                // Same status rule as the other writes: a 0x00 reply gives 0xF0, anything else
                // 0x01.
                if (ReceiveBuffer[0] == 0x00)
                {
                    DataToRead[256] = 0xF0; // This means it is NOT ok now
                }
                else
                {
                    DataToRead[256] = 0x01; // Just to indicate success
                }
                Thread.Sleep(100);
            }
            
            // Callers should read index 256 for the status; read results are in 0-255, while write
            // results carry only 0xA5 there.
            return DataToRead;
        }


        /// <summary>
        /// Returns 0x00 after the port opens and all three setup replies arrive, or 0x01 if the
        /// port cannot be opened.
        /// </summary>
        public byte InitDevice(string ComPortNum)
        {
            // First close port if it is already open
            if (this.USB_I2C.IsOpen)
            {
                // Closing first releases the handle so the same COM port can be reopened on a
                // repeated call.
                this.USB_I2C.Close();
            }
            try
            {
                // Computer.Ports.OpenSerialPort returns an already opened SerialPort, so no
                // separate Open call follows.
                this.USB_I2C = new Computer().Ports.OpenSerialPort(ComPortNum, 19200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.Two);
            }
            catch (Exception ex) // This code will handle any port that will not open
            {
                // On this path the field still holds the previous port object, now closed, so
                // AccessDevice would fail until InitDevice succeeds.
                return 0x01;
            }
            // The 500 ms applies both as the SpinUntil limit and as the Read timeout; a timeout in
            // the reads below propagates to the caller as TimeoutException, because only the open
            // is guarded.
            this.USB_I2C.ReadTimeout = 500; // This prevents lock-up on the serial port read

            byte FlagAdd;
            // One scratch buffer serves all three commands: at most four bytes are sent and three
            // read back, and every byte sent is set again before each Write.
            byte[] DataArray = new byte[11];
            
            // Send command to .NET to configure to HA mode
            // Know it works since the LED's come on and bounce after the set baud rate is sent
            DataArray[0] = 0x5A;
            DataArray[1] = 0x02;
            DataArray[2] = 0x20;
            // First setup command: three bytes, 0x5A 0x02 0x20.
            this.USB_I2C.Write(DataArray, 0, 3); // load instruction and address to buffer to send

            // Read the status byte sent back
            SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 2, this.USB_I2C.ReadTimeout);
            // This command and the next reply with two bytes, the last with three; only the first
            // byte of each is kept in FlagAdd, and none is checked.
            this.USB_I2C.Read(DataArray, 0, 2);
            FlagAdd = DataArray[0];

            // Send command to .NET receiver to configure all I/O pins as outputs, OK this changes direction DDR from the default (input) to matrch our program
            DataArray[0] = 0x5A;
            DataArray[1] = 0x02;
            DataArray[2] = 0x10;
            DataArray[3] = 0xB0;
            // Four-byte command 0x5A 0x02 0x10 0xB0; its reply overwrites DataArray[0-1] after the
            // send.
            this.USB_I2C.Write(DataArray, 0, 4); // load instruction and address to buffer to send

            // Read the status byte sent back
            SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 2, this.USB_I2C.ReadTimeout);
            this.USB_I2C.Read(DataArray, 0, 2);
            FlagAdd = DataArray[0];

            // Send command to .NET receiver to configure all I/O pins to low initially
            DataArray[0] = 0x5A;
            DataArray[1] = 0x01;
            DataArray[2] = 0x00;
            DataArray[3] = 0x00;
            // Four-byte command 0x5A 0x01 0x00 0x00.
            this.USB_I2C.Write(DataArray, 0, 4); // load instruction and address to buffer to send

            // Read the status byte sent back
            SpinWait.SpinUntil(() => this.USB_I2C.BytesToRead >= 3, this.USB_I2C.ReadTimeout);
            // Waits for three reply bytes here, unlike the two for the earlier commands.
            this.USB_I2C.Read(DataArray, 0, 3);
            FlagAdd = DataArray[0];
            
            
            // Blocks the caller for a fixed second before reporting success.
            Thread.Sleep(1000); // just to give time to calm down and see the LED's


            // Success means only that the port opened and the expected number of reply bytes
            // arrived; their values are never compared.
            return 0x00;
        }
    }
}
