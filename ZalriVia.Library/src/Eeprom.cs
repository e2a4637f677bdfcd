using System;

namespace ZalriVia
{
    /// This class provides methods for reading and writing sensor module EEPROM data.
    public class Eeprom
    {
        const byte calibrationArrayLength = 24;
        private HexFile hexFile;
        private Byte sensorNumber;

        /// <summary>
        /// Packs a chain address. Bit 63 is set, the label is shifted left 16 bits, and the tag
        /// byte is stored in both of the two lowest bytes. Label 0x123456 with tag 2 gives
        /// 0x8000001234560202.
        /// </summary>
        private UInt64 encodeAddress(UInt64 label, Byte sensorNumber)
        {
            // Bit 63 is always set in an encoded address, so an encoded address is never zero.
            UInt64 addressContent = 0x8000000000000000; // Label bit 7 of the high byte always true (msb, tagging each module firmware upon reset.)
            // Label bits above 47 collide with the flag bit or shift out of the value.
            addressContent |= Convert.ToUInt64(label) << 16; // Six bytes worth of 24 bit MAC addresses of which the upper 8 bits are zero chunked in 3 bytes
            addressContent |= (UInt64)sensorNumber << 8; // Second lowest byte contains sensorNumber
            addressContent |= sensorNumber; // Lowest byte contains the same value as the sensorNumber
            return addressContent;
        }

        /// <summary>
        /// Drops bit 63 and the two low tag bytes, undoing encodeAddress. 0x8000001234560202
        /// decodes to 0x123456.
        /// </summary>
        private UInt64 decodeAddress(UInt64 address)
        {
            UInt64 decoded = address;
            decoded <<= 1;
            decoded >>= 17;
            return decoded;
        }

        private bool writeOriginalSerialNumber = true;

        /// Constructor for writing a new eeprom image to a sensor module.
        /// Sets default values that do not require writing new values to the module after a factory reset.
        public Eeprom(ZalriViaModule sensorNumber)
        {
            hexFile = new HexFile(HexWidth.EepromLines); // Create a 1024-byte buffer pretending to be an EEPROM of a sensor module
            this.sensorNumber = (Byte)sensorNumber;
            // Module 0 is typed 0 and every other module is typed 1.
            ModuleType = (byte)sensorNumber == 0 ? (byte)0 : (byte)1;
            PanAddress = 0;
            RfChannel = (byte)ZalriViaRfChannel.Channel1;
            SyncWord = 0xA70F;
            FirmwareVersion = 0;
            CcaRegistry = 0x7F;
            TransmitInterval = 140; // ms
        }

        /// Constructor for reading an eeprom image from an Intel HEX file.
        public Eeprom(string filename)
        {
            hexFile = new HexFile(filename);
            // The image already holds its original serial number, which a new own address keeps.
            writeOriginalSerialNumber = false;
            // Only the sensor number is cached. Every other property reads the image on each
            // access.
            sensorNumber = (Byte)hexFile.Read(ZalriViaEepromAddress.SensorNumber, 1);
        }

        /// Constructor for blank eeprom images.
        public Eeprom()
        {
            // The sensor number stays 0 here, so addresses written through this instance are
            // tagged as module 0.
            hexFile = new HexFile(HexWidth.EepromLines);
        }

        /// Gets a ZalriViaModule object representation of the sensornumber stored in an eeprom image.
        public ZalriViaModule SensorNumber
        {
            get { return (ZalriViaModule)sensorNumber; }
        }

        /// Gets or sets own PAN address
        public UInt64 ThisAddress
        {
            get
            {
                return decodeAddress((UInt64)hexFile.Read(ZalriViaEepromAddress.ThisAddress, 8)); // Get and decode this address
            }
            set
            {
                UInt64 encodedAddress = encodeAddress(value, sensorNumber); // Encode this address
                // The address is written three times, to the main slot and two backup slots, and
                // the getter reads only the main one.
                hexFile.Write(ZalriViaEepromAddress.ThisAddress, encodedAddress); // Write this address
                hexFile.Write(ZalriViaEepromAddress.ThisAddressBackup1, encodedAddress);
                hexFile.Write(ZalriViaEepromAddress.ThisAddressBackup2, encodedAddress);
                if (writeOriginalSerialNumber)
                {
                    // An image built here takes its own address as its original serial number
                    // too; an image loaded from file keeps the one it holds.
                    hexFile.Write(ZalriViaEepromAddress.OriginalSerialNumber, encodedAddress);
                    hexFile.Write(ZalriViaEepromAddress.OriginalSerialNumberBackup1, encodedAddress);
                    hexFile.Write(ZalriViaEepromAddress.OriginalSerialNumberBackup2, encodedAddress);
                }
            }
        }

        /// Gets or sets the next sensor module's address
        public UInt64 NextAddress
        {
            get
            {
                return decodeAddress((UInt64)hexFile.Read(ZalriViaEepromAddress.NextAddress, 8)); // Get and decode 
            }
            set
            {
                byte snPlus1 = sensorNumber;
                // A tag of 3 is skipped. Sensor 1 gets tag 2, and sensor 2 gets tag 4.
                if (snPlus1 == 2) snPlus1++; // Makes for easier reading due to the function, marking 0x02 as this and then 0x03, etc...
                UInt64 encodedAddress = encodeAddress(value, (byte)(snPlus1 + 1)); // Encode address and tag source
                hexFile.Write(ZalriViaEepromAddress.NextAddress, encodedAddress); // Write to the right location 
                hexFile.Write(ZalriViaEepromAddress.NextAddressBackup1, encodedAddress); 
                hexFile.Write(ZalriViaEepromAddress.NextAddressBackup2, encodedAddress); 
            }
        }
       
        /// Gets or sets the previous sensor module's address
        public UInt64 PreviousAddress
        {
            get
            {
                return decodeAddress((UInt64)hexFile.Read(ZalriViaEepromAddress.PreviousAddress, 8)); // Get and decode
            }
            set
            {
                byte snPlus1 = sensorNumber;
                // Sensor 4 is tagged like sensor 3, and sensor 0 is first raised to 1 so that
                // subtracting 1 cannot underflow. Sensors 0 and 1 both get tag 0.
                if (snPlus1 == 4) snPlus1--; // 5th sensor does not reside on the network
                if (snPlus1 == 0) snPlus1 = 1;
                UInt64 encodedAddress = encodeAddress(value, (byte)(snPlus1 - 1)); // Encode address and tag source
                hexFile.Write(ZalriViaEepromAddress.PreviousAddress, encodedAddress); // Write to the right location
                hexFile.Write(ZalriViaEepromAddress.PreviousAddressBackup1, encodedAddress);
                hexFile.Write(ZalriViaEepromAddress.PreviousAddressBackup2, encodedAddress);
            }
        }

        /// Gets or sets the 64-bit PAN address
        public UInt64 PanAddress
        {
            get
            {
                return (UInt64)hexFile.Read(ZalriViaEepromAddress.PanAddress, 8); // Get 
            }
            set
            {
                hexFile.Write(ZalriViaEepromAddress.PanAddress, value);
            }
        }

        /// Gets or sets the module type byte.
        public byte ModuleType
        {
            get
            {
                return (byte)hexFile.Read(ZalriViaEepromAddress.ModuleType, 1); // Get
            }
            set
            {
                hexFile.Write(ZalriViaEepromAddress.ModuleType, value);
            }
        }

        /// Gets or sets the RF transmit and receive channel id byte
        public byte RfChannel
        {
            get
            {
                return (byte)hexFile.Read(ZalriViaEepromAddress.RfChannel, 1); // Get
            }
            set
            {
                hexFile.Write(ZalriViaEepromAddress.RfChannel, value);
            }
        }

        /// Gets or sets the 16-bit CC2420 synchronization word
        public UInt16 SyncWord
        {
            get
            {
                return (UInt16)hexFile.Read(ZalriViaEepromAddress.SyncWord, 2); // Get
            }
            set
            {
                hexFile.Write(ZalriViaEepromAddress.SyncWord, value);
            }
        }

        /// Gets or sets the byte array representing the module's hardware capabilities
        public byte[] ModuleCapabilities
        {
            get
            {
                byte[] capabilities = new byte[2];
                capabilities[0] = (byte)hexFile.Read(ZalriViaEepromAddress.ModuleCapabilities, 1);
                capabilities[1] = (byte)hexFile.Read(ZalriViaEepromAddress.ModuleCapabilities2, 1);
                return capabilities;
            }
            set
            {
                // The value needs at least two elements, or this throws.
                hexFile.Write(ZalriViaEepromAddress.ModuleCapabilities, value[0]);
                hexFile.Write(ZalriViaEepromAddress.ModuleCapabilities2, value[1]);
            }
        }

        /// Gets or sets the maximum number of lost packets of this sensor module
        public byte MaxPacketLoss
        {
            get
            {
                return (byte)hexFile.Read(ZalriViaEepromAddress.MaxPacketLoss, 1);
            }
            set
            {
                hexFile.Write(ZalriViaEepromAddress.MaxPacketLoss, value);
            }
        }

        /// Gets or sets the 16-bit firmware version of the module
        public UInt16 FirmwareVersion
        {
            get
            {
                return (UInt16)hexFile.Read(ZalriViaEepromAddress.FirmwareVersion, 2);
            }
            set
            {
                hexFile.Write(ZalriViaEepromAddress.FirmwareVersion, value);
            }
        }

        /// Gets or sets the clear channel assert mode of the 802.15.4 radio module
        public byte CcaRegistry
        {
            get
            {
                return (byte)hexFile.Read(ZalriViaEepromAddress.ClearChannelAssert, 1);
            }
            set
            {
                hexFile.Write(ZalriViaEepromAddress.ClearChannelAssert, value);
            }
        }

        /// Gets or sets the array of 64-bit mac addresses associated with a coordinator
        /// (including the address of the coordinator).
        public UInt64[] ChainAddresses
        {
            get
            {
                UInt64[] macAddresses = new UInt64[7];
                for (int i = 0; i < 7; i++)
                    macAddresses[i] = decodeAddress((UInt64)hexFile.Read(ZalriViaEepromAddress.ChainAddresses + (ushort)(8 * i), 8));
                return macAddresses;
            }
            set
            {
                // Zero entries are skipped, leaving the old slot contents in place. Slots past
                // index 6 are written beyond the range the getter reads.
                for (byte i = 0; i < value.Length; i++)
                {
                    if (value[i] != 0)
                    {
                        // The tag is the slot index, so a slot keeps its tag when read back.
                        UInt64 encodedAddress = encodeAddress(value[i], i); // Encode address and tag source
                        hexFile.Write(ZalriViaEepromAddress.ChainAddresses + (ushort)(8 * i), encodedAddress); // Write to the right location
                    }
                } // Backups are saved by SensorChain object
            }
        }

        /// Gets or sets the 64-bit address of the coordinator associated with a module.
        public UInt64 CoordinatorAddress
        {
            get { return ChainAddresses[0]; }
            set 
            {
                // A single-element array updates only slot 0 and leaves the other chain slots
                // unchanged.
                UInt64[] a = new UInt64[1];
                a[0] = value;
                ChainAddresses = a;
            }
        }

        /// Gets or sets an array of filter coefficients for the digital FIR filter.
        public byte[] FilterCoefficients
        {
            get
            {
                byte[] coeff = new byte[8];
                for (int i = 0; i < 8; i++)
                    coeff[i] = (byte)hexFile.Read(ZalriViaEepromAddress.FilterCoefficients + (ushort)i, 1);
                return coeff;
            }
            set
            {
                // Exactly 8 coefficients are written. A shorter array throws partway through,
                // leaving earlier bytes already written.
                for (int i = 0; i < 8; i++)
                    hexFile.Write(ZalriViaEepromAddress.FilterCoefficients + (ushort)i, value[i]);
            }
        }

        /// Gets or sets an array of transmit frequencies used by this sensor module during update.
        /// Updates do not need to be adjacent.
        public UInt16[] UpdateFrequencies
        {
            get
            {
                UInt16[] frequencies = new UInt16[4];
                for (int i = 0; i < 4; i++)
                    frequencies[i] = (UInt16)hexFile.Read(ZalriViaEepromAddress.UpdateFrequencies + (ushort)(2 * i), 2);
                return frequencies;
            }
            set
            {
                // Expects at least four values. Each frequency takes 2 bytes starting at 0x110.
                for (int i = 0; i < 4; i++)
                    hexFile.Write(ZalriViaEepromAddress.UpdateFrequencies + (ushort)(2 * i), value[i]);
            }
        }

        /// Gets or sets the in-chain transmit interval.
        public UInt16 TransmitInterval
        {
            get { return (UInt16)hexFile.Read(ZalriViaEepromAddress.TransmitInterval, 2); }
            set { hexFile.Write(ZalriViaEepromAddress.TransmitInterval, value); }
        }

        /// Gets or sets the values related to accelerometer calibration.
        public ushort[] AccelerometerCalibrationData
        {
            get
            {
                UInt16[] calibrationData = new UInt16[calibrationArrayLength];
                for (int i = 0; i < calibrationArrayLength; i++)
                    calibrationData[i] = (UInt16)hexFile.Read(ZalriViaEepromAddress.AccelerometerCalibrationData + (ushort)(2 * i), 2);
                return calibrationData;
            }
            set
            {
                // Extra values beyond 24 are ignored. Values are stored 2 bytes each from 0x200,
                // so the last one sits at 0x22E.
                if (value.Length < calibrationArrayLength) throw new ZalriViaException("To short calibration array");
                for (int i = 0; i < calibrationArrayLength; i++)
                    hexFile.Write(ZalriViaEepromAddress.AccelerometerCalibrationData + (ushort)(2 * i), value[i]);
            }
        }

        /// Gets or sets the values related to compass calibration.
        public ushort[] CompassCalibrationData
        {
            get
            {
                UInt16[] calibrationData = new UInt16[calibrationArrayLength];
                for (int i = 0; i < calibrationArrayLength; i++)
                    calibrationData[i] = (UInt16)hexFile.Read(ZalriViaEepromAddress.CompassCalibrationData + (ushort)(2 * i), 2);
                return calibrationData;
            }
            set
            {
                // Same layout as the accelerometer block, starting at 0x230 and ending at 0x25E.
                if (value.Length < calibrationArrayLength) throw new ZalriViaException("To short calibration array");
                for (int i = 0; i < calibrationArrayLength; i++)
                    hexFile.Write(ZalriViaEepromAddress.CompassCalibrationData + (ushort)(2 * i), value[i]);
            }
        }

        public ushort BatteryVoltageOffset
        {
            get { return (ushort)hexFile.Read(ZalriViaEepromAddress.BatteryVoltageOffset, 2); }
            set { hexFile.Write(ZalriViaEepromAddress.BatteryVoltageOffset, value); }
        }

        public ushort TemperatureOffset
        {
            get { return (ushort)hexFile.Read(ZalriViaEepromAddress.TemperatureOffset, 2); }
            set { hexFile.Write(ZalriViaEepromAddress.TemperatureOffset, value); }
        }

        public ZalriViaBranding Branding
        {
            get { return (ZalriViaBranding)hexFile.Read(ZalriViaEepromAddress.Branding, 1); }
            set { hexFile.Write(ZalriViaEepromAddress.Branding, (byte)value); }
        }

        /// Saves the eeprom image to file.
        public void Save(string filename)
        {
            hexFile.Save(filename);
        }
    }
}
