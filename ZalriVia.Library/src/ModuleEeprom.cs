/*
 * Builds an EEPROM image for a coordinator or sensor module and saves it to a file. It starts from
 * default values and replaces each setting with one read from the Windows registry, under a key
 * named after the application's product name. RegistryInterface.KeyName is shared state, so each
 * constructor sets it before the reads that belong to a subkey, and later reads use whichever key
 * was set last. When RegistryWrite is true, each resulting value is written back under the same
 * key.
 */
using System;
using System.Windows.Forms;

namespace ZalriVia
{
	public class ModuleEeprom
	{
		protected Eeprom eeprom;
		protected ZalriViaModule SensorNumber;

		protected static readonly string keyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZalriVia\" + Application.ProductName + @"\EEPROM";

		public ModuleEeprom()
		{
			eeprom = new Eeprom();
		}

		public ModuleEeprom(ZalriViaModule sensorNumber, bool RegistryWrite)
		{
			string radioChannelKeyName = @"Radio Channel";
			string syncWordKeyName = @"SyncWord";
			string versionKeyName = @"Firmware Version";
			string ccaRegistryKeyName = @"CCA Registry";
			eeprom = new Eeprom(sensorNumber);
			SensorNumber = sensorNumber;
			
			RegistryInterface.KeyName = keyName;
			eeprom.RfChannel = RegistryInterface.ReadByte(radioChannelKeyName, eeprom.RfChannel);
			eeprom.SyncWord = RegistryInterface.ReadUshort(syncWordKeyName, eeprom.SyncWord);
			eeprom.CcaRegistry = RegistryInterface.ReadByte(ccaRegistryKeyName, eeprom.CcaRegistry);
			if (RegistryWrite)
			{
				RegistryInterface.Write(eeprom.RfChannel, radioChannelKeyName);
				RegistryInterface.Write(eeprom.SyncWord, syncWordKeyName);
				RegistryInterface.Write(eeprom.CcaRegistry, ccaRegistryKeyName);
			}
			
			// ZalriViaModule.None equals Coordinator, so it also selects the Coordinator subkey.
			// The key set here stays in effect for the update-frequency reads in SensorEeprom.
			RegistryInterface.KeyName = keyName + (sensorNumber == ZalriViaModule.Coordinator ? @"\Coordinator" : @"\Sensor");
			
			eeprom.FirmwareVersion = RegistryInterface.ReadUshort(versionKeyName, eeprom.FirmwareVersion);
			
			if (RegistryWrite)
				RegistryInterface.Write(eeprom.FirmwareVersion, versionKeyName);
		}

		public ushort FirmwareVersion
		{
			get { return eeprom.FirmwareVersion; }
			set { eeprom.FirmwareVersion = value; }
		}

		public ZalriViaBranding Branding
		{
			get { return eeprom.Branding; }
			set { eeprom.Branding = value; }
		}
		
		public void Write(string filename)
		{
			eeprom.Save(filename);
		}
	}

	public class SensorEeprom : ModuleEeprom
	{
		public ulong ThisAddress;
		public ulong NextAddress;
		public ulong PreviousAddress;
		public ulong CoordinatorAddress;

		public SensorEeprom(ZalriViaModule sensorNumber)
			: this(sensorNumber, true)
		{
		}
		
		public SensorEeprom(ZalriViaModule sensorNumber, bool RegistryWrite)
			: base(sensorNumber, RegistryWrite)
		{
			string[] keysUpdateFrequency = new string[4] { "Update Frequency Accelerometer", "Update Frequency Compass", "Update Frequency Laser", "Update Frequency Analog System" };
			// Defaults in milliseconds between updates for the accelerometer, compass, laser and
			// analog system, in the same order as the keys.
			ushort[] updateFrequencies = new ushort[4] { 6, 24, 80, 5000 };

			for (int i = 0; i < 4; i++)
			{
				updateFrequencies[i] = RegistryInterface.ReadUshort(keysUpdateFrequency[i], updateFrequencies[i]);
				if (RegistryWrite)
					RegistryInterface.Write(updateFrequencies[i], keysUpdateFrequency[i]);
			}
			eeprom.UpdateFrequencies = updateFrequencies;

			string[] keysFilterCoefficients = new string[8] { "Filter Coefficient Accelerometer X", "Filter Coefficient Accelerometer Y", "Filter Coefficient Accelerometer Z", "Filter Coefficient Compass X", "Filter Coefficient Compass Y", "Filter Coefficient Compass Z", "Filter Coefficient Temperature", "Filter Coefficient Battery" };
			// With y(n) = (2^x - 1)/2^x * y(n-1) + 1/2^x * x(n), a coefficient of 3 keeps 7/8 of
			// the previous output and takes 1/8 of the new sample; 0 passes samples straight
			// through.
			byte[] filterCoefficients = new byte[8] { 3, 3, 3, 0, 0, 0, 3, 3 };
			if (sensorNumber == ZalriViaModule.PitchRollCompass)
			{
				filterCoefficients[0] = 0;
				filterCoefficients[1] = 0;
				filterCoefficients[2] = 0;
				RegistryInterface.KeyName = keyName + @"\Sensor\PitchRollCompass";
			}
			for (int i = 0; i < 8; i++)
			{
				filterCoefficients[i] = RegistryInterface.ReadByte(keysFilterCoefficients[i], filterCoefficients[i]);
				if (RegistryWrite)
					RegistryInterface.Write(filterCoefficients[i], keysFilterCoefficients[i]);
			}
			eeprom.FilterCoefficients = filterCoefficients;

			eeprom.ModuleType = (byte)ZalriViaModuleType.Sensor;
		}
		
		/// <summary>
		/// This hides the base Write rather than overriding it, so the four address fields are
		/// copied into the image only when the method is called through a SensorEeprom reference.
		/// </summary>
		public void Write(string filename)
		{
			eeprom.ThisAddress = ThisAddress;
			eeprom.NextAddress = NextAddress;
			eeprom.PreviousAddress = PreviousAddress;
			eeprom.CoordinatorAddress = CoordinatorAddress;
			eeprom.Save(filename);
		}
	}

	public class CoordinatorEeprom : ModuleEeprom
	{
		public ulong[] ChainAddresses;

		public CoordinatorEeprom()
			: this(true)
		{
		}
		
		public CoordinatorEeprom(bool RegistryWrite)
			: base(ZalriViaModule.Coordinator, RegistryWrite)
		{
		}
		
		public void Write(string filename)
		{
			// ChainAddresses must hold at least two entries: the first serves as both this address
			// and the previous address, the second as the next address.
			eeprom.ThisAddress = ChainAddresses[0];
			eeprom.NextAddress = ChainAddresses[1];
			eeprom.PreviousAddress = ChainAddresses[0];
			eeprom.ModuleType = (byte)ZalriViaModuleType.Coordinator;
			eeprom.ChainAddresses = ChainAddresses;
			eeprom.Save(filename);
		}
	}
}
