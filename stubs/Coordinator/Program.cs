// Stand-in for a ZalriVia coordinator (a radio base on a USB virtual COM port) and the sensor
// modules it reaches by radio. It is not the device's firmware: it answers the protocol that
// CoordinatorInterface.cs speaks, from simulated EEPROM and registers, on a pseudo-terminal that
// it registers where SensorChain.GetPortNames looks.
//
//   mono coordinator.exe SERIAL:MODULE:CHANNEL[:R0,R1,...,R15] ...
//
// for example 12345678:Arm:3 (module by its ZalriViaModule name, channel 1 to 16 as the Move
// Sensor window numbers them), optionally with the sensor's 16 register values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZalriVia.Stubs
{
    /// <summary>
    /// The coordinator or a sensor: 1024 bytes of EEPROM, 16 registers, flash pages, and the
    /// address and channel it runs on, read from its EEPROM at boot.
    /// </summary>
    class Node
    {
        public readonly byte[] Eeprom = Enumerable.Repeat((byte)0xFF, 1024).ToArray();
        public readonly ushort[] Registers = new ushort[16];
        public readonly Dictionary<int, byte[]> Flash = new Dictionary<int, byte[]>();
        public ulong Address;
        public byte Channel;

        public ulong Read8(int address)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
                value = (value << 8) | Eeprom[address + i];
            return value;
        }

        public void Write8(ZalriViaEepromAddress address, ulong value)
        {
            for (int i = 0; i < 8; i++)
                Eeprom[(int)address + i] = (byte)(value >> (56 - 8 * i));
        }

        public void Boot()
        {
            Address = Read8((int)ZalriViaEepromAddress.ThisAddress);
            Channel = Eeprom[(int)ZalriViaEepromAddress.RfChannel];
        }

        public override string ToString()
        {
            return ((ZalriViaModule)(Address & 0xFF)).ToString() + " " + SensorChain.DecodeAddress(Address).ToString("D8");
        }
    }

    class Program
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100;
        const int SystemRegister = 14, AccelerometerX = 3; // register numbers, as in ZalriViaRegister
        const string PortsKey = @"Hardware\DeviceMap\SerialComm", PortValue = @"\Device\VCP0";

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        static int master;
        static readonly Node coordinator = new Node();
        static readonly List<Node> sensors = new List<Node>();
        static byte channel = (byte)ZalriViaRfChannel.Channel1;
        static ulong nextAddress;

        static int Main(string[] args)
        {
            try
            {
                foreach (string arg in args)
                    sensors.Add(Sensor(arg));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Bad sensor " + string.Join(" ", args) + ": " + e.Message);
                Console.Error.WriteLine("Usage: coordinator.exe SERIAL:MODULE:CHANNEL[:R0,R1,...,R15] ...");
                return 2;
            }
            coordinator.Registers[SystemRegister] = (ushort)ZalriViaSystemRegister.ModType;
            Boot(coordinator);

            // The stand-in keeps a slave open itself, so the master survives the library closing
            // and opening the port again.
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("No pseudo-terminal");
            string port = Marshal.PtrToStringAnsi(ptsname(master));
            int slave = open(port, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PortsKey))
                key.SetValue(PortValue, port);

            Console.WriteLine("Coordinator stand-in on " + port + " (" + PortValue + ")");
            foreach (Node sensor in sensors)
                Console.WriteLine("  " + sensor + " on " + ((ZalriViaRfChannel)sensor.Channel).ToDescription());
            while (true)
                Serve();
        }

        /// <summary>
        /// SERIAL:MODULE:CHANNEL[:R0,...,R15]: the sensor's EEPROM holds its address, with its
        /// copies, its module type and channel, and 0xFF elsewhere.
        /// </summary>
        static Node Sensor(string spec)
        {
            string[] parts = spec.Split(':');
            ulong serial = ulong.Parse(parts[0]);
            ZalriViaModule module = (ZalriViaModule)Enum.Parse(typeof(ZalriViaModule), parts[1], true);
            int number = int.Parse(parts[2]);
            if (module == ZalriViaModule.Coordinator || !Enum.IsDefined(typeof(ZalriViaModule), module) || number < 1 || number > 16)
                throw new ArgumentException("module Boom to Tilt, channel 1 to 16");

            Node sensor = new Node();
            ulong address = SensorChain.EncodeAddress(serial, module);
            foreach (ZalriViaEepromAddress copy in new[] { ZalriViaEepromAddress.ThisAddress, ZalriViaEepromAddress.ThisAddressBackup1, ZalriViaEepromAddress.ThisAddressBackup2,
                ZalriViaEepromAddress.OriginalSerialNumber, ZalriViaEepromAddress.OriginalSerialNumberBackup1, ZalriViaEepromAddress.OriginalSerialNumberBackup2 })
                sensor.Write8(copy, address);
            sensor.Eeprom[(int)ZalriViaEepromAddress.ModuleType] = (byte)ZalriViaModuleType.Sensor;
            sensor.Eeprom[(int)ZalriViaEepromAddress.RfChannel] = (byte)(27 - number);
            if (parts.Length > 3)
            {
                string[] values = parts[3].Split(',');
                if (values.Length != 16)
                    throw new ArgumentException("16 register values");
                for (int i = 0; i < 16; i++)
                    sensor.Registers[i] = Convert.ToUInt16(values[i], values[i].StartsWith("0x") ? 16 : 10);
            }
            sensor.Boot();
            return sensor;
        }

        static void Boot(Node node)
        {
            node.Boot();
            if (node == coordinator)
            {
                channel = (byte)ZalriViaRfChannel.Channel1;
                nextAddress = coordinator.Read8((int)ZalriViaEepromAddress.NextAddress);
            }
        }

        static byte Crc8(byte[] data, int count)
        {
            int crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) == 1 ? (crc >> 1) ^ 0x8C : crc >> 1;
            }
            return (byte)crc;
        }

        static byte[] Frame(int b0, int b1, int b2)
        {
            byte[] frame = { (byte)b0, (byte)b1, (byte)b2, 0 };
            frame[3] = Crc8(frame, 3);
            return frame;
        }

        static byte[] Frame(int b0, ushort word)
        {
            return Frame(b0, word >> 8, word & 0xFF);
        }

        static byte ReadByte()
        {
            byte[] one = new byte[1];
            while ((long)read(master, one, (IntPtr)1) != 1) { }
            return one[0];
        }

        static void Send(IEnumerable<byte> reply)
        {
            byte[] bytes = reply.ToArray();
            write(master, bytes, (IntPtr)bytes.Length);
        }

        /// <summary>
        /// The sensor that a command for this module reaches: on the coordinator's channel, tagged
        /// with the module, at the coordinator's next-module address or its chain slot.
        /// </summary>
        static Node Reach(int module)
        {
            ulong slot = coordinator.Read8(0x68 + 8 * module);
            return sensors.FirstOrDefault(s => s.Channel == channel && (s.Address & 0xFFFF) == (ulong)(module << 8 | module)
                && (s.Address == nextAddress || s.Address == slot));
        }

        static void Serve()
        {
            byte first = ReadByte();
            if (first == 0xFF)
            {
                Send(new byte[] { 0xFF }); // sync
                return;
            }
            int module = first >> 4, opcode = first & 0x0F;
            byte[] command = new byte[opcode != 0x0A ? 6 : module == 0 ? 132 : 70];
            command[0] = first;
            for (int i = 1; i < command.Length; i++)
                command[i] = ReadByte();
            // A coordinator page carries no CRC; every other command's byte 5 is the CRC of the
            // bytes before it. A command that fails it is dropped, as noise would be.
            if (!(opcode == 0x0A && module == 0) && Crc8(command, 5) != command[5])
                return;

            bool chainRead = opcode == 3 && command[1] == (byte)ZalriViaRegisterSequence.AccelerometerBatteryTemperature;
            Node node = module == 0 || chainRead ? coordinator : Reach(module);
            if (node == null)
                return; // nobody hears it: the library times out
            string name = module == 0 ? "Coordinator" : node.ToString();
            int address = command[1] << 8 | command[2];

            switch (opcode)
            {
                case 0: // self-check: flag the addresses whose copies differ
                    int results = 0;
                    if (node.Read8(0x10) != node.Read8(0x40) || node.Read8(0x10) != node.Read8(0x310))
                        results |= (int)ZalriViaSelfCheckResults.PreviousAddress;
                    if (node.Read8(0x08) != node.Read8(0x48) || node.Read8(0x08) != node.Read8(0x318))
                        results |= (int)ZalriViaSelfCheckResults.NextAddress;
                    Send(Frame(results, 0, 0));
                    break;
                case 3: // register read
                    Send(ReadRegisters(node, command[1], command[2] & 0x0F).SelectMany(word => Frame(first, word)));
                    break;
                case 4:
                case 5: // set the low or the high byte of a register
                    int register = command[1] & 0x0F;
                    node.Registers[register] = (ushort)(opcode == 4
                        ? (node.Registers[register] & 0xFF00) | command[2]
                        : (node.Registers[register] & 0x00FF) | command[2] << 8);
                    if (node == coordinator && register == SystemRegister)
                        Stream();
                    Send(Frame(first, node.Registers[register]));
                    break;
                case 6: // reset: answer, then boot from EEPROM
                    Send(Frame(first, 0, 1));
                    Boot(node);
                    Console.WriteLine(name + ": reset (" + (ZalriViaResetMode)command[1] + "), now " + (module == 0 ? name : node.ToString())
                        + " on " + ((ZalriViaRfChannel)(module == 0 ? channel : node.Channel)).ToDescription());
                    break;
                case 7: // read an EEPROM byte
                    if (address < node.Eeprom.Length)
                        Send(Frame(first, node.Eeprom[address], 0));
                    break;
                case 8: // write an EEPROM byte
                    if (address < node.Eeprom.Length)
                    {
                        node.Eeprom[address] = command[3];
                        Console.WriteLine(name + ": EEPROM[0x" + address.ToString("X4") + "] = 0x" + command[3].ToString("X2"));
                        Send(Frame(first, command[3], 0));
                    }
                    break;
                case 9: // enter flash mode
                    Console.WriteLine(name + ": flash mode");
                    Send(Frame(first, 0xFF, 0xFF));
                    break;
                case 0x0A: // flash page: a whole page to the coordinator, a half page to a module
                    byte[] code = command.Skip(module == 0 ? 3 : 6).Take(module == 0 ? 128 : 64).ToArray();
                    node.Flash[address] = code;
                    Console.WriteLine(name + ": flash page 0x" + address.ToString("X4") + ", " + code.Length + " bytes");
                    if (module == 0)
                        Send(command.Concat(Frame(first, command[1], command[2])));
                    else
                        Send(code.Concat(Frame(0x1F, command[1], command[2] | (command[2] >> 6 & 1))));
                    break;
                case 0x0B: // temporary use of EEPROM data; a sensor only echoes the use code
                    if (module == 0 && command[1] == (byte)ZalriViaEepromUse.NextAddress)
                    {
                        nextAddress = coordinator.Read8(command[2] << 8 | command[3]);
                        Console.WriteLine(name + ": next module address 0x" + nextAddress.ToString("X16"));
                    }
                    else if (module == 0 && command[1] == 3)
                    {
                        channel = command[2];
                        Console.WriteLine(name + ": " + ((ZalriViaRfChannel)channel).ToDescription());
                    }
                    Send(Frame(first, command[1], 0));
                    break;
            }
        }

        /// <summary>
        /// One register, or a sequence: 1 all sixteen, 2 the accelerometer, 3 the compass, 4 five
        /// words for each sensor up to the streamed chain length, then the coordinator's system
        /// register.
        /// </summary>
        static IEnumerable<ushort> ReadRegisters(Node node, byte sequence, int register)
        {
            switch ((ZalriViaRegisterSequence)sequence)
            {
                case ZalriViaRegisterSequence.All:
                    return node.Registers;
                case ZalriViaRegisterSequence.Accelerometer:
                    return node.Registers.Skip(AccelerometerX).Take(3);
                case ZalriViaRegisterSequence.Compass:
                    return node.Registers.Take(3);
                case ZalriViaRegisterSequence.AccelerometerBatteryTemperature:
                    int length = coordinator.Registers[SystemRegister] >> 9 & 0x0F;
                    return Enumerable.Range(1, length)
                        .SelectMany(m => (Reach(m) ?? new Node()).Registers.Skip(AccelerometerX).Take(5))
                        .Concat(new[] { coordinator.Registers[SystemRegister] });
                default:
                    return new[] { node.Registers[register] };
            }
        }

        /// <summary>
        /// While streaming is on, RecFail tells whether the last sensor of the stream answered;
        /// it keeps that value once streaming stops.
        /// </summary>
        static void Stream()
        {
            ushort system = coordinator.Registers[SystemRegister];
            if ((system & (ushort)ZalriViaSystemRegister.AutoStream) == 0)
                return;
            bool lost = Reach(system >> 9 & 0x0F) == null;
            coordinator.Registers[SystemRegister] = (ushort)(lost ? system | 1 : system & ~1);
        }
    }
}
