using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace ZalriVia.Tests
{
    /// <summary>
    /// Stk500 against the stk500.exe stand-in (stubs/Stk500), which keeps its chip in
    /// stk500.chip in the working directory.
    /// </summary>
    public class Stk500Tests
    {
        static readonly string Stubs = Path.Combine(Repo.Root, "stubs", "bin");
        /// <summary>
        /// The PATH as it was when the class loaded, kept so each test builds on it and the failure
        /// test can take the stubs off again.
        /// </summary>
        static readonly string SearchPath = Environment.GetEnvironmentVariable("PATH");

        public Stk500Tests()
        {
            // Stk500 logs when LogStk500 is 1 under the name of the assembly that first calls it.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZalriVia\" + typeof(Stk500Tests).Assembly.GetName().Name, "LogStk500", 1, RegistryValueKind.DWord);
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + SearchPath);
            // Deleting the chip file gives each test a fresh chip.
            File.Delete("stk500.chip");
            File.Delete("stk500.log");
        }

        [Fact]
        public void ChipIsErasedFusedLockedAndGetsItsEepromImage()
        {
            Stk500 stk500 = new Stk500(Stk500Speed.Fast, "COM3");
            stk500.FuseBits = new byte[] { 0xFD, 0xD0, 0xFD };
            stk500.LockBits = 0xCC;
            Assert.Equal(new byte[] { 0xFD, 0xD0, 0xFD }, stk500.FuseBits);
            Assert.Equal(0xCC, stk500.LockBits);

            SensorEeprom image = new SensorEeprom(ZalriViaModule.Arm, false);
            image.ThisAddress = 12345678;
            string written = Files.Temp(), read = Files.Temp();
            image.Write(written);
            stk500.WriteEeprom(written);
            stk500.ReadEeprom(read);
            // The EEPROM image read from the chip matches the written file line for line.
            Assert.Equal(File.ReadAllLines(written), File.ReadAllLines(read));
            // Reading LockBits is logged because the constructor set LogStk500 to 1.
            Assert.Contains("Lock bits read: 0xCC", File.ReadAllText("stk500.log"));

            stk500.EraseDevice();
            // Erasing resets the lock bits to 0xFF but keeps the fuse bits.
            Assert.Equal(0xFF, stk500.LockBits);
            Assert.Equal(new byte[] { 0xFD, 0xD0, 0xFD }, stk500.FuseBits);
            stk500.ReadEeprom(read);
            // An erased EEPROM reads back the same as a blank HexFile saved to disk.
            new HexFile(HexWidth.EepromLines).Save(written);
            Assert.Equal(File.ReadAllLines(written), File.ReadAllLines(read));
        }

        [Fact]
        public void FlashIsWrittenBehindItsCountdownAndReadBack()
        {
            Stk500 stk500 = new Stk500(Stk500Speed.Slow);
            // One 16-byte record of 0x5A at 0x0100.
            stk500.WriteFlash(Files.Temp(Files.Record(0x0100, 0x5A), ":00000001FF"));
            string read = Files.Temp();
            stk500.ReadFlash(read);
            IntelHex flash = new IntelHex(read);
            // The read-back covers all 0x8000 bytes in 16-byte lines: 2048 data lines plus the
            // end-of-file record make 2049.
            Assert.Equal(0x8000 / 16 + 1, flash.Lines);
            Assert.Equal(Enumerable.Repeat((byte)0x5A, 16), flash[0x10].Data);
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 16), flash[0x11].Data);
        }

        [Fact]
        public void FailuresAreStk500Exceptions()
        {
            Stk500 stk500 = new Stk500(Stk500Speed.Fast);
            Assert.Equal("No such file", Assert.Throws<Stk500Exception>(() => stk500.WriteEeprom("no-such-image.hex")).Message);
            Assert.Equal("No such file", Assert.Throws<Stk500Exception>(() => stk500.WriteFlash("no-such-image.hex")).Message);
            // 01+00+00+00+12 = 0x13 needs the checksum 0xED, so FF makes the write fail with a
            // checksum error.
            Assert.Contains("checksum error", Assert.Throws<Stk500Exception>(() => stk500.WriteEeprom(Files.Temp(":0100000012FF", ":00000001FF"))).Message);

            // Without the stubs on PATH, constructing Stk500 fails.
            Environment.SetEnvironmentVariable("PATH", SearchPath);
            Assert.Equal("Could not execute Atmel AVR programmer application stk500.exe.",
                Assert.Throws<Stk500Exception>(() => new Stk500(Stk500Speed.Fast)).Message);
        }
    }

    public class ProgrammerControllerTests
    {
        [Fact]
        public void SettingsComeFromTheRegistryWithDefaultsAndAreStored()
        {
            // Mono's Application.ProductName is the calling assembly's product in a test host.
            string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZalriVia\" + typeof(ProgrammerController).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product + @"\ProgrammerController";
            // Starts with no key, so only the two values set below differ from the defaults.
            Registry.LocalMachine.DeleteSubKeyTree(key.Substring(@"HKEY_LOCAL_MACHINE\".Length), false);
            // Set before this test first reads any field of ProgrammerController.
            Registry.SetValue(key, "Erase", 0, RegistryValueKind.DWord);
            Registry.SetValue(key, "FuseBits Low", 0xEE, RegistryValueKind.DWord);

            Assert.False(ProgrammerController.erase);
            // Only the low fuse byte comes from the registry; the other two keep 0xD0 and 0xFD.
            Assert.Equal(new byte[] { 0xEE, 0xD0, 0xFD }, ProgrammerController.fuseBitsDetails);
            Assert.True(ProgrammerController.fuseBits && ProgrammerController.firmware && ProgrammerController.eeprom);
            Assert.False(ProgrammerController.lockBits);
            Assert.Equal(0xCC, ProgrammerController.lockBitsDetails);

            ProgrammerController.lockBits = true;
            ProgrammerController.lockBitsDetails = 0x3C;
            // Store writes the settings back as numbers, booleans as 0 or 1, as the six values
            // read back show.
            ProgrammerController.Store();
            Assert.Equal(new object[] { 0, 1, 0x3C, 0xEE, 0xD0, 1 },
                new[] { "Erase", "LockBits", "LockBits Details", "FuseBits Low", "FuseBits High", "Eeprom" }.Select(name => Registry.GetValue(key, name, null)));
            // Removes the key so later runs read the defaults again.
            Registry.LocalMachine.DeleteSubKeyTree(key.Substring(@"HKEY_LOCAL_MACHINE\".Length), false);
        }
    }

    public class BeeperTests
    {
        [Fact]
        public void BeeperTogglesTheRtsLineOfItsPort()
        {
            // Any pseudo-terminal will do; the coordinator stand-in's is at hand.
            using (CoordinatorStandIn standIn = new CoordinatorStandIn())
            {
                // Beeper's ToString gives the port name.
                Beeper beeper = new Beeper(standIn.Port);
                Assert.Equal(standIn.Port, beeper.ToString());
                Assert.False(beeper.Enable);
                beeper.Enable = true;
                // Toggle flips Enable: true becomes false, and the next call turns it back to
                // true.
                beeper.Toggle();
                Assert.False(beeper.Enable);
                beeper.Toggle();
                Assert.True(beeper.Enable);
                beeper.Dispose();
            }
            // Opening a port that does not exist throws an IOException or a subclass of it.
            Assert.ThrowsAny<IOException>(() => new Beeper("/dev/no-such-port"));
        }
    }
}
