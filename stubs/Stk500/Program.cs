// Stand-in for Atmel's command-line programmer stk500.exe, an STK500 board and the ATmega325 on
// it. It is not Atmel's program: it takes the options that the library's Stk500 class passes, and
// only those, and keeps the chip's flash, EEPROM, fuse and lock bytes in the file stk500.chip in
// the working directory between calls (an erased chip reads 0xFF).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalriVia.Stubs
{
    class Program
    {
        const string Device = "ATmega325";
        const int FlashSize = 0x8000, EepromSize = 0x400;
        const string ChipFile = "stk500.chip";

        // The chip: flash, EEPROM, then fuse bytes 0 to 2 (low, high, extended) and the lock byte.
        static byte[] chip;
        static int Fuse(int n) { return FlashSize + EepromSize + n; }
        static readonly int Lock = Fuse(3);

        static int Main(string[] args)
        {
            try
            {
                Dictionary<string, string> options = Parse(args);
                chip = File.Exists(ChipFile) ? File.ReadAllBytes(ChipFile) : Enumerable.Repeat((byte)0xFF, Lock + 1).ToArray();
                Run(options);
                File.WriteAllBytes(ChipFile, chip);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Each option is its letters followed directly by its value, as Stk500.cs builds them.
        /// </summary>
        static Dictionary<string, string> Parse(string[] args)
        {
            string[] known = { "d", "c", "ut", "ua", "!", "I", "e", "y", "l", "L", "q", "f", "F", "E", "G", "ie", "pe", "ve", "oe", "re", "if", "pf", "vf", "of", "rf" };
            Dictionary<string, string> options = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                string name = known.Where(k => arg.StartsWith("-" + k)).OrderByDescending(k => k.Length).FirstOrDefault();
                if (name == null)
                    throw new ArgumentException("Unknown option " + arg);
                options[name] = arg.Substring(name.Length + 1);
            }
            if (!options.ContainsKey("d") || options["d"] != Device)
                throw new ArgumentException("Device " + (options.ContainsKey("d") ? options["d"] : "not given") + " is not supported: use -d" + Device);
            return options;
        }

        static byte Hex(string text)
        {
            return Convert.ToByte(text, 16);
        }

        static void Verify(string what, int address, byte expected)
        {
            if (chip[address] != expected)
                throw new InvalidOperationException(what + " verify failed: read 0x" + chip[address].ToString("X2") + ", expected 0x" + expected.ToString("X2"));
            Console.WriteLine(what + " verified: 0x" + expected.ToString("X2"));
        }

        static void Run(Dictionary<string, string> options)
        {
            Func<string, bool> has = options.ContainsKey;
            if (has("c"))
                Console.WriteLine("Port " + options["c"]);
            foreach (string setting in new[] { "ut", "ua", "!", "I" })
                if (has(setting))
                    Console.WriteLine("Setting -" + setting + " " + options[setting]);

            if (has("e"))
            {
                // An ATmega325 chip erase keeps the EEPROM when the EESAVE fuse is programmed, but
                // this erase clears the EEPROM whatever the high fuse byte holds.
                for (int i = 0; i < FlashSize + EepromSize; i++)
                    chip[i] = 0xFF;
                chip[Lock] = 0xFF;
                Console.WriteLine("Erasing device ... OK");
            }

            // Writes, then verifies, then reads.
            if (has("f"))
            {
                chip[Fuse(1)] = Hex(options["f"].Substring(0, 2));
                chip[Fuse(0)] = Hex(options["f"].Substring(2, 2));
                Console.WriteLine("Fuse bits written");
            }
            if (has("E"))
            {
                chip[Fuse(2)] = Hex(options["E"]);
                Console.WriteLine("Extended fuse byte written");
            }
            if (has("l"))
            {
                // The lock byte is stored exactly as given. On a real AVR, lock bits can only be
                // programmed to 0 and return to 1 only through a chip erase.
                chip[Lock] = Hex(options["l"]);
                Console.WriteLine("Lock bits written");
            }
            if (has("pe"))
                Write(options, "ie", FlashSize, EepromSize, "EEPROM");
            if (has("pf"))
                Write(options, "if", 0, FlashSize, "flash");

            if (has("F"))
            {
                Verify("Fuse byte 1", Fuse(1), Hex(options["F"].Substring(0, 2)));
                Verify("Fuse byte 0", Fuse(0), Hex(options["F"].Substring(2, 2)));
            }
            if (has("G"))
                Verify("Fuse byte 2", Fuse(2), Hex(options["G"]));
            if (has("L"))
                Verify("Lock bits", Lock, Hex(options["L"]));
            if (has("ve"))
                Compare(options, "ie", FlashSize, EepromSize, "EEPROM");
            if (has("vf"))
                Compare(options, "if", 0, FlashSize, "flash");

            if (has("q"))
                for (int n = 0; n < 3; n++)
                    Console.WriteLine("Fuse byte " + n + " read: 0x" + chip[Fuse(n)].ToString("X2"));
            if (has("y"))
                Console.WriteLine("Lock bits read: 0x" + chip[Lock].ToString("X2"));
            if (has("re"))
                Save(options, "oe", FlashSize, EepromSize, "EEPROM");
            if (has("rf"))
                Save(options, "of", 0, FlashSize, "flash");
        }

        static string FileName(Dictionary<string, string> options, string option)
        {
            if (!options.ContainsKey(option) || options[option].Length == 0)
                throw new ArgumentException("No file given with -" + option);
            return options[option];
        }

        /// <summary>
        /// The bytes of an Intel HEX file, each line's checksum checked; unset bytes stay 0xFF.
        /// </summary>
        static byte[] Load(string path, int size)
        {
            byte[] memory = Enumerable.Repeat((byte)0xFF, size).ToArray();
            int offset = 0;
            string[] lines = File.ReadAllLines(path);
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length < 11 || line[0] != ':' || line.Length != 11 + 2 * Hex(line.Substring(1, 2)))
                    throw new FormatException(path + " line " + (n + 1) + ": not an Intel HEX record");
                byte[] record = Enumerable.Range(0, (line.Length - 1) / 2).Select(i => Hex(line.Substring(1 + 2 * i, 2))).ToArray();
                if (record.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                    throw new FormatException(path + " line " + (n + 1) + ": checksum error");
                int address = offset + (record[1] << 8 | record[2]);
                switch (record[3])
                {
                    case 0:
                        if (address + record[0] > size)
                            throw new FormatException(path + " line " + (n + 1) + ": address 0x" + address.ToString("X4") + " is outside the memory");
                        Array.Copy(record, 4, memory, address, record[0]);
                        break;
                    case 1:
                        return memory;
                    case 2:
                        offset = (record[4] << 8 | record[5]) << 4;
                        break;
                    case 4:
                        offset = (record[4] << 8 | record[5]) << 16;
                        break;
                }
            }
            return memory;
        }

        static void Write(Dictionary<string, string> options, string input, int start, int size, string memory)
        {
            Array.Copy(Load(FileName(options, input), size), 0, chip, start, size);
            Console.WriteLine("Programming " + memory + " ... OK");
        }

        static void Compare(Dictionary<string, string> options, string input, int start, int size, string memory)
        {
            byte[] expected = Load(FileName(options, input), size);
            for (int i = 0; i < size; i++)
                if (chip[start + i] != expected[i])
                    throw new InvalidOperationException("Verifying " + memory + " ... FAILED at 0x" + i.ToString("X4"));
            Console.WriteLine("Verifying " + memory + " ... OK");
        }

        /// <summary>
        /// Writes the memory as Intel HEX, 16 bytes a record.
        /// </summary>
        static void Save(Dictionary<string, string> options, string output, int start, int size, string memory)
        {
            List<string> lines = new List<string>();
            for (int address = 0; address < size; address += 16)
            {
                byte[] record = new byte[] { 16, (byte)(address >> 8), (byte)address, 0 }.Concat(chip.Skip(start + address).Take(16)).ToArray();
                lines.Add(":" + string.Concat(record.Select(b => b.ToString("X2"))) + ((byte)-record.Aggregate(0, (sum, b) => sum + b)).ToString("X2"));
            }
            lines.Add(":00000001FF");
            File.WriteAllLines(FileName(options, output), lines);
            Console.WriteLine("Reading " + memory + " ... OK");
        }
    }
}
