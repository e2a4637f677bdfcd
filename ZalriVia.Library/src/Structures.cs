/*
 * Plain containers for register readings from modules. The structs do not allocate their arrays,
 * so a default instance holds null arrays until a caller assigns them.
 */
namespace ZalriVia
{
	public struct ZalriViaAccelerometerBatteryTemperatureRegisters
	{
		public ushort[] accelerometer;
		public ushort batteryVoltage;
		public ushort temperature;
	}

	public struct ZalriViaAllAccelerometerBatteryTemperatureRegisters
	{
		public ZalriViaAccelerometerBatteryTemperatureRegisters[] sensors;
		public ZalriViaSystemRegister coordinatorStatusRegister;
	}

	public struct ZalriViaAllRegisters
	{
		public ushort[] compass;
		public ushort[] accelerometer;
		public ushort batteryVoltage;
		public ushort temperature;
		public ushort laser;
		public ushort radioLinkQuality;
		public ushort internalControl;
		public ushort system;
	}
}
