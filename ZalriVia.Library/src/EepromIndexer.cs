/*
 * Reads and writes a module's EEPROM values by address through Module.Read and Module.Write.
 * Reading picks an element size and count for the address so the module returns a value of the
 * right width. Writing sends the own, next, previous, serial-number and sensor-number fields to
 * their primary copy and both backups, and unpacks array values into consecutive cells.
 */
using System;

namespace ZalriVia
{
	public class EepromIndexer
	{
		/// <summary>
		/// Target of every read and write; it is set only by the internal constructor.
		/// </summary>
		private Module module;

		private EepromIndexer()
		{
		}

		internal EepromIndexer(Module module)
		{
			this.module = module;
		}

		public object this[ZalriViaEepromAddress address]
		{
			get
			{
				// Addresses not listed below, such as RfChannel or ModuleType, are read as a
				// single byte.
				byte size = 1;
				byte count = 1;
				switch (address)
				{
					case ZalriViaEepromAddress.ThisAddress:
					case ZalriViaEepromAddress.NextAddress:
					case ZalriViaEepromAddress.PreviousAddress:
					case ZalriViaEepromAddress.PanAddress:
					case ZalriViaEepromAddress.OriginalSerialNumber:
					case ZalriViaEepromAddress.ThisAddressBackup1:
					case ZalriViaEepromAddress.ThisAddressBackup2:
					case ZalriViaEepromAddress.NextAddressBackup1:
					case ZalriViaEepromAddress.NextAddressBackup2:
					case ZalriViaEepromAddress.PreviousAddressBackup1:
					case ZalriViaEepromAddress.PreviousAddressBackup2:
					case ZalriViaEepromAddress.OriginalSerialNumberBackup1:
					case ZalriViaEepromAddress.OriginalSerialNumberBackup2:
						size = sizeof(ulong); // 8 bytes
						break;
					case ZalriViaEepromAddress.SyncWord:
					case ZalriViaEepromAddress.ModuleCapabilities:
					case ZalriViaEepromAddress.FirmwareVersion:
					case ZalriViaEepromAddress.TransmitInterval:
					case ZalriViaEepromAddress.BatteryVoltageOffset:
					case ZalriViaEepromAddress.TemperatureOffset:
						size = sizeof(ushort); // 2 bytes
						break;
					// Read as 7 ulong values starting at 0x0068, which covers 0x0068 to 0x009F.
					case ZalriViaEepromAddress.ChainAddresses:
						size = sizeof(ulong); // 7 addresses for a chain of 8 Sensors
						count = 7;
						break;
					case ZalriViaEepromAddress.FilterCoefficients:
						count = 8; // 8 Filter Coefficients of 1 byte each
						break;
					case ZalriViaEepromAddress.UpdateFrequencies:
						size = sizeof(ushort); // 2 bytes
						count = 4; // 4 frequencies for 4 sensors types
						break;
					case ZalriViaEepromAddress.AccelerometerCalibrationData:
					case ZalriViaEepromAddress.CompassCalibrationData:
						size = sizeof(ushort); // 2 bytes
						count = 24; // 24 ushorts
						break;
				} // end of switch
				// Single values use the two-argument Read; any address with a count above one uses
				// the overload that also takes the count.
				if (count == 1)
					return module.Read(address, size);
				else
					return module.Read(address, size, count);
			}
			set
			{
				// Redirecting backup addresses to their primary means that a write to any of the
				// three copies of these four fields updates all three copies in the next switch.
				switch (address)
				{
					case ZalriViaEepromAddress.ThisAddressBackup1:
					case ZalriViaEepromAddress.ThisAddressBackup2:
						address = ZalriViaEepromAddress.ThisAddress;
						break;
					case ZalriViaEepromAddress.NextAddressBackup1:
					case ZalriViaEepromAddress.NextAddressBackup2:
						address = ZalriViaEepromAddress.NextAddress;
						break;
					case ZalriViaEepromAddress.PreviousAddressBackup1:
					case ZalriViaEepromAddress.PreviousAddressBackup2:
						address = ZalriViaEepromAddress.PreviousAddress;
						break;
					case ZalriViaEepromAddress.OriginalSerialNumberBackup1:
					case ZalriViaEepromAddress.OriginalSerialNumberBackup2:
						address = ZalriViaEepromAddress.OriginalSerialNumber;
						break;
				}
				switch (address)
				{
					case ZalriViaEepromAddress.ThisAddress:
						module.Write(ZalriViaEepromAddress.ThisAddress, value);
						module.Write(ZalriViaEepromAddress.ThisAddressBackup1, value);
						module.Write(ZalriViaEepromAddress.ThisAddressBackup2, value);
						break;
					case ZalriViaEepromAddress.SensorNumber: // SensorNumber is a byte written into a ushort
						{
							// The byte is stored in both halves of the ushort, so 5 becomes
							// 0x0505. Unboxing with (byte) needs a boxed byte; a boxed int throws
							// InvalidCastException.
							ushort newValue = (ushort)(((byte)value << 8) + (byte)value);
							module.Write(ZalriViaEepromAddress.SensorNumber, newValue);
							module.Write(ZalriViaEepromAddress.SensorNumberBackup1, newValue);
							module.Write(ZalriViaEepromAddress.SensorNumberBackup2, newValue);
							break;
						}
					case ZalriViaEepromAddress.NextAddress:
						module.Write(ZalriViaEepromAddress.NextAddress, value);
						module.Write(ZalriViaEepromAddress.NextAddressBackup1, value);
						module.Write(ZalriViaEepromAddress.NextAddressBackup2, value);
						break;
					case ZalriViaEepromAddress.PreviousAddress:
						module.Write(ZalriViaEepromAddress.PreviousAddress, value);
						module.Write(ZalriViaEepromAddress.PreviousAddressBackup1, value);
						module.Write(ZalriViaEepromAddress.PreviousAddressBackup2, value);
						break;
					case ZalriViaEepromAddress.OriginalSerialNumber:
						module.Write(ZalriViaEepromAddress.OriginalSerialNumber, value);
						module.Write(ZalriViaEepromAddress.OriginalSerialNumberBackup1, value);
						module.Write(ZalriViaEepromAddress.OriginalSerialNumberBackup2, value);
						break;
					case ZalriViaEepromAddress.RfChannel: // RfChannel is a byte
						module.Write(ZalriViaEepromAddress.RfChannel, (byte)value);
						break;
					case ZalriViaEepromAddress.ChainAddresses: // 7 Sensor Addresses
						// A single ulong goes to the first slot only. A ulong[] fills slots 8
						// bytes apart, so element 2 lands at 0x0068 + 16 = 0x0078. A value of any
						// other type writes nothing.
						if (value is ulong) // write a single chain address
							module.Write(ZalriViaEepromAddress.ChainAddresses, value);
						else if (value is ulong[]) // write an entire set of Chain Addresses
						{
							for (int i = 0; i < ((ulong[])value).Length; i++)
								module.Write(ZalriViaEepromAddress.ChainAddresses + (ushort)(i * 8), ((ulong[])value)[i]);
						}
						break;
					case ZalriViaEepromAddress.FilterCoefficients: // 8 Filter Coefficients
						if (!(value is byte) && !(value is byte[]))
							throw new SensorChainException("Expected data of type byte or byte[]");
						try
						{
							// A boxed byte passes the check above but fails this cast, so the
							// catch writes it to the first coefficient; a byte[] is written one
							// byte per consecutive address.
							int size = ((byte[])value).Length;
							for (byte i = 0; i < size; i++)
								module.Write(ZalriViaEepromAddress.FilterCoefficients + i, ((byte[])value)[i]);
						}
						catch (InvalidCastException)
						{
							module.Write(ZalriViaEepromAddress.FilterCoefficients, value);
						}
						break;
					// Remaining addresses, including the SensorNumber backups, are written as
					// given to that exact address.
					default:
						module.Write(address, value);
						break;
				}
			}
		}
	}
}
