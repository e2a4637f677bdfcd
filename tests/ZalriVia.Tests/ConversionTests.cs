/*
 * Checks three separate parts of the library through xUnit facts. The first is how a serial number
 * and a module are packed into a 64-bit chain address. The second is how raw 16-bit readings
 * become units and how enum values become descriptions. The third is the registry reader and
 * writer, which the last test points at its own key under HKEY_CURRENT_USER; that key is deleted
 * before and after, so each run starts with no values.
 */
using Microsoft.Win32;
using Xunit;

namespace ZalriVia.Tests
{
    public class AddressCodecTests
    {
        [Fact]
        public void AddressesCarryTheSerialNumberAndTheModuleTwice()
        {
            // Serial 5 with Boom gives 0x8000000000050101: the serial sits above the two low
            // bytes, and both of those hold the module tag, 0x01 here.
            Assert.Equal(0x8000000000050101UL, SensorChain.EncodeAddress(5, ZalriViaModule.Boom));
            // With no module given, EncodeAddress gives the same address as with Boom.
            Assert.Equal(SensorChain.EncodeAddress(5, ZalriViaModule.Boom), SensorChain.EncodeAddress(5));
            Assert.Equal(12345678UL, SensorChain.DecodeAddress(SensorChain.EncodeAddress(12345678, ZalriViaModule.Tilt)));
            Assert.Equal(ZalriViaModule.Tilt, SensorChain.ExtractModule(SensorChain.EncodeAddress(12345678, ZalriViaModule.Tilt)));
            Assert.Equal(0UL, SensorChain.DecodeAddress(0xFFFFFFFFFFFFFFFF)); // an unprogrammed slot
        }

        [Fact]
        public void ModuleCopiesThatDisagreeAreRejected()
        {
            // The two low bytes, 0x04 and 0x03, disagree, so ExtractModule throws instead of
            // picking one of them.
            Assert.Equal("Inconsistent module descriptor in address",
                Assert.Throws<ZalriViaException>(() => SensorChain.ExtractModule(0x8000000000050403)).Message);
        }

        [Fact]
        public void ChainLengthIsTheCountFieldAlone()
        {
            // 0xCB41 has bits set outside the count field, yet the result is the count alone,
            // typed as a module number.
            Assert.Equal(ZalriViaModule.Bucket, SensorChain.DecodeChainLength((ZalriViaSystemRegister)0xCB41));
        }
    }

    public class ComputeTests
    {
        [Fact]
        public void ReadingsConvertToUnits()
        {
            // Each conversion is compared with a fixed expected value, to 4 or 6 decimal places
            // where the result is a double.
            Assert.Equal(8.5988, Compute.Temperature(36000), 4);
            Assert.Equal(3.0, Compute.Voltage(37320), 6);
            // Swapping the two readings moves the angle from 270 to 180 degrees.
            Assert.Equal(270.0, Compute.Angle(new ushort[] { 32867, 32767 }), 6);
            Assert.Equal(180.0, Compute.Angle(new ushort[] { 32767, 32867 }), 6);
            // A higher raw value gives a lower result: 200 gives -101 and 100 gives 55.
            Assert.Equal(-101, Compute.Lqi(200));
            Assert.Equal(55, Compute.Lqi(100));
            Assert.True(Compute.Compass(new ushort[] { 1, 2, 3 }));
            // A zero among the readings turns Compass false.
            Assert.False(Compute.Compass(new ushort[] { 1, 0, 3 }));
        }

        [Fact]
        public void DescriptionsFallBackToTheName()
        {
            // Members with a description show it, Arm shows its bare name, and combined flags are
            // listed by name, separated by commas.
            Assert.Equal("Pitch, Roll & Compass", ZalriViaModule.PitchRollCompass.ToDescription());
            Assert.Equal("Channel 16", ZalriViaRfChannel.Channel16.ToDescription());
            Assert.Equal("Arm", ZalriViaModule.Arm.ToDescription());
            Assert.Equal("RecFail, AutoStream", (ZalriViaSystemRegister.RecFail | ZalriViaSystemRegister.AutoStream).ToDescription());
        }
    }

    public class RegistryInterfaceTests
    {
        const string Key = @"Software\ZalriVia\RegistryInterfaceTests";

        [Fact]
        public void ValuesAreWrittenAndReadBackWithDefaultsForTheRest()
        {
            // The false argument keeps the delete from throwing when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            RegistryInterface.KeyName = @"HKEY_CURRENT_USER\" + Key;
            try
            {
                // Nothing has been written yet, so each read returns the default passed in.
                Assert.Equal(7, RegistryInterface.ReadByte("Byte", 7));
                Assert.Equal("none", RegistryInterface.ReadString("Text", "none"));

                RegistryInterface.Write((byte)9, "Byte");
                RegistryInterface.Write((ushort)300, "Word");
                RegistryInterface.Write(true, "Flag");
                RegistryInterface.Write("3,5", "Comma");
                RegistryInterface.Write("2.25", "Point");
                RegistryInterface.Write("text", "Text");

                Assert.Equal(9, RegistryInterface.ReadByte("Byte", 7));
                // 300 reads back as a ushort, but the next line shows it is too big for ReadByte.
                Assert.Equal(300, RegistryInterface.ReadUshort("Word", 1));
                Assert.Equal(44, RegistryInterface.ReadByte("Word", 44)); // out of range: the default
                Assert.True(RegistryInterface.ReadBoolean("Flag", false));
                Assert.True(RegistryInterface.ReadBoolean("Missing", true));
                // ReadDouble accepts both a comma and a point as the decimal separator; text that
                // is not a number gives the default, as "Text" shows below.
                Assert.Equal(3.5, RegistryInterface.ReadDouble("Comma", 0));
                Assert.Equal(2.25, RegistryInterface.ReadDouble("Point", 0));
                Assert.Equal(1.5, RegistryInterface.ReadDouble("Text", 1.5));
                Assert.Equal("text", RegistryInterface.ReadString("Text", "none"));
            }
            finally
            {
                // This runs even when an assertion fails, so no values are left behind for the
                // next run.
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            }
        }
    }
}
