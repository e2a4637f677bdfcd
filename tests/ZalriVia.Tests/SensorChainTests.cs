using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using static ZalriVia.SensorChain;

namespace ZalriVia.Tests
{
    /// <summary>
    /// The library's coordinator and module jobs against the coordinator stand-in.
    /// </summary>
    public class SensorChainTests
    {
        // Compass, accelerometer, battery (3.0 V), temperature, laser (Target), link quality,
        // three unused words, internal control, system and return registers.
        const string Arm = "12345678:Arm:3:32867,32767,100,10,20,30,37320,36000,0x101,200,0,0,0,0x1000,0x80,0";
        const string Boom = "11111111:Boom:1";

        /// <summary>
        /// Connecting fails unless the coordinator is on the sensor's own RF channel, so the
        /// channel is set first. Asserting the connect here makes a test fail at setup rather than
        /// later on an unreachable module.
        /// </summary>
        static SensorChain ConnectedTo(ulong serialNumber, ZalriViaModule module, ZalriViaRfChannel channel)
        {
            SensorChain chain = new SensorChain();
            chain.Modules[ZalriViaModule.Coordinator].TemporaryRfChannel(channel);
            Assert.True(chain.ConnectTo(serialNumber, module));
            return chain;
        }

        [Fact]
        public void ChainFindsTheCoordinatorAndFreesItsPort()
        {
            using (CoordinatorStandIn standIn = new CoordinatorStandIn())
            {
                Assert.Equal(new[] { standIn.Port }, SensorChain.GetPortNames());
                Assert.True(SensorChain.CanOpen());
                using (SensorChain chain = new SensorChain())
                {
                    Assert.Equal(standIn.Port, chain.PortName);
                    chain.Sync();
                    chain.Listen = false;
                    Assert.False(chain.Listen);
                }
                // Opening by an explicit port name must reach the same coordinator.
                using (SensorChain chain = new SensorChain(standIn.Port))
                    Assert.Equal(ZalriViaSystemRegister.ModType, chain.Modules[ZalriViaModule.Coordinator].SystemRegister);
            }
        }

        [Fact]
        public void PortsThatDoNotAnswerAreRefused()
        {
            // A device path that does not exist fails with the connection message, before any
            // reply could be awaited.
            Assert.Equal("No connection to coordinator on port /dev/no-such-port.",
                Assert.Throws<SensorChainException>(() => new SensorChain("/dev/no-such-port")).Message);
            using (CoordinatorStandIn standIn = new CoordinatorStandIn())
            {
                standIn.Signal("STOP");
                Assert.Equal("No response from coordinator on port " + standIn.Port + ".",
                    Assert.Throws<SensorChainException>(() => new SensorChain(standIn.Port)).Message);
                Assert.False(SensorChain.CanOpen());
                Assert.Equal("No coordinator found.", Assert.Throws<SensorChainException>(() => new SensorChain()).Message);
            }
        }

        [Fact]
        public void ConnectToReachesASensorOnlyAtItsModuleAndChannel()
        {
            using (new CoordinatorStandIn(Arm))
            using (SensorChain chain = new SensorChain())
            {
                // ConnectTo returns false instead of throwing when the sensor is not heard.
                Assert.False(chain.ConnectTo(12345678, ZalriViaModule.Arm)); // the coordinator starts on channel 1
                chain.Modules[ZalriViaModule.Coordinator].TemporaryRfChannel(ZalriViaRfChannel.Channel3);
                Assert.True(chain.ConnectTo(12345678, ZalriViaModule.Arm));
                Assert.False(chain.PacketLoss);

                // Once the coordinator's own address is stored in its EEPROM, connecting by that
                // serial succeeds. A neighbouring serial (778) still fails, so the serial itself
                // is checked.
                chain.Modules[ZalriViaModule.Coordinator].Eeprom[ZalriViaEepromAddress.ThisAddress] = EncodeAddress(777, ZalriViaModule.Coordinator);
                Assert.True(chain.ConnectTo(777, ZalriViaModule.Coordinator));
                Assert.False(chain.ConnectTo(778, ZalriViaModule.Coordinator));
            }
        }

        [Fact]
        public void ConnectToFindsAChainSensorByItsSlot()
        {
            using (new CoordinatorStandIn(Boom, "22222222:PitchRollCompass:1"))
            using (SensorChain chain = new SensorChain())
            {
                chain.Modules[ZalriViaModule.Coordinator].Eeprom[ZalriViaEepromAddress.ChainAddresses] = new ulong[] {
                    EncodeAddress(777, ZalriViaModule.Coordinator), EncodeAddress(11111111, ZalriViaModule.Boom), EncodeAddress(22222222, ZalriViaModule.PitchRollCompass) };
                Assert.True(chain.ConnectTo(ZalriViaModule.PitchRollCompass));
                Assert.True(chain.ConnectTo(ZalriViaModule.Coordinator));
            }
        }

        [Fact]
        public void SearchFindsTheModuleAndChannel()
        {
            using (new CoordinatorStandIn(Boom, "22222222:PitchRollCompass:1"))
            using (SensorChain chain = new SensorChain())
            {
                // The search result converts to bool for a found/not-found check.
                Assert.True(chain.Search(11111111));
                // Searching Channel1 through Channel16 must report the module and the channel the
                // sensor was found on.
                ZalriViaSensorSearchResults results = chain.Search(22222222, ZalriViaRfChannel.Channel1, ZalriViaRfChannel.Channel16);
                Assert.True(results.Found);
                Assert.Equal(ZalriViaModule.PitchRollCompass, results.FoundModule);
                Assert.Equal(ZalriViaRfChannel.Channel1, results.FoundRfChannel);
            }
        }

        [Fact]
        public void LiveDataComesFromTheSensorsRegisters()
        {
            using (new CoordinatorStandIn(Arm))
            using (SensorChain chain = ConnectedTo(12345678, ZalriViaModule.Arm, ZalriViaRfChannel.Channel3))
            {
                Module arm = chain.Modules[ZalriViaModule.Arm];
                // The expected values come from the register words in Arm: battery 37320,
                // temperature 36000, laser 0x101, link quality 200, and the first three compass
                // words for the 270° angle.
                Assert.Equal(3.0, Compute.Voltage(arm.BatteryVoltage), 6);
                Assert.Equal(8.5988, Compute.Temperature(arm.Temperature), 4);
                Assert.Equal(ZalriViaLaser.Target, arm.Laser);
                Assert.Equal(-101, Compute.Lqi(arm.RadioLinkQuality));
                Assert.Equal(ZalriViaInternalControlRegister.Enable5v0, arm.InternalControlRegister);
                Assert.Equal(ZalriViaSystemRegister.ModType, arm.SystemRegister);
                Assert.Equal(270.0, Compute.Angle(arm.Compass), 6);
                // Accelerometer words are returned raw, with no conversion.
                Assert.Equal(new ushort[] { 10, 20, 30 }, arm.Accelerometer);

                // AllRegisters returns the raw words in register order. The three unused words and
                // the return register are not checked.
                ZalriViaAllRegisters all = arm.AllRegisters;
                Assert.Equal(new ushort[] { 32867, 32767, 100 }, all.compass);
                Assert.Equal(new ushort[] { 10, 20, 30 }, all.accelerometer);
                Assert.Equal(new ushort[] { 37320, 36000, 0x101, 200, 0x1000, 0x80 },
                    new[] { all.batteryVoltage, all.temperature, all.laser, all.radioLinkQuality, all.internalControl, all.system });

                // Streaming has to be switched off again before the chain is disposed.
                chain.AutoStream(ZalriViaModule.Arm);
                // The result has one entry per chain slot, four here. Index 3 holds Arm's words
                // and index 0 stays zero.
                ZalriViaAllAccelerometerBatteryTemperatureRegisters streamed = chain.GetAllAccelerometerBatteryTemperatureRegisters(4);
                chain.AutoStream(false);
                Assert.Equal(4, streamed.sensors.Length);
                Assert.Equal(new ushort[] { 10, 20, 30 }, streamed.sensors[3].accelerometer);
                Assert.Equal(37320, streamed.sensors[3].batteryVoltage);
                Assert.Equal(36000, streamed.sensors[3].temperature);
                Assert.Equal(0, streamed.sensors[0].batteryVoltage); // no Boom in this chain
                // The status register encodes the chain length as a module value, so a chain that
                // ends at Arm decodes to Arm.
                Assert.Equal(ZalriViaModule.Arm, DecodeChainLength(streamed.coordinatorStatusRegister));
            }
        }

        [Fact]
        public void ChainControlKeepsTheLengthApartFromTheFlags()
        {
            using (new CoordinatorStandIn(Boom))
            using (SensorChain chain = new SensorChain())
            {
                Module coordinator = chain.Modules[ZalriViaModule.Coordinator];
                // Both flags are set before streaming starts, to show that changing the chain
                // length leaves them untouched.
                coordinator.LaserSensorMode = true;
                coordinator.AlternativePriority = true;
                // Streaming to Bucket sets the length to 5.
                chain.AutoStream(ZalriViaModule.Bucket);
                Assert.True(chain.AutoStream());
                Assert.Equal(5, chain.Length);
                Assert.True(chain.PacketLoss); // no sensor at Bucket

                chain.AutoStream(false);
                Assert.False(chain.AutoStream());
                Assert.Equal(0, chain.Length);
                Assert.True(chain.PacketLoss); // kept once streaming stops
                // Every flag set above must survive the length dropping to 0. RecFail sits beside
                // them, matching the packet loss kept above.
                Assert.Equal(ZalriViaSystemRegister.LaserSensorMode | ZalriViaSystemRegister.AlternativePriority | ZalriViaSystemRegister.ModType | ZalriViaSystemRegister.RecFail,
                    coordinator.SystemRegister);

                coordinator.LaserSensorMode = false;
                coordinator.AlternativePriority = false;
                Assert.False(coordinator.LaserSensorMode);
                Assert.False(coordinator.AlternativePriority);
                // A successful connect to a real sensor clears the packet loss flag.
                Assert.True(chain.ConnectTo(11111111, ZalriViaModule.Boom));
                Assert.False(chain.PacketLoss);
            }
        }

        [Fact]
        public void LaserHitsAreRaisedUntilTheThreadExits()
        {
            using (new CoordinatorStandIn(Arm))
            using (SensorChain chain = ConnectedTo(12345678, ZalriViaModule.Arm, ZalriViaRfChannel.Channel3))
            {
                // Laser sensor mode on Arm lets the chain report laser hits. Arm's laser word
                // 0x101 reads as Target.
                chain.Modules[ZalriViaModule.Arm].LaserSensorMode = true;
                Assert.True(chain.Modules[ZalriViaModule.Arm].LaserSensorMode);
                List<LaserArgs> hits = new List<LaserArgs>();
                // The handler locks the list because Run delivers hits on the chain's own thread
                // while this test reads them.
                chain.LaserHit += (sender, args) => { lock (hits) hits.Add(args); };
                chain.Run();
                // Poll for at most 100 × 50 ms = 5 s until the first hit arrives.
                for (int i = 0; i < 100 && hits.Count == 0; i++)
                    Thread.Sleep(50);
                // After ExitThread and a 500 ms pause, the count must stay fixed for another 500
                // ms; any growth would mean hits still arrive after exit.
                chain.ExitThread();
                Thread.Sleep(500);
                int count = hits.Count;
                Thread.Sleep(500);
                Assert.Equal(count, hits.Count);
                Assert.Equal(ZalriViaModule.Arm, hits[0].Module);
                Assert.Equal(ZalriViaLaser.Target, hits[0].Laser);
            }
        }

        [Fact]
        public void ModuleEepromIsWrittenWithItsBackups()
        {
            using (new CoordinatorStandIn(Boom))
            using (SensorChain chain = ConnectedTo(11111111, ZalriViaModule.Boom, ZalriViaRfChannel.Channel1))
            {
                Module boom = chain.Modules[ZalriViaModule.Boom];
                // Connecting fills the module's EEPROM view with its encoded serial and RF
                // channel.
                Assert.Equal(EncodeAddress(11111111, ZalriViaModule.Boom), (ulong)boom.Eeprom[ZalriViaEepromAddress.ThisAddress]);
                Assert.Equal((byte)ZalriViaRfChannel.Channel1, (byte)boom.Eeprom[ZalriViaEepromAddress.RfChannel]);

                ulong next = EncodeAddress(22222222, ZalriViaModule.PitchRollCompass);
                // Writing only the second backup must also store the same value in NextAddress and
                // the first backup.
                boom.Eeprom[ZalriViaEepromAddress.NextAddressBackup2] = next;
                Assert.Equal(next, (ulong)boom.Eeprom[ZalriViaEepromAddress.NextAddress]);
                Assert.Equal(next, (ulong)boom.Eeprom[ZalriViaEepromAddress.NextAddressBackup1]);
                // With all three copies equal, the consistency check returns ThisAddress. After
                // one byte of a backup changes, it returns NextAddress.
                Assert.Equal(ZalriViaSelfCheckResults.ThisAddress, boom.SelfCheck(ZalriViaSelfCheck.AddressConsistency));

                boom.Eeprom[(ZalriViaEepromAddress)0x49] = (byte)0x12; // one byte of the first backup
                Assert.Equal(ZalriViaSelfCheckResults.NextAddress, boom.SelfCheck(ZalriViaSelfCheck.AddressConsistency));
            }
        }

        [Fact]
        public void EepromImagesAreWrittenToAndReadFromAModule()
        {
            // The image is written to a file, loaded into the coordinator and read back. The two
            // files must match line for line.
            CoordinatorEeprom image = new CoordinatorEeprom(false);
            image.ChainAddresses = new ulong[] { 777, 11111111 };
            string written = Files.Temp();
            image.Write(written);
            using (new CoordinatorStandIn())
            using (SensorChain chain = new SensorChain())
            {
                Module coordinator = chain.Modules[ZalriViaModule.Coordinator];
                coordinator.WriteEeprom(written);
                // Connecting by 777 afterwards shows that the written image took effect on the
                // coordinator.
                Assert.True(chain.ConnectTo(777, ZalriViaModule.Coordinator));
                string read = Files.Temp();
                coordinator.ReadEeprom(read);
                Assert.Equal(File.ReadAllLines(written), File.ReadAllLines(read));
            }
        }

        [Fact]
        public void FirmwareIsFlashedToASensorAndToACoordinatorInRecovery()
        {
            // Three 16-byte records at 0x0000, 0x0070 and 0x7000 of fills 0x11, 0x22 and 0x33,
            // closed by the Intel HEX end-of-file record.
            string firmware = Files.Temp(Files.Record(0x0000, 0x11), Files.Record(0x0070, 0x22), Files.Record(0x7000, 0x33), ":00000001FF");
            using (CoordinatorStandIn standIn = new CoordinatorStandIn(Boom))
            {
                using (SensorChain chain = ConnectedTo(11111111, ZalriViaModule.Boom, ZalriViaRfChannel.Channel1))
                {
                    Module boom = chain.Modules[ZalriViaModule.Boom];
                    boom.EnterFlashMode();
                    boom.WriteFlash(firmware);
                    // On Boom the record at 0x0070 lands in the 64-byte page that starts at
                    // 0x0040.
                    standIn.WaitFor("Boom 11111111: flash page 0x0040, 64 bytes");
                    // A page that starts in the middle of a flash page is refused every time.
                    System.Exception refused = Assert.Throws<ZalriViaException>(() => boom.WriteFlash(Files.Temp(Files.Record(0x0040, 0x55), ":00000001FF")));
                    Assert.Equal("Could not write the firmware page at 0x0040.", refused.Message);
                    Assert.True(boom.Reset());
                    standIn.WaitFor("Boom 11111111: reset (Main)");
                }
                // CoordinatorRecovery is static and survives into later tests, so the finally
                // block clears it even when flashing throws.
                SensorChain.CoordinatorRecovery = true;
                try
                {
                    using (SensorChain chain = new SensorChain())
                        chain.Modules[ZalriViaModule.Coordinator].WriteFlash(firmware);
                }
                finally
                {
                    SensorChain.CoordinatorRecovery = false;
                }
                // The coordinator writes 128-byte pages, so 0x0000 and 0x0070 share the page at
                // 0x0000. No page at 0x7000 may appear in the output.
                standIn.WaitFor("Coordinator: flash page 0x0000, 128 bytes");
                Assert.DoesNotContain(standIn.Output, line => line.Contains("page 0x7000"));
            }
        }
    }
}
