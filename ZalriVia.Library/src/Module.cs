/*
 * Represents one module of a sensor chain and sends every hardware action through the chain's
 * coordinator, tagged with this module's identity. EEPROM values of 1, 2 or 8 bytes are assembled
 * from or split into single-byte coordinator reads and writes, most significant byte first.
 * Register properties return the coordinator's cached register words, and flag setters read the
 * system register, change one bit and write it back, sending only the high byte. Full EEPROM
 * dumps, EEPROM loads and firmware flashing run as BackgroundWorker work started through Wait,
 * with the file name passed as the worker argument. The laser flag set here is read by
 * SensorChain's background loop to decide which modules raise LaserHit.
 */
namespace ZalriVia
{
    public partial class Module
    {
        /// <summary>
        /// Number of EEPROM bytes covered by a full dump or load, addresses 0 to 1023.
        /// </summary>
        private const ushort eepromSize = 1024;

        /// <summary>
        /// Identity passed to every coordinator call, so one coordinator can serve all modules of
        /// the chain.
        /// </summary>
        private readonly ZalriViaModule module;
        private readonly SensorChain chain;

        public EepromIndexer Eeprom { get; set; }

        /// <summary>
        /// Starts false, so a module raises no LaserHit events until LaserSensorMode is set to true
        /// through its setter.
        /// </summary>
        private bool _LaserSensorModeEnabled = false;

        /// <summary>
        /// Leaves chain, module and Eeprom unassigned, so anything that reaches the coordinator
        /// needs the internal constructor.
        /// </summary>
        Module()
        { }

        internal Module(SensorChain chain, ZalriViaModule module)
        {
            this.chain = chain;
            this.module = module;
            Eeprom = new EepromIndexer(this);
        }

        /// <summary>
        /// Returns a boxed array whose element type follows size, filled with count consecutive
        /// blocks. For size 2 and count 2, bytes 0x12, 0x34, 0x56, 0x78 at address onward give {
        /// 0x1234, 0x5678 }. A count of 0 returns an empty array without touching the EEPROM.
        /// </summary>
        internal object Read(ZalriViaEepromAddress address, byte size, byte count)
        {
            object result;
            switch (size)
            {
                case 1:
                    result = new byte[count];
                    break;
                case 2:
                    result = new ushort[count];
                    break;
                case 8:
                    result = new ulong[count];
                    break;
                default:
                    // Any other size, such as 0 or 4, throws before any EEPROM byte is read.
                    throw new SensorChainException("Can only read block size of 1, 2 or 8 bytes from EEPROM.");
            }

            for (byte block = 0; block < count; block++)
            {
                // Cleared for each block, so no bits carry over from the previous block.
                ulong data = 0;

                // Bytes are read big-endian: the lowest EEPROM address becomes the most
                // significant byte. Block i of size s starts at address + i*s.
                for (byte byteX = 0; byteX < size; byteX++)
                    data = (data << 8) | chain.Coordinator.ReadEeprom(module, (ushort)((ushort)address + (block * size) + byteX));

                // Narrowing casts are exact here because the loop shifted in only size bytes.
                switch (size)
                {
                    case 1:
                        ((byte[])result)[block] = (byte)data;
                        break;
                    case 2:
                        ((ushort[])result)[block] = (ushort)data;
                        break;
                    case 8:
                        ((ulong[])result)[block] = data;
                        break;
                }
            }

            return result;
        }
        /// <summary>
        /// Reads one block and unboxes it, so callers receive a boxed byte, ushort or ulong and
        /// must cast to that exact type.
        /// </summary>
        internal object Read(ZalriViaEepromAddress address, byte size)
        {
            object result = Read(address, size, 1);

            switch (size)
            {
                case 1:
                    return ((byte[])result)[0];
                case 2:
                    return ((ushort[])result)[0];
                case 8:
                    return ((ulong[])result)[0];
                default:
                    throw new SensorChainException("Can only read block size of 1, 2 or 8 bytes from EEPROM.");
            }
        }
        /// <summary>
        /// The width comes from the runtime type of data. A ushort 0x1234 writes 0x12 at address
        /// and 0x34 at address + 1.
        /// </summary>
        internal void Write(ZalriViaEepromAddress address, object data)
        {
            byte size = 0;
            ulong value = 0;

            // Only byte, ushort and ulong are accepted. Other integer types such as int are
            // rejected even when the value would fit.
            if (data is byte) { size = 1; value = (byte)data; }
            if (data is ushort) { size = 2; value = (ushort)data; }
            if (data is ulong) { size = 8; value = (ulong)data; }

            // A null argument also lands here, because none of the type tests match it. This
            // throws ZalriViaException, while Read throws SensorChainException for a bad size.
            if (size == 0) throw new ZalriViaException("Data is wrong length");

            for (byte byteX = 0; byteX < size; byteX++)
            {
                // Writes most significant byte first, the same order Read expects.
                byte byteY = (byte)(value >> ((size * 8) - (8 * byteX) - 8));
                // Each byte is its own coordinator call, so if a later call throws, the earlier
                // bytes have already been sent.
                chain.Coordinator.WriteEeprom(module, (ushort)((ushort)address + byteX), byteY);
            }

        }

        public bool Reset()
        {
            // Uses Main mode and passes the coordinator's success result through unchanged.
            return Reset(ZalriViaResetMode.Main);
        }

        public bool Reset(ZalriViaResetMode resetMode)
        {
            return chain.Coordinator.Reset(module, resetMode);
        }

        public ZalriViaSelfCheckResults SelfCheck(ZalriViaSelfCheck selfCheck)
        {
            return chain.Coordinator.SelfCheck(module, selfCheck);
        }

        public void SelfCheck()
        {
            // Runs the None check and discards the returned results.
            SelfCheck(ZalriViaSelfCheck.None);
        }

        public void TemporaryUseAddress(ushort address, ZalriViaEepromUse useAs)
        {
            chain.Coordinator.TemporaryUseAddress(module, address, useAs);
        }

        public void TemporaryUseAddress(ZalriViaEepromAddress address, ZalriViaEepromUse useAs)
        {
            // The enum value is used directly as the raw EEPROM address.
            TemporaryUseAddress((ushort)address, useAs);
        }

        public void TemporaryRfChannel(ZalriViaRfChannel channel)
        {
            chain.Coordinator.TemporaryRfChannel(module, channel);
        }

        public void EnterFlashMode()
        {
            chain.Coordinator.EnterFlashMode(module);
        }

        private ushort CompassX
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.CompassX); }
        }

        private ushort CompassY
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.CompassY); }
        }

        private ushort CompassZ
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.CompassZ); }
        }

        private ushort AccelerometerX
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.AccelerometerX); }
        }

        private ushort AccelerometerY
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.AccelerometerY); }
        }

        private ushort AccelerometerZ
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.AccelerometerZ); }
        }

        public ushort BatteryVoltage
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.BatteryVoltage); }
        }

        public ushort Temperature
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.Temperature); }
        }

        public ZalriViaLaser Laser
        {
            // The raw register word is cast to the enum without any range check.
            get { return (ZalriViaLaser)chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.Laser); }
        }

        public byte RadioLinkQuality
        {
            // The coordinator keeps its link quality in the high byte of this register, and other
            // modules keep it in the low byte.
            get { ushort register = chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.RadioLinkQuality); return (byte)(module == ZalriViaModule.Coordinator ? register >> 8 : register & 0xFF); }
        }

        public ZalriViaInternalControlRegister InternalControlRegister
        {
            get { return (ZalriViaInternalControlRegister)chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.InternalControl); }
        }

        public ZalriViaSystemRegister SystemRegister
        {
            get { return (ZalriViaSystemRegister)chain.Coordinator.GetCachedRegister(module, ZalriViaRegister.System); }
            // Only the high byte is sent, so bits 0-7 (such as the packet loss flag) cannot be
            // changed here.
            set { chain.Coordinator.SetRegisterHighByte(module, ZalriViaRegister.System, (byte)((ushort)value >> 8)); }
        }

        public bool LaserSensorMode
        {
            get { return (SystemRegister & ZalriViaSystemRegister.LaserSensorMode) == ZalriViaSystemRegister.LaserSensorMode; }
            set
            {
                // Read-modify-write: the current register is read, one flag is changed, and the
                // result goes back through SystemRegister, whose setter sends only bits 8-15. The
                // change therefore reaches the module only if the flag lies in that byte.
                ZalriViaSystemRegister tempRegister = SystemRegister;

                tempRegister = value ?
                    tempRegister | ZalriViaSystemRegister.LaserSensorMode :
                    tempRegister & ~ZalriViaSystemRegister.LaserSensorMode;
                SystemRegister = tempRegister;

                // The local flag is what the background laser loop reads, so it only follows
                // changes made through this setter.
                LaserSensorModeEnabled = value;

            }
        }

        /// <summary>
        /// Read by SensorChain's background loop. Only the LaserSensorMode setter changes it.
        /// </summary>
        internal bool LaserSensorModeEnabled
        {
            get { return _LaserSensorModeEnabled; }
            set { _LaserSensorModeEnabled = value; }
        }

        public bool AlternativePriority
        {
            get { return (SystemRegister & ZalriViaSystemRegister.AlternativePriority) == ZalriViaSystemRegister.AlternativePriority; }
            set
            {
                // Same read-modify-write as LaserSensorMode, but with no local flag to keep in
                // step.
                ZalriViaSystemRegister tempRegister = SystemRegister;

                tempRegister = value ?
                    tempRegister | ZalriViaSystemRegister.AlternativePriority :
                    tempRegister & ~ZalriViaSystemRegister.AlternativePriority;
                SystemRegister = tempRegister;
            }
        }

        public ushort[] Compass
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegisterSequence.Compass); }
        }

        public ushort[] Accelerometer
        {
            get { return chain.Coordinator.GetCachedRegister(module, ZalriViaRegisterSequence.Accelerometer); }
        }

        public ZalriViaAllRegisters AllRegisters
        {
            get
            {
                // Expects at least 15 words. A shorter sequence makes the fixed indices below
                // throw.
                ushort[] register = chain.Coordinator.GetCachedRegister(module, ZalriViaRegisterSequence.All);
                ZalriViaAllRegisters tmp;

                tmp = new ZalriViaAllRegisters();

                tmp.compass = new ushort[3] { register[0], register[1], register[2] };
                tmp.accelerometer = new ushort[3] { register[3], register[4], register[5] };
                tmp.batteryVoltage = register[6];
                tmp.temperature = register[7];
                // Register words 10-12 are not mapped into the result.
                tmp.laser = register[8];
                tmp.radioLinkQuality = register[9];
                tmp.internalControl = register[13];
                tmp.system = register[14];

                return tmp;
            }
        }

        private void readEeprom(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.ComponentModel.BackgroundWorker worker = (System.ComponentModel.BackgroundWorker)sender;
            // Buffer sized for EEPROM lines. It is filled address by address and written to disk
            // only after the loop completes.
            HexFile data = new HexFile(HexWidth.EepromLines);

            for (ushort x = 0; x < eepromSize; x++)
            {
                // Progress runs 0-99 in steps over the 1024 EEPROM bytes.
                worker.ReportProgress(100 * x / eepromSize);
                // One coordinator read per byte, so a full dump makes 1024 separate requests.
                data[x] = chain.Coordinator.ReadEeprom(module, x);

                // A cancelled read returns before Save, so no partial file is written.
                if (worker.CancellationPending) return;
            }

            // The worker argument is the target path passed in by ReadEeprom.
            data.Save((string)e.Argument);
        }

        public void ReadEeprom(string filename)
        {
            // Wait runs readEeprom with filename as the worker argument.
            new Wait("Reading EEPROM from " + module.ToString() + "...", Properties.Resources.export1, readEeprom, filename);
        }

        private void writeEeprom(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.ComponentModel.BackgroundWorker worker = (System.ComponentModel.BackgroundWorker)sender;
            // Loads the source image from the path given as the worker argument before any byte is
            // written.
            HexFile data = new HexFile((string)e.Argument);

            for (ushort x = 0; x < eepromSize; x++)
            {
                worker.ReportProgress(100 * x / eepromSize);
                // Bytes are written in ascending address order, from 0 up to 1023.
                chain.Coordinator.WriteEeprom(module, x, data[x]);

                // A cancelled write leaves the EEPROM partly updated up to the current byte.
                if (worker.CancellationPending) return;
            }
        }

        public void WriteEeprom(string filename)
        {
            new Wait("Writing EEPROM to " + module.ToString() + "...", Properties.Resources.import1, writeEeprom, filename);
        }

        /// <summary>
        /// Pages are flashed in list order. Each successful page is followed by the next, with no
        /// rollback if a later page fails.
        /// </summary>
        private void writeFlash(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.ComponentModel.BackgroundWorker worker = (System.ComponentModel.BackgroundWorker)sender;

            Firmware rom = new Firmware(new IntelHex((string)e.Argument));
            // Firmware is trimmed at 0x7000 before any page is flashed.
            rom.Trim(0x7000);

            ushort tries;
            ushort n = 0;
            while (n < rom.Count)
            {
                // Progress is reported before each page, so it starts at 0 and ends at 100 *
                // (Count - 1) / Count. With 4 pages the last report is 75.
                worker.ReportProgress(100 * n / rom.Count);
                FirmwarePage page = rom[n];
                // Advanced before the retries so the loop moves on once the page succeeds.
                n++;

                // Each page is tried up to 16 times; a page that fails them all ends the write.
                for (tries = 0; tries < 16; tries++)
                    if (chain.Coordinator.FlashPage(module, page.Address, page.Code)) break;
                // tries reaches 16 only when every attempt returned false. The address is printed
                // as four hex digits, for example 0x0200.
                if (tries == 16) throw new ZalriViaException("Could not write the firmware page at 0x" + page.Address.ToString("X4") + ".");
            }
        }

        public void WriteFlash(string filename)
        {
            // Passes filename through Wait as the worker argument, which writeFlash reads as the
            // Intel HEX path.
            new Wait("Writing firmware to " + module.ToString() + "...", Properties.Resources.cpu_flash, writeFlash, filename);
        }
    }
}
