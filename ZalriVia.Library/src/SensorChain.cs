/*
 * Drives a chain of wireless sensor modules through one coordinator on a serial port. SensorChain
 * opens a CoordinatorInterface and builds a ModuleList with one Module per module kind. Most
 * operations read or write the coordinator module's system register or its address settings.
 * Connecting sets temporary addresses, turns on auto-stream for one second and counts it as
 * success when the packet-loss flag stays clear; Search repeats this over RF channels and module
 * kinds on a BackgroundWorker. A separate thread polls laser state and raises LaserHit, and static
 * helpers pack serial numbers and module kinds into 64-bit addresses.
 */
namespace ZalriVia
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Threading;

    public partial class SensorChain : IDisposable
    {
        /// <summary>
        /// Pause in milliseconds between turning auto-stream on and off in each connection attempt,
        /// so every attempt lasts at least one second.
        /// </summary>
        private const ushort connectToSleep = 1000;
        /// <summary>
        /// Attempts per connect; with the one-second pause, a connect that fails takes at least 16
        /// seconds.
        /// </summary>
        private const byte connectToRetry = 16;

        public delegate void LaserHitHandler(object sender, LaserArgs args);

        /// <summary>
        /// Raised from the thread started by Run, so handlers run on that thread and not on the
        /// caller's.
        /// </summary>
        public event LaserHitHandler LaserHit;

        public class LaserArgs : EventArgs
        {
            private ZalriViaModule _module;
            private ZalriViaLaser _laser;

            public LaserArgs(ZalriViaModule module, ZalriViaLaser laser)
            {
                Module = module;
                Laser = laser;
            }

            public ZalriViaModule Module
            {
                get { return _module; }
                set { _module = value; }
            }

            public ZalriViaLaser Laser
            {
                get { return _laser; }
                set { _laser = value; }
            }
        }

        /// <summary>
        /// Null after Dispose, so PortName, Sync, Listen and the connect methods all need a chain
        /// that has not been disposed.
        /// </summary>
        internal CoordinatorInterface Coordinator;
       
        
        /// <summary>
        /// Shifting left by one drops the flag in bit 63, and shifting right by 17 drops the two
        /// module bytes, leaving a 47-bit serial. Example: EncodeAddress(1234, m) decodes back to
        /// 1234. An address whose 47 serial bits are all ones decodes to 0.
        /// </summary>
        public static ulong DecodeAddress(ulong address)
        {
            ulong tmp = (address << 1) >> 17;
            return tmp == 0x7FFFFFFFFFFF ? 0 : tmp;
        }

        /// <summary>
        /// Bit 63 is set as a flag, the serial goes from bit 16 upward, and the module value fills
        /// both low bytes. Serial 5 with module value 1 gives 0x8000000000050101. Only serials
        /// below 2^47 round-trip through DecodeAddress.
        /// </summary>
        public static ulong EncodeAddress(ulong serialNumber, ZalriViaModule module)
        {
            return ((ulong)0x01 << 63) + (serialNumber << 16) + ((ulong)module << 8) + ((ulong)(module));
        }

        /// <summary>
        /// Both low bytes must hold the same module value; a mismatch such as 0x0201 throws rather
        /// than picking one byte.
        /// </summary>
        public static ZalriViaModule ExtractModule(ulong address)
        {
            ulong module0 = address & 0xFF;
            ulong module1 = (address & 0xFF00) >> 8;
            if (module0 != module1) throw new ZalriViaException("Inconsistent module descriptor in address");
            return (ZalriViaModule)module0;
        }
        
        public static ulong EncodeAddress(ulong serialNumber)
        {
            return EncodeAddress(serialNumber, ZalriViaModule.Boom);
        }

        /// <summary>
        /// Masks bits 9-12 with 0x1E00 and shifts right by 9, giving 0 to 15; this is the field
        /// AutoStream writes. Example: 0x0700 yields 3.
        /// </summary>
        public static ZalriViaModule DecodeChainLength(ZalriViaSystemRegister register)
        {
            return (ZalriViaModule)(((ushort)register & 0x1E00) >> 9);
        }

        /// <summary>
        /// Collects the data of values under HKLM\Hardware\DeviceMap\SerialComm whose names match
        /// the VCP prefix. It then keeps only those ports that a CoordinatorInterface can open. A
        /// missing key yields an empty array.
        /// </summary>
        public static string[] GetPortNames()
        {
            ArrayList availablePortNames = new ArrayList();
            ArrayList attemptedPortNames = new ArrayList();

            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Hardware\\DeviceMap\\SerialComm");
            string name;

            if (rk == null) return new string[0];

            foreach (string portName in rk.GetValueNames())
            {
                // A value that is not a string ends the whole scan; it is not just skipped.
                if (!(rk.GetValue(portName) is string)) break;

                // Only names exactly one character longer than the prefix match, such as
                // \Device\VCP0 to \Device\VCP9.
                name = portName.Substring(0, portName.Length - 1);
                if (name == @"\Device\VCP")
                {
                    attemptedPortNames.Add(rk.GetValue(portName));
                }
            }
            rk.Close();

            for (int i = 0; i < attemptedPortNames.Count; i++)
            {
                try
                {
                    // Opening the port is the test. A constructor that throws drops the port
                    // silently; a successful one is disposed at once, which frees the port again.
                    new CoordinatorInterface((string)(attemptedPortNames[i])).Dispose();
                    availablePortNames.Add(attemptedPortNames[i]);
                }
                catch
                {
                }
            }

            return (string[])availablePortNames.ToArray(typeof(string));
        }

        /// <summary>
        /// Probes the ports just as GetPortNames does, so it briefly opens each one.
        /// </summary>
        public static bool CanOpen()
        {
            return GetPortNames().Length > 0;
        }


        static public bool CoordinatorRecovery{get; set;}
        static SensorChain()
        {
            SensorChain.CoordinatorRecovery = false;
        }
        public SensorChain()
            : this("")
        { }  
        public ModuleList Modules = new ModuleList();
        /// <summary>
        /// Set by ExitThread and read by the Background loop on another thread; volatile so the
        /// loop sees the change.
        /// </summary>
        private volatile bool stop=false;
        /// <summary>
        /// Set by the byte overload and reused by the parameterless one; while it is 0, the result
        /// holds no sensors.
        /// </summary>
        private byte getAllAccelerometerBatteryTemperatureRegistersChainLength = 0;
        
        public SensorChain(string portName)
        {
            if (portName.Length == 0) Coordinator = new CoordinatorInterface();
            else Coordinator = new CoordinatorInterface(portName);

            // Modules are added in enum order because ModuleList indexes by the module's numeric
            // value. This order must match the values of ZalriViaModule.
            Modules.Add(new Module(this, ZalriViaModule.Coordinator));
            Modules.Add(new Module(this, ZalriViaModule.Boom));
            Modules.Add(new Module(this, ZalriViaModule.PitchRollCompass));
            Modules.Add(new Module(this, ZalriViaModule.ArticulatedBoom));
            Modules.Add(new Module(this, ZalriViaModule.Arm));
            Modules.Add(new Module(this, ZalriViaModule.Bucket));
            Modules.Add(new Module(this, ZalriViaModule.Tilt));
            
        }

        public SensorChain(ZalriViaModule module)
            : this()
        {
            AutoStream(module);
        }

        /// <summary>
        /// Passing Coordinator, value 0, makes AutoStream clear the field without setting the
        /// enable bit.
        /// </summary>
        public void AutoStream(bool enabled)
        {
            AutoStream(enabled ? ZalriViaModule.Boom : ZalriViaModule.Coordinator);
        }

        /// <summary>
        /// Read-modify-write of the coordinator's system register. It clears bit 8 and bits 9-12.
        /// For any module above Coordinator it then sets bit 8 and writes the module value into
        /// bits 9-12. Example: Tilt as 6 gives 0x0100 + (6 &lt;&lt; 9) = 0x0D00. All other bits
        /// keep the value read.
        /// </summary>
        public void AutoStream(ZalriViaModule module)
        {
            ZalriViaSystemRegister register = Modules[ZalriViaModule.Coordinator].SystemRegister;
            register &= unchecked((ZalriViaSystemRegister)~(((ushort)0x0F << 9) + 0x0100));
            if (module > 0) register |= (ZalriViaSystemRegister)(0x0100 + ((ushort)module << 9));
            Modules[ZalriViaModule.Coordinator].SystemRegister = register;
        }

        /// <summary>
        /// True only when every bit of the AutoStream flag is set.
        /// </summary>
        public bool AutoStream()
        {
            return (Modules[ZalriViaModule.Coordinator].SystemRegister & ZalriViaSystemRegister.AutoStream) == ZalriViaSystemRegister.AutoStream;
        }

        public byte Length
        {
            // The length field alone, bits 9-12, without the laser and priority flags above it.
            get { return (byte)DecodeChainLength(Modules[ZalriViaModule.Coordinator].SystemRegister); }
        }

        /// <summary>
        /// ConnectTo treats a clear RecFail flag after a burst of streaming as proof that the
        /// module answered.
        /// </summary>
        public bool PacketLoss
        {
            get { return (Modules[ZalriViaModule.Coordinator].SystemRegister & ZalriViaSystemRegister.RecFail) == ZalriViaSystemRegister.RecFail; }
        }

        /// <summary>
        /// Disposes the coordinator once and nulls it, so later calls and the finalizer do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Coordinator != null)
            {
                Coordinator.Dispose();
                Coordinator = null;
            }
        }

        ~SensorChain()
        {
            if(Coordinator != null) Dispose();
        }


       

        public string PortName
        {
            get { return Coordinator.ToString(); }
        }

        public void Sync()
        {
            Coordinator.Sync();
        }

        public bool Listen
        {
            get { return Coordinator.Listen; }
            set { Coordinator.Listen = value; }
        }

        /// <summary>
        /// The coordinator's next address is set to 0x68 + 8 times the module value; for example,
        /// Arm as 4 gives 0x88. The module itself is given 0x68. Each attempt streams for one
        /// second. Cancellation, running out of retries or any SensorChainException returns false.
        /// </summary>
        public bool ConnectTo(ZalriViaModule module, BackgroundWorker backgroundWorker)
        {
            // The coordinator needs no connection step and always counts as connected.
            if (module == ZalriViaModule.Coordinator) return true;

            try
            {
                Modules[ZalriViaModule.Coordinator].TemporaryUseAddress((ushort)(0x68 + 8 * (byte)module), ZalriViaEepromUse.NextAddress);
            }
            catch (SensorChainException)
            {
                return false;
            }

            for (int tryCount = 0; tryCount < connectToRetry; tryCount++)
            {
                if (backgroundWorker != null && backgroundWorker.CancellationPending) return false;

                try
                {
                    Listen = false;
                    Modules[module].TemporaryUseAddress(0x68, ZalriViaEepromUse.ThisAddress);
                    Listen = true;
                    AutoStream(module);
                    Thread.Sleep(connectToSleep);
                    // Each attempt ends with auto-stream off, whether or not it succeeded.
                    AutoStream(false);
                    if (!PacketLoss) return true;
                }
                catch (SensorChainException)
                {
                    return false;
                }
            }

            return false;
        }

        public bool ConnectTo(ZalriViaModule module)
        {
            return ConnectTo(module, null);
        }

        /// <summary>
        /// For the coordinator this only compares the encoded address with its stored ThisAddress.
        /// Otherwise the encoded address is written into the coordinator's NextAddress between the
        /// 0x18 and 0x08 temporary settings. The module is given 0x18 in each of up to 16
        /// one-second attempts. Any SensorChainException returns false.
        /// </summary>
        public bool ConnectTo(ulong serialNumber, ZalriViaModule module, BackgroundWorker backgroundWorker)
        {
            ulong moduleAddress;
            moduleAddress = EncodeAddress(serialNumber, module);

            try
            {
                if (module == ZalriViaModule.Coordinator)
                {
                    // Is the Coordinator present?
                    return (moduleAddress == (ulong)Modules[ZalriViaModule.Coordinator].Eeprom[ZalriViaEepromAddress.ThisAddress]);
                }

                // Temporary Set Next Module Address = 0
                Modules[ZalriViaModule.Coordinator].TemporaryUseAddress(0x18, ZalriViaEepromUse.NextAddress);

                // Replaces any earlier target, so the attempts below reach this serial number and
                // module kind.
                Modules[ZalriViaModule.Coordinator].Eeprom[ZalriViaEepromAddress.NextAddress] = moduleAddress;
                Modules[ZalriViaModule.Coordinator].TemporaryUseAddress(0x08, ZalriViaEepromUse.NextAddress);


                // The same attempt cycle as the module-only overload, with 0x18 in place of 0x68
                // as the module's temporary address.
                for (int tryCount = 0; tryCount < connectToRetry; tryCount++)
                {
                    if (backgroundWorker != null && backgroundWorker.CancellationPending) return false;

                    Listen = false;
                    Modules[module].TemporaryUseAddress(0x18, ZalriViaEepromUse.ThisAddress);
                    Listen = true;
                    AutoStream(module);
                    Thread.Sleep(connectToSleep);
                    AutoStream(false);
                    if (!PacketLoss) return true;
                }

                return false;
            }
            catch (SensorChainException)
            {
                return false;
            }
        }

        public bool ConnectTo(ulong serialNumber, ZalriViaModule module)
        {
            return ConnectTo(serialNumber, module, null);
        }


        private struct ZalriViaSensorConnectArgument
        {
            public ulong serialNumber;
            public ZalriViaModule module;

            public ZalriViaSensorConnectArgument(ulong SerialNumber, ZalriViaModule module)
            {
                serialNumber = SerialNumber;
                this.module = module;
            }
        }

        public struct ZalriViaSensorSearchArguments
        {
            public ulong SerialNumber;
            public ZalriViaRfChannel FirstChannel;
            public ZalriViaRfChannel LastChannel;
        };

        public struct ZalriViaSensorSearchResults
        {
            public bool Found;
            public bool Cancelled;
            public ZalriViaModule FoundModule;
            public ZalriViaRfChannel FoundRfChannel;
        };

        /// <summary>
        /// Goes to the search worker as its argument. The worker reads the fixed arguments and
        /// writes its outcome through Results, which Search returns afterwards.
        /// </summary>
        public class ZalriViaSensorSearchParameters
        {
            private ZalriViaSensorSearchArguments arguments;
            ZalriViaSensorSearchResults results;

            internal ZalriViaSensorSearchResults Results
            {
                get { return results; }
                set { results = value; }
            }

            public ZalriViaSensorSearchParameters(ulong serialNumber, ZalriViaRfChannel firstChannel, ZalriViaRfChannel lastChannel)
            {
                ZalriViaSensorSearchArguments tmp;

                tmp.SerialNumber=serialNumber;
                tmp.FirstChannel=firstChannel;
                tmp.LastChannel=lastChannel;
                arguments = tmp;

                results = new ZalriViaSensorSearchResults();
                results.Cancelled = true; // until the search has ended
            }

            public ZalriViaSensorSearchArguments GetArgument()
            {
                return arguments;
            }
        }

        /// <summary>
        /// Returns whatever Results holds once the Wait object has been built; if the worker stored
        /// nothing, that is the initial Cancelled result. The serial number is shown zero-padded to
        /// eight digits.
        /// </summary>
        public SensorChain.ZalriViaSensorSearchResults Search(ulong serialNumber, ZalriViaRfChannel firstChannel, ZalriViaRfChannel lastChannel)
        {
            ZalriViaSensorSearchParameters param = new SensorChain.ZalriViaSensorSearchParameters(serialNumber, firstChannel, lastChannel);
            new Wait("Searching for sensor " + serialNumber.ToString("D8") + "...", Properties.Resources.stopwatch, searchDelegate, param);

            return param.Results;
        }

        public bool Search(ulong serialNumber)
        {
            // The default search covers Channel 1 only.
            return Search(serialNumber, ZalriViaRfChannel.Channel1, ZalriViaRfChannel.Channel1).Found;
        }

        /// <summary>
        /// Walks channels from FirstChannel down to LastChannel and tries every module kind from
        /// Boom to Tilt on each. It passes the worker to ConnectTo so that a cancellation cuts an
        /// attempt short. The first success records the module and channel and returns.
        /// </summary>
        void searchDelegate(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = (BackgroundWorker)sender;
            ZalriViaSensorSearchParameters arg = (ZalriViaSensorSearchParameters)e.Argument;
            int iterationCount;
            ZalriViaModule module;
            ZalriViaRfChannel rfChannel;
            int iteration;

            ZalriViaSensorSearchResults temp;

            // Attempt count for the progress percentage: the number of channels times six module
            // kinds. Example: FirstChannel 3 and LastChannel 1 give (1 + 3 - 1) * 6 = 18, about 5
            // percent per attempt. FirstChannel must not be below LastChannel.
            iterationCount = (byte)((byte)(1 + (byte)arg.GetArgument().FirstChannel) - (byte)arg.GetArgument().LastChannel) * 6;
            iteration = 0;

            // The test is >= on a byte, so a LastChannel of 0 never ends the loop, because
            // decrementing wraps back to 255. A cancelled search stops.
            for (rfChannel = arg.GetArgument().FirstChannel; (byte)rfChannel >= (byte)arg.GetArgument().LastChannel && !bw.CancellationPending; rfChannel--)
            {
                Modules[ZalriViaModule.Coordinator].TemporaryRfChannel(rfChannel);

                for (module = ZalriViaModule.Boom; module <= ZalriViaModule.Tilt && !bw.CancellationPending; module++)
                {
                    string m = module.ToDescription().Replace("&", "&&");
                    string r = rfChannel.ToDescription().ToLower();

                    bw.ReportProgress(100 * iteration++ / iterationCount, "Searching for " + m + " sensor " + arg.GetArgument().SerialNumber.ToString("D8") + " on radio " + r + "...");

                    if (ConnectTo(arg.GetArgument().SerialNumber, module, bw))
                    {
                        temp = new ZalriViaSensorSearchResults();
                        temp.Cancelled = false;
                        temp.Found = true;
                        temp.FoundModule = module;
                        temp.FoundRfChannel = rfChannel;
                        arg.Results = temp;
                        return;
                    }
                }
            }

            // Reached when nothing answered or the worker was cancelled; Cancelled tells the two
            // cases apart.
            temp = new ZalriViaSensorSearchResults();
            temp.Cancelled = bw.CancellationPending;
            temp.Found = false;
            arg.Results = temp;
        }

        /// <summary>
        /// Loops with no pause. Each pass checks stop, then raises LaserHit for every module from
        /// Boom to Tilt that has laser mode enabled and a Laser other than None. A laser that stays
        /// hit therefore fires the event again on every pass.
        /// </summary>
        private void Background()
        {
            while (true)
            {
                if (stop)
                {
                    // Cleared on the way out, so a loop started by a later Run keeps running.
                    stop = false;
                    break;
                }
                // Copied to a local so that another thread removing the last handler between the
                // check and the call cannot cause a null call.
                LaserHitHandler laserHit = LaserHit;
                if (laserHit != null)
                {
                    for (ZalriViaModule iModule = ZalriViaModule.Boom; iModule <= ZalriViaModule.Tilt; iModule++)
                        if (Modules[iModule].LaserSensorModeEnabled && Modules[iModule].Laser != ZalriViaLaser.None) laserHit(this, new LaserArgs(iModule, Modules[iModule].Laser));
                }
            }
        }

        /// <summary>
        /// Each call starts another loop thread; it is a background thread, so it does not keep the
        /// process alive. One ExitThread ends only one loop, because the first loop that sees stop
        /// clears it.
        /// </summary>
        public void Run()
        {
            Thread tr = new Thread(Background);
            tr.IsBackground = true;
            tr.Start();
        }

        /// <summary>
        /// Only requests the stop and returns before the thread ends.
        /// </summary>
        public void ExitThread()
        {
            stop = true;
        }

        /// <summary>
        /// Each sensor takes five words: three accelerometer values, battery voltage and
        /// temperature. The last word is the coordinator's system register. Example: chain length 2
        /// reads words 0-4 and 5-9, and the status comes from the final word.
        /// </summary>
        public ZalriViaAllAccelerometerBatteryTemperatureRegisters GetAllAccelerometerBatteryTemperatureRegisters()
        {
            ushort[] register = Coordinator.GetCachedRegister(ZalriViaModule.Boom, ZalriViaRegisterSequence.AccelerometerBatteryTemperature, getAllAccelerometerBatteryTemperatureRegistersChainLength);
            ArrayList sensorBatteryTemperatureRegisters = new ArrayList();
            ZalriViaAccelerometerBatteryTemperatureRegisters tmp;

            for (int iSensor = 0; iSensor < getAllAccelerometerBatteryTemperatureRegistersChainLength; iSensor++)
            {
                int iRegister = iSensor * 5;

                tmp = new ZalriViaAccelerometerBatteryTemperatureRegisters();
                tmp.accelerometer = new ushort[3] { register[iRegister], register[iRegister + 1], register[iRegister + 2] };
                tmp.batteryVoltage = register[iRegister + 3];
                tmp.temperature = register[iRegister + 4];
                sensorBatteryTemperatureRegisters.Add(tmp);
            }

            ZalriViaAllAccelerometerBatteryTemperatureRegisters tmp1 = new ZalriViaAllAccelerometerBatteryTemperatureRegisters();
            tmp1.coordinatorStatusRegister = (ZalriViaSystemRegister)register[register.Length - 1];
            tmp1.sensors = (ZalriViaAccelerometerBatteryTemperatureRegisters[])sensorBatteryTemperatureRegisters.ToArray(typeof(ZalriViaAccelerometerBatteryTemperatureRegisters));
            return tmp1;
        }

        /// <summary>
        /// Stores the length for later parameterless calls, then reads with it.
        /// </summary>
        public ZalriViaAllAccelerometerBatteryTemperatureRegisters GetAllAccelerometerBatteryTemperatureRegisters(byte chainLength)
        {
            getAllAccelerometerBatteryTemperatureRegistersChainLength = chainLength;
            return GetAllAccelerometerBatteryTemperatureRegisters();
        }        
    }

    /// <summary>
    /// The module value cast to byte is the list index, so entries must be added in enum order.
    /// </summary>
    public class ModuleList
    {
        internal void Add(Module module)
        {
            Modules.Add(module);
        }

        /// <summary>
        /// The setter only replaces an existing slot; an index at or beyond the count throws from
        /// ArrayList.
        /// </summary>
        public Module this[ZalriViaModule module]
        {
            get { return (Module)Modules[(byte)module]; }
            set { Modules[(byte)module] = value; }
        }

        private ArrayList Modules = new ArrayList();

        public ModuleList()
        { }
    }
}
