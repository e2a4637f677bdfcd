/*
 * Builds EEPROM images for a sensor and a coordinator, saves them as hex files and checks them in
 * two ways. The Eeprom reader's typed properties give the decoded values, and HexFile's raw
 * eight-byte reads at named addresses show that addresses are stored with module tags and backup
 * copies. The registry test writes overrides at three levels under HKEY_LOCAL_MACHINE: the root
 * key, its Sensor subkey and a per-module subkey. It then checks that a new SensorEeprom picks
 * them up and writes back the values the registry lacked.
 */
using Microsoft.Win32;
using Xunit;

namespace ZalriVia.Tests
{
    public class EepromImageTests
    {
        /// <summary>
        /// The key that the library reads, which Mono names after the calling assembly in a test host.
        /// </summary>
        class Key : ModuleEeprom
        {
            /// <summary>
            /// Strips the hive prefix from the inherited keyName, so the path can be passed to
            /// Registry.LocalMachine.DeleteSubKeyTree.
            /// </summary>
            public static string Name { get { return keyName.Substring(@"HKEY_LOCAL_MACHINE\".Length); } }
        }

        const ulong Serial = 12345678;

        [Fact]
        public void SensorImageIsSavedWithTaggedAddressesAndDefaults()
        {
            // Images built with false as the second argument are checked against fixed defaults;
            // only the one-argument form in the registry test is checked for registry values.
            SensorEeprom sensor = new SensorEeprom(ZalriViaModule.Arm, false);
            sensor.ThisAddress = Serial;
            sensor.NextAddress = 22222222;
            sensor.PreviousAddress = 33333333;
            sensor.CoordinatorAddress = 44444444;
            sensor.Branding = ZalriViaBranding.Selvatro;
            string path = Files.Temp();
            sensor.Write(path);

            // Reading the file back decodes the tagged addresses into bare serial numbers.
            Eeprom image = new Eeprom(path);
            Assert.Equal(ZalriViaModule.Arm, image.SensorNumber);
            Assert.Equal(Serial, image.ThisAddress);
            Assert.Equal(22222222UL, image.NextAddress);
            Assert.Equal(33333333UL, image.PreviousAddress);
            Assert.Equal(44444444UL, image.CoordinatorAddress);
            Assert.Equal((byte)ZalriViaModuleType.Sensor, image.ModuleType);
            // This line and the ones down to FilterCoefficients pin the default contents of a new
            // Arm sensor image.
            Assert.Equal((byte)ZalriViaRfChannel.Channel1, image.RfChannel);
            Assert.Equal((ushort)0xA70F, image.SyncWord);
            Assert.Equal((byte)0x7F, image.CcaRegistry);
            Assert.Equal((ushort)140, image.TransmitInterval);
            Assert.Equal(ZalriViaBranding.Selvatro, image.Branding);
            Assert.Equal(new ushort[] { 6, 24, 80, 5000 }, image.UpdateFrequencies);
            Assert.Equal(new byte[] { 3, 3, 3, 0, 0, 0, 3, 3 }, image.FilterCoefficients);

            // The module tag sits in both low bytes; Next and Previous carry their neighbours' tags.
            HexFile raw = new HexFile(path);
            // In a new image, the own address, its second backup and the first original-serial
            // backup all hold the same tagged value.
            Assert.Equal(SensorChain.EncodeAddress(Serial, ZalriViaModule.Arm), raw.Read(ZalriViaEepromAddress.ThisAddress, 8));
            Assert.Equal(raw.Read(ZalriViaEepromAddress.ThisAddress, 8), raw.Read(ZalriViaEepromAddress.ThisAddressBackup2, 8));
            Assert.Equal(raw.Read(ZalriViaEepromAddress.ThisAddress, 8), raw.Read(ZalriViaEepromAddress.OriginalSerialNumberBackup1, 8));
            // For Arm, the next address carries the Bucket tag and the previous address the
            // PitchRollCompass tag.
            Assert.Equal(SensorChain.EncodeAddress(22222222, ZalriViaModule.Bucket), raw.Read(ZalriViaEepromAddress.NextAddressBackup1, 8));
            Assert.Equal(SensorChain.EncodeAddress(33333333, ZalriViaModule.PitchRollCompass), raw.Read(ZalriViaEepromAddress.PreviousAddress, 8));

            // A loaded image that gets a new own address keeps its original serial number.
            image.ThisAddress = 87654321;
            image.Save(path);
            // The second original-serial backup still holds 12345678 tagged as Arm, not the new
            // own address.
            Assert.Equal(SensorChain.EncodeAddress(Serial, ZalriViaModule.Arm), new HexFile(path).Read(ZalriViaEepromAddress.OriginalSerialNumberBackup2, 8));
        }

        [Fact]
        public void CoordinatorImageHoldsTheChain()
        {
            CoordinatorEeprom coordinator = new CoordinatorEeprom(false);
            // The first chain address becomes the coordinator's own address and the second its
            // next address, as the reads below show.
            coordinator.ChainAddresses = new ulong[] { 10000001, 10000002, 10000003 };
            string path = Files.Temp();
            coordinator.Write(path);

            Eeprom image = new Eeprom(path);
            Assert.Equal(ZalriViaModule.Coordinator, image.SensorNumber);
            Assert.Equal((byte)ZalriViaModuleType.Coordinator, image.ModuleType);
            Assert.Equal(10000001UL, image.ThisAddress);
            Assert.Equal(10000002UL, image.NextAddress);
            Assert.Equal(new ulong[] { 10000001, 10000002, 10000003 }, new[] { image.ChainAddresses[0], image.ChainAddresses[1], image.ChainAddresses[2] });
            // The third chain entry is stored raw at offset 0x78, tagged as PitchRollCompass.
            Assert.Equal(SensorChain.EncodeAddress(10000003, ZalriViaModule.PitchRollCompass), new HexFile(path).Read((ZalriViaEepromAddress)0x78, 8));
        }

        [Fact]
        public void RegistryValuesOverrideTheDefaultsAndMissingOnesAreCreated()
        {
            string key = Key.Name;
            // Leftover values are removed first, so only the three values set below differ from
            // the defaults.
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, "Radio Channel", 20, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key + @"\Sensor", "Firmware Version", 0x0106, RegistryValueKind.DWord);
                // A value under the module's own subkey shows up as the eighth filter coefficient,
                // 7.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key + @"\Sensor\PitchRollCompass", "Filter Coefficient Battery", 7, RegistryValueKind.DWord);

                SensorEeprom sensor = new SensorEeprom(ZalriViaModule.PitchRollCompass);
                string path = Files.Temp();
                sensor.Write(path);
                Eeprom image = new Eeprom(path);

                // Channel 20 comes from the root key and firmware version 0x0106 from the Sensor
                // subkey; both reach the image.
                Assert.Equal(20, image.RfChannel);
                Assert.Equal((ushort)0x0106, image.FirmwareVersion);
                Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 3, 7 }, image.FilterCoefficients);
                // 42767 is 0xA70F, the default sync word: values the registry lacked were written
                // there with their defaults.
                Assert.Equal("42767", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, "SyncWord", null).ToString());
                Assert.Equal("5000", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key + @"\Sensor", "Update Frequency Analog System", null).ToString());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}
