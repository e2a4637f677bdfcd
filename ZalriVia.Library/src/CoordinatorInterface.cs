/*
 * Drives a coordinator over a serial port at 38400 baud. The constructors open either a named port
 * or the first of SensorChain's ports that answers. They prove the device is there with Sync plus
 * a System register read, or with EnterFlashMode in recovery mode. The command methods put the
 * module number in the high nibble of the first byte and, in most cases, the command in the low
 * nibble. They pass the frame to Instruction, which writes the CRC, sends, waits for a reply whose
 * length depends on the command and checks the reply's CRC. The shared Listen flag decides whether
 * replies are awaited and checked, and Dispose closes the port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace ZalriVia
{
    /// This class is used internally by the SensorChain class and provides control
    /// over coordinator behavior.
    class CoordinatorInterface : System.IDisposable
    {
        /// <summary>
        /// The open port that every exchange goes through; the search constructor replaces it for
        /// each candidate port and keeps the one that answered.
        /// </summary>
        System.IO.Ports.SerialPort serialPort;
        /// <summary>
        /// When false, commands addressed to modules other than the coordinator are sent without
        /// waiting for a reply, and most setter methods report success without checking an echo.
        /// </summary>
        bool listen;

        /// Constructs a CoordinatorInterface object and establishes communications with a specific coordinator.
        public CoordinatorInterface(string portName)
        {
            serialPort = new System.IO.Ports.SerialPort(portName, 38400);
            // Listen must be on before Sync and the register read so that Instruction waits for
            // and checks the coordinator's reply.
            Listen = true;
            try
            {
                serialPort.Open(); // If there is no coordinator connected, Open may hang
            }
            catch
            {
                // Any failure to open, such as a missing or busy port, is reported as the
                // library's own exception type.
                throw new SensorChainException("No connection to coordinator on port " + portName + ".");
            }
            try
            {
                // A completed sync handshake followed by a readable System register is what counts
                // as a coordinator being present.
                Sync();
                GetCachedRegister(ZalriViaModule.Coordinator, ZalriViaRegister.System);
            }
            catch
            {
                // The port is already open at this point, so it is closed before the error is
                // raised.
                Dispose();
                throw new SensorChainException("No response from coordinator on port " + portName + ".");
            }
        }

        /// Constructs a CoordinatorInterface object by searching through available ports.
        /// Boosts serial port speed from 9600Bd to 38400Bd and connects to the first coordinator it locates.
        public CoordinatorInterface()
        {
            Listen = true;
            // Ports are tried in the order returned; an empty list goes straight to the final
            // throw.
            string[] portNames = SensorChain.GetPortNames();
            for (int p = 0; p < portNames.Length; p++)
            {
                string portName = portNames[p];
                serialPort = new System.IO.Ports.SerialPort(portName, 38400);
                // A port that cannot be opened is skipped without further checks.
                try { serialPort.Open(); }
                catch { continue; }
                try
                {
                    // In recovery mode the coordinator is expected to sit in its bootloader, so
                    // instead of the normal handshake the port qualifies only if EnterFlashMode
                    // gets the coordinator's answer.
                    if (!SensorChain.CoordinatorRecovery)
                    {
                        Sync();
                        GetCachedRegister(ZalriViaModule.Coordinator, ZalriViaRegister.System);
                    }
                    else
                    {
                        if (!EnterFlashMode(ZalriViaModule.Coordinator)) throw new SensorChainException("No coordinator in bootload mode"); // Check for a coordinator in bootload mode
                    }
                }
                catch { serialPort.Close(); continue; }
                // The first port that passes stays open in serialPort; every port that failed was
                // closed before the loop moved on.
                return;
            }
            throw new SensorChainException("No coordinator found.");
        }

        /// String representation of the connection to a coordinator.
        public override string ToString()
        {
            return serialPort.PortName;
        }

        internal bool Listen
        {
            get { return listen; }
            set { listen = value; }
        }

        /// Closes the serial port associated with this coordinator interface.
        public void Dispose()
        {
            // Checking IsOpen makes a second call, such as one after the constructor's own
            // cleanup, do nothing.
            if (serialPort.IsOpen)
                serialPort.Close();
        }

        #region ---Input processing system---

        /// Computes the 8-bit CRC value of a byte array.
        private byte Crc8(byte[] msg)
        {
            byte j, i; int crc = 0;
            // The last byte is left out because it is the slot that carries the checksum: for a
            // 6-byte command bytes 0 to 4 are hashed and the result goes in byte 5, and for a
            // 4-byte reply bytes 0 to 2 are checked against byte 3.
            for (i = 0; i < msg.Length - 1; i++)
            {
                crc = crc ^ msg[i];
                for (j = 0; j < 8; j++)
                {
                    if ((crc & 0x01) == 1) crc = (crc >> 1) ^ 0x8C; // 0x8C is the CRC-8 polynomial reflected
                    else crc = crc >> 1;
                }
            }
            // Only bytes are XORed in and crc is only shifted right, so it stays within 0 to 255
            // and the cast loses nothing.
            return (byte)crc;
        }

        /// Synchronizes the coordinator and PC to the same instruction cycle.
        internal void Sync()
        {
            // Stale bytes in both directions are dropped so that the next byte read can only be
            // the answer to a sync word.
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
            // Up to ten sync words are sent 20 ms apart, about 200 ms in all, before giving up.
            for (int i = 0; i < 10; i++)
            {
                serialPort.Write(new byte[]{0xFF}, 0, 1); // Sync word
                System.Threading.Thread.Sleep(20);
                // An attempt counts only when exactly one byte is waiting and it is 0xFF;
                // otherwise another sync word is sent.
                if (serialPort.BytesToRead == 1) // The first byte received should be the ack byte
                {
                    byte[] sync = new byte[1];
                    serialPort.Read(sync, 0, 1);
                    if (sync[0] == 0xFF) return; // The chain is back on line
                }
            }
            throw new SensorChainException("No response from coordinator on port " + serialPort.PortName + ".");
        }

        /// Sends an instruction to the coordinator and verifies its acceptance by checking CRC and repeated bytes.
        private byte[] Instruction(byte[] command)
        {
            // Uses 0xFF as the chain length, which only matters for the
            // AccelerometerBatteryTemperature sequence.
            return Instruction(command, 0xFF);
        }

        private byte[] Instruction(byte[] command, byte chainLength)
        {
            // By default one 4-byte reply block is awaited; the switch raises this for replies
            // known to be longer.
            byte expectedResponseLength = 4;
            switch (command[0] & 0x0F)
            {
                case (byte)ZalriViaCommand.GetCachedRegister:
                    switch (command[1])
                    {
                        case (byte)ZalriViaRegisterSequence.All: expectedResponseLength = 0x40; break;
                        case (byte)ZalriViaRegisterSequence.Accelerometer:
                        case (byte)ZalriViaRegisterSequence.Compass: expectedResponseLength = 0x0C; break;
                        // Each module in the chain adds 18 bytes, plus one 4-byte block; a chain
                        // length of 5 gives 5 * 18 + 4 = 94 bytes. The byte cast keeps only the
                        // low 8 bits of larger totals.
                        case (byte)ZalriViaRegisterSequence.AccelerometerBatteryTemperature: expectedResponseLength = (byte)(chainLength * (7 * 2 + 1 + 1 + 1 + 2 + 1) + 4); break;
                    }
                    break;
                case (byte)ZalriViaCommand.FlashPage:
                    // A coordinator page reply is 0x88 = 136 bytes, the 132-byte frame echoed plus
                    // a 4-byte block; a module half-page reply is 0x44 = 68 bytes, the 64 data
                    // bytes echoed plus a 4-byte block.
                    expectedResponseLength = (byte)(command[0] >> 4 == 0 ? 0x88 : 0x44);
                    break;
            }
            // echoDelay is the polling interval while waiting for a reply, and the pause after
            // sending when no reply is awaited.
            UInt16 echoDelay = (UInt16)(Listen ? 110 : 120);
            if ((command[0] >> 4) == 0 || ((command[0] & 0x0F) == (byte)ZalriViaCommand.GetCachedRegister)) echoDelay = 10; // Reduce chance of command collision
            // Flash halves sent to modules are polled every 50 ms.
            if ((command[0] >> 4) != 0 && ((command[0] & 0x0F) == (byte)ZalriViaCommand.FlashPage)) echoDelay = 50;
            byte crc;
            if ((command[0] & 0x0F) == (byte)ZalriViaCommand.FlashPage) // Writing a page
            {
                if ((command[0] >> 4) == 0)
                {
                    crc = Crc8((byte[])new ArrayList(command).GetRange(0, command.Length - 1).ToArray(typeof(byte)));
                }
                else // Individual module
                {
                    // Only the 6-byte header is hashed, bytes 0 to 4, and the result goes in byte
                    // 5, so the header carries the same CRC a regular command would; the 64 data
                    // bytes are not covered.
                    crc = Crc8((byte[])new ArrayList(command).GetRange(0, 6).ToArray(typeof(byte)));
                    command[5] = crc;
                }
            }
            else command[5] = Crc8(command); // Regular command crc
            
            // The frame is sent up to 16 times; a resend happens only when a flash reply has the
            // wrong length or a regular reply yields no blocks.
            for (int retry = 0; retry < 16; retry++)
            {
                // Send instruction
                serialPort.Write(command, 0, command.Length);
                // When not listening, a command for any module other than the coordinator is
                // fire-and-forget: after echoDelay the input buffer is cleared and null is
                // returned.
                if (!Listen & !((command[0] >> 4) == 0))
                {
                    Thread.Sleep(echoDelay);
                    serialPort.DiscardInBuffer();
                    return null;
                }

                #region Get response
                DateTime operationStarted = DateTime.Now;
                // Waits until at least the expected number of bytes is buffered, checking every
                // echoDelay milliseconds, with a 500 ms limit.
                while (serialPort.BytesToRead < expectedResponseLength) // Wait until all response bytes are received by the serial port
                {
                    Thread.Sleep(echoDelay);
                    if (DateTime.Now.Subtract(operationStarted).TotalMilliseconds > 500) // Timeout
                    {
                        // On timeout the link is resynchronized and null is returned without
                        // resending, so callers must expect null.
                        Sync();
                        return null;
                    }
                }
                #endregion

                if ((command[0] & 0x0F) == (byte)ZalriViaCommand.FlashPage) // Write page instruction
                {
                    // A reply that is not exactly the expected size is dropped and the page resent.
                    if (serialPort.BytesToRead != expectedResponseLength) { serialPort.DiscardInBuffer(); continue; }
                    byte[] response = new byte[serialPort.BytesToRead];
                    serialPort.Read(response, 0, serialPort.BytesToRead);
                    // For a coordinator page the 4-byte block after the 132-byte echo, at indices
                    // 132 to 135, is checked: bytes 132 to 134 are hashed and compared with byte
                    // 135, the last one.
                    if ((command[0] >> 4) == 0 && Crc8((byte[])new ArrayList(response).GetRange(command.Length, 4).ToArray(typeof(byte))) == response[response.Length - 1])
                        return response;
                    // For a module half page the last four bytes, indices 64 to 67, form the
                    // checked block.
                    if ((command[0] >> 4) != 0 && Crc8((byte[])new ArrayList(response).GetRange(response.Length - 4, 4).ToArray(typeof(byte))) == response[response.Length - 1])
                        return response;
                    // A bad checksum ends the exchange with an exception instead of a resend.
                    throw new SensorChainException("Checksum error");
                } // FlashPage
                else 
                {
                    ArrayList result = new ArrayList();
                    // Every complete 4-byte block in the buffer is read and checked, and their
                    // bytes are joined in arrival order; one bad block throws at once.
                    while (serialPort.BytesToRead >= 4) // Readbytes 
                    {
                        byte[] readBuffer = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
                        serialPort.Read(readBuffer, 0, 4);
                        if (Crc8(readBuffer) == readBuffer[3])
                            result.AddRange(readBuffer);
                        else throw new SensorChainException("Checksum error");
                    }
                    if (result.Count > 0)
                        return (byte[])result.ToArray(typeof(byte));
                }
            } // Retry loop
            // Reached after 16 sends that never produced a usable reply.
            throw new SensorChainException("No response from sensor chain");
        }

        #endregion

        #region --- Instruction API function ---
        
        internal ZalriViaSelfCheckResults SelfCheck(ZalriViaModule module, ZalriViaSelfCheck selfCheck)
        {
            byte[] response;
            byte[] instruction = new byte[6];
            // The high nibble is the module and the low nibble is zero; the self-check kind goes
            // in byte 1.
            instruction[0] = (byte)((byte)module << 4);
            instruction[1] = (byte)selfCheck;
            // Byte 5 is a placeholder that Instruction overwrites with the CRC of bytes 0 to 4.
            instruction[5] = 0xFF;
            response = Instruction(instruction);
            return (ZalriViaSelfCheckResults)response[0];
        }

        internal ushort GetCachedRegister(ZalriViaModule module, ZalriViaRegister register)
        {
            byte[] response;
            byte[] instruction = new byte[6];
            instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.GetCachedRegister);
            instruction[2] = (byte)register;
            instruction[5] = 0xFF;
            response = Instruction(instruction);
            // Bytes 1 and 2 of the first reply block form the value, high byte first; for example
            // 0x12 and 0x34 give 0x1234.
            return (UInt16)((response[1] << 8) + response[2]);
        }

        internal UInt16[] GetCachedRegister(ZalriViaModule module, ZalriViaRegisterSequence preset)
        {
            return GetCachedRegister(module, preset, 0xFF);
        }

        internal UInt16[] GetCachedRegister(ZalriViaModule module, ZalriViaRegisterSequence preset, byte chainLength)
        {
            byte[] response;
            UInt16[] data;
            byte[] instruction = new byte[6];
            instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.GetCachedRegister);
            instruction[1] = (byte)preset;
            instruction[5] = 0xFF;
            response = Instruction(instruction, chainLength);
            // One value per 4-byte block, so a 12-byte Accelerometer or Compass reply gives three
            // values; byte 0 and the CRC byte 3 of each block are dropped.
            data = new UInt16[response.Length >> 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = (UInt16)((response[i * 4 + 1] << 8) + response[i * 4 + 2]);
            return data;
        }

        private bool SetRegisterLowByte(ZalriViaModule module, ZalriViaRegister register, byte data)
        {
            // Up to 16 attempts, each of which may itself resend up to 16 times inside
            // Instruction.
            for (int retry = 0; retry < 16; retry++)
            {
                byte[] response;
                byte[] instruction = new byte[6];
                instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.SetRegisterLowByte);
                instruction[1] = (byte)register;
                instruction[2] = data;
                instruction[5] = 0xFF;
                response = Instruction(instruction);
                // A timeout in Instruction gives null, which ends the attempts with failure.
                if (response == null) return false;
                // The low byte is confirmed by reply byte 2; when not listening, any non-null
                // reply counts as success.
                if (!Listen || response[2] == data) return true;
            }
            return false;
        }

        internal bool SetRegisterHighByte(ZalriViaModule module, ZalriViaRegister register, byte data)
        {
            for (int retry = 0; retry < 16; retry++)
            {
                byte[] response;
                byte[] instruction = new byte[6];
                instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.SetRegisterHighByte);
                instruction[1] = (byte)register;
                instruction[2] = data;
                instruction[5] = 0xFF;
                response = Instruction(instruction);
                if (response == null) return false;
                // The high byte is confirmed by reply byte 1, not byte 2.
                if (!Listen || response[1] == data) return true;
            }
            return false;
        }

        internal bool Reset(ZalriViaModule module, ZalriViaResetMode resetMode)
        {
            for (int retry = 0; retry < 16; retry++)
            {
                byte[] response;
                byte[] instruction = new byte[6];
                instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.Reset);
                instruction[1] = (byte)resetMode;
                instruction[5] = 0xFF;
                response = Instruction(instruction);
                // A reset is confirmed when reply byte 2 is 0x01.
                if (!Listen || response[2] == 0x01) return true;
            }
            return false;
        }

        internal byte ReadEeprom(ZalriViaModule module, UInt16 address)
        {
            byte[] response;
            byte[] instruction = new byte[6];
            instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.ReadEeprom);
            // The address is sent high byte first in bytes 1 and 2; the byte read comes back in
            // reply byte 1.
            instruction[1] = (byte)(address >> 8);
            instruction[2] = (byte)(address & 0xFF);
            instruction[5] = 0xFF;
            response = Instruction(instruction);
            return response[1];
        }

        internal bool WriteEeprom(ZalriViaModule module, UInt16 address, byte data)
        {
            for (int retry = 0; retry < 16; retry++)
            {
                byte[] response;
                byte[] instruction = new byte[6];
                instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.WriteEeprom);
                instruction[1] = (byte)(address >> 8);
                instruction[2] = (byte)(address & 0xFF);
                instruction[3] = data;
                instruction[5] = 0xFF;
                response = Instruction(instruction);
                // A write is confirmed by the reply echoing the data byte in position 1.
                if (!Listen || response[1] == data) return true;
            }
            return false;
        }

        internal bool EnterFlashMode(ZalriViaModule module)
        {
            // Flashing needs the replies, so it is refused when not listening.
            if (!Listen) throw new ZalriViaException("Do not write firmware while not listening");
            for (int retry = 0; retry < 16; retry++)
            {
                byte[] response;
                byte[] instruction = new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.EnterFlashMode);
                response = Instruction(instruction);
                // Succeeds when the high nibble of the first reply byte names the module that was
                // addressed.
                if (response[0] >> 4 == (byte)module) return true;
            }
            return false;
        }

        internal bool FlashPage(ZalriViaModule module, UInt16 address, byte[] data)
        {
            // Both paths need a whole 128-byte page.
            if (data.Length != 128) throw new ZalriViaException("Flash page must be 128 byte");
            byte[] instruction;
            byte i;
            byte[] response;
            byte j;
            if (module == ZalriViaModule.Coordinator)
            {
                // Instruction
                instruction = new byte[4 + 128];
                // The coordinator takes the whole page in one 132-byte frame: command, address
                // high and low, 128 data bytes and a trailing 0xFF.
                instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.FlashPage);
                instruction[1] = (byte)(address >> 8);
                instruction[2] = (byte)(address & 0xFF);
                for (i = 0; i < 128; i++) instruction[i + 3] = data[i];
                instruction[131] = 0xFF;
                // Response analysis
                response = Instruction(instruction);
                // The reply must echo the frame byte for byte; any difference is a failure.
                for (i = 0; i < instruction.Length; i++) if (instruction[i] != response[i]) return false;
                // If reply bytes 133 and 134 are both 0xFF, the page counts as failed.
                if (response[instruction.Length + 1] == 0xFF && response[instruction.Length + 2] == 0xFF) return false;
                return true;
            }
            else
            {
                // Instruction
                instruction = new byte[6+64];
                // Other modules take the page in two 64-byte halves, each behind a 6-byte header
                // whose bytes 3 and 4 are zero.
                instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.FlashPage);
                instruction[1] = (byte)(address >> 8);
                instruction[2] = (byte)(address & 0xFF);
                instruction[3] = 0;
                instruction[4] = 0;
                instruction[5] = 0xFF; // Just used for the CRC checker function which is not updated for very short instructions
                // The remaining 64 bytes consists of the first half of the 128 byte page
                for (j = 0; j < 64; j++) instruction[6 + j] = data[j];
                // The loop runs exactly twice, once per half, and retry doubles as the half index.
                for (int retry = 0; retry < 2; retry++)
                {
                    // Response analysis
                    response = Instruction(instruction);
                    // The first 64 reply bytes must echo the data just sent.
                    for (j = 6; j < instruction.Length; j++) if (instruction[j] != response[j - 6]) return false;
                    // Byte 64 of the reply must be 0x1F, and bytes 65 and 66 must give the address
                    // with the low byte ORed with the half index; for page address 0x1280 that is
                    // 0x12, 0x80 for the first half and 0x12, 0xC1 for the second.
                    if (response[64] != 0x1F || response[65] != instruction[1] || response[66] != (instruction[2] | retry)) return false;
                    // Switch to the second half of the 128 byte page
                    instruction[2] += 64; // Increment the address by 64 byte to switch to the second half of the page
                    // The remaining 64 bytes consists of the second half of the 128 byte page
                    for (j = 0; j < 64; j++) instruction[6 + j] = data[64 + j];
                }
                return true;
            }
        }
        
        internal bool TemporaryUseAddress(ZalriViaModule module, UInt16 address, ZalriViaEepromUse useAs)
        {
            for (int retry = 0; retry < 16; retry++)
            {
                byte[] response;
                byte[] instruction = new byte[6];
                instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.TemporaryUseEepromData);
                // The use kind goes in byte 1 and the EEPROM address, high byte first, in bytes 2
                // and 3; the reply must echo the kind in byte 1.
                instruction[1] = (byte)useAs;
                instruction[2] = (byte)(address >> 8);
                instruction[3] = (byte)(address & 0xFF);
                instruction[5] = 0xFF;
                response = Instruction(instruction);
                if (!Listen || response[1] == (byte)useAs) return true;
            }
            return false;
        }

        internal void TemporaryRfChannel(ZalriViaModule module, ZalriViaRfChannel rfChannel)
        {
            byte[] instruction = new byte[6];
            instruction[0] = (byte)((byte)module << 4 | (byte)ZalriViaCommand.TemporaryUseEepromData);
            // Same command as TemporaryUseAddress, with byte 1 fixed to 0x03 and the channel in
            // byte 2; the reply is not checked and a null reply is ignored.
            instruction[1] = 0x03;
            instruction[2] = (byte)rfChannel;
            instruction[5] = 0xFF;
            Instruction(instruction);
        }
        #endregion
    }
}
