using System;

namespace ZalriVia
{
	public enum ProgrammerStatus : byte
	{
		Todo,
		Skipped,
		Programming,
		Failed,
		Passed,
	}

	internal enum ZalriViaCommand : byte
	{
		SelfCheck,              // returns ZalriViaSelfCheckResults
		GetCachedRegister = 3,  // returns 2 bytes
		SetRegisterLowByte,     // send 1 byte
		SetRegisterHighByte,    // send 1 byte
		Reset,                  // send 1 byte (i.e. Hard, Bootloader,Main)
		/// <summary>
		/// Address range is inclusive: min 0x10 and max 0x17 gives 8 bytes.
		/// </summary>
		ReadEeprom,             // send 2 bytes (address min, address max); returns (address max - address min + 1) bytes
		WriteEeprom,            // send 2 bytes (address min, address max) + (address max - address min + 1) bytes; check the checksum using ReadEepromCheckSum command
		EnterFlashMode,
		FlashPage,
		TemporaryUseEepromData, // temporarily used eeprom data instead of flash data; returns a backup byte for every byte sent
	}
	
	public enum RecordTypes : byte
	{
		Data,
		EndOfFile,
		ExtendedSegmentAddress,
		StartSegmentAddress,
		ExtendedLinearAddress,
		StartLinearAddress,
	}
	
	public enum ZalriViaRegisterSequence : byte
	{
		All = 1,
		Accelerometer,
		Compass,
		AccelerometerBatteryTemperature
	}
	
	/// <summary>
	/// Values run in reverse: Channel 1 is 26 and Channel 16 is 11.
	/// </summary>
	public enum ZalriViaRfChannel : byte
	{
		[@Description("Channel 1")]  Channel1 = 26,
		[@Description("Channel 2")]  Channel2 = 25,
		[@Description("Channel 3")]  Channel3 = 24,
		[@Description("Channel 4")]  Channel4 = 23,
		[@Description("Channel 5")]  Channel5 = 22,
		[@Description("Channel 6")]  Channel6 = 21,
		[@Description("Channel 7")]  Channel7 = 20,
		[@Description("Channel 8")]  Channel8 = 19,
		[@Description("Channel 9")]  Channel9 = 18,
		[@Description("Channel 10")] Channel10 = 17,
		[@Description("Channel 11")] Channel11 = 16,
		[@Description("Channel 12")] Channel12 = 15,
		[@Description("Channel 13")] Channel13 = 14,
		[@Description("Channel 14")] Channel14 = 13,
		[@Description("Channel 15")] Channel15 = 12,
		[@Description("Channel 16")] Channel16 = 11,
	}

	internal enum ZalriViaRegister : byte
	{
		CompassX,
		CompassY,
		CompassZ,
		AccelerometerX,
		AccelerometerY,
		AccelerometerZ,
		BatteryVoltage,
		Temperature,
		Laser,
		RadioLinkQuality,
		InternalControl = 13,
		System,
		Return,
	}

	public enum ZalriViaSelfCheck : byte
	{
		None,
		AddressConsistency,
	}
	
	/// <summary>
	/// ThisAddress is 0, so HasFlag(ThisAddress) is always true and that member can't be tested as
	/// a bit.
	/// </summary>
	[Flags]
	public enum ZalriViaSelfCheckResults : byte
	{
		ThisAddress = 0,
		PreviousAddress = 1,
		NextAddress = 2,
	}
	
	public enum ZalriViaResetMode : byte
	{
		Hard,
		Bootloader,
		Main,
	}

	public enum ZalriViaModuleType : byte
	{
		Coordinator,
		Sensor,
	}

	/// <summary>
	/// None is no module (Move Sensor's "Search" and "Current"); Coordinator, declared after it,
	/// keeps the name of value 0.
	/// </summary>
	public enum ZalriViaModule : byte
	{
		None = 0,
		Coordinator = 0,
		Boom,
		[@Description("Pitch, Roll & Compass")] PitchRollCompass,
		[@Description("Articulated Boom")] ArticulatedBoom,
		Arm,
		Bucket,
		Tilt,
	}

	public enum ZalriViaEepromUse : byte
	{
		NextAddress,
		PreviousAddress,
		ThisAddress,
	}

	/// <summary>
	/// The high byte and the low byte each hold one flag; Target is both set.
	/// </summary>
	public enum ZalriViaLaser : ushort
	{
		None = 0x00,
		High = 0x01,
		Low = 0x100,
		Target = 0x101
	}

	public enum ZalriViaBranding : byte
	{
		ZalriVia = 0x00,
		Selvatro = 0x01,
		Default = 0xff
	}

	/// <summary>
	/// Offsets in module settings memory; the indexer sizes reads by these names, so moving one
	/// means updating it too.
	/// </summary>
	public enum ZalriViaEepromAddress : ushort
	{
		ThisAddress = 0x0000,
		/// <summary>
		/// A 2-byte slot holding the number twice, between ThisAddress and NextAddress.
		/// </summary>
		SensorNumber = 0x0006,
		NextAddress = 0x0008,
		PreviousAddress = 0x0010,
		PanAddress = 0x0018,
		ModuleType = 0x0020,
		RfChannel = 0x0021,
		SyncWord = 0x0022,
		ModuleCapabilities = 0x0024,
		ModuleCapabilities2 = 0x0025,
		OriginalSerialNumber = 0x0030,

		// backups
		ThisAddressBackup1 = 0x0038,
		SensorNumberBackup1 = 0x003E,
		PreviousAddressBackup1 = 0x0040,
		NextAddressBackup1 = 0x0048,
		OriginalSerialNumberBackup1 = 0x0050,

		// Assertion margin(SNR + Error margins)
		MaxPacketLoss = 0x0060,

		FirmwareVersion = 0x0062,

		// Timeout to wait to drive the CCA line
		ClearChannelAssert = 0x0064,
		Branding = 0x0065,

		// only valid if ModuleType == 0
		ChainAddresses = 0x0068,
		CoordinatorAddress = 0x0068,

		// filter coefficients are computed using
		// y(n) = (2^x - 1 ) / 2^x * y(n-1) + 1/2^x * x(n)
		FilterCoefficients = 0x0100,

		// number of milliseconds between updates for the accelerometer, compass, laser and analog system
		UpdateFrequencies = 0x110,

		// inverse of the transmission rate (2 ^ x) milliseconds between updates
		TransmitInterval = 0x118,

		AccelerometerCalibrationData = 0x200,
		CompassCalibrationData = 0x230,
		BatteryVoltageOffset = 0x260,
		TemperatureOffset = 0x262,

		// backups
		ThisAddressBackup2 = 0x0300,
		SensorNumberBackup2 = 0x0306,
		OriginalSerialNumberBackup2 = 0x0308,
		PreviousAddressBackup2 = 0x0310,
		NextAddressBackup2 = 0x0318,
	}
	
	[Flags]
	public enum ZalriViaInternalControlRegister : ushort
	{
		Enable5v0 = 0x1000,
		EnableAnalogRailB = 0x2000,
		EnableAnalogRailA = 0x4000,
		DcdcBurstMode = 0x8000,
	}
	
	[Flags]
	public enum ZalriViaSystemRegister : ushort
	{
		RecFail = 0x0001,
		Sleep = 0x0040,
		ModType = 0x0080,
		AutoStream = 0x0100,
		/// <summary>
		/// These four bits together make up one count field, bits 9 to 12.
		/// </summary>
		NumberofSensors0 = 0x0200,
		NumberofSensors1 = 0x0400,
		NumberofSensors2 = 0x0800,
		NumberofSensors3 = 0x1000,
		LaserSensorMode = 0x4000,
		AlternativePriority = 0x8000,
	}
	
	public enum Stk500Speed : uint
	{
		Slow = 1206,
		Fast = 460800,
	}
}
