/*
 * Parses the serial number, module name and channel number, tunes the coordinator to that channel
 * and connects to the sensor, then reads its values once and prints them. The exit code is 2 for a
 * wrong argument count, 1 when the sensor does not answer or a SensorChainException is thrown, and
 * 0 once the readings are printed.
 */
using System;

namespace ZalriVia.Example
{
    /// <summary>
    /// Connects to the coordinator, reaches one sensor by its serial number, module and radio
    /// channel (1 to 16), and prints its readings.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: ZalriVia.Example.exe SERIAL MODULE CHANNEL, for example 12345678 Arm 3");
                return 2;
            }
            // The parsing here happens before the try block, so a malformed number or an unknown
            // module name throws from Parse rather than giving one of the exit codes.
            ulong serialNumber = ulong.Parse(args[0]);
            ZalriViaModule module = (ZalriViaModule)Enum.Parse(typeof(ZalriViaModule), args[1], true);
            // The channel is stored as 27 minus the user's number: argument 1 gives 26, argument 3
            // gives 24 and argument 16 gives 11.
            ZalriViaRfChannel channel = (ZalriViaRfChannel)(27 - int.Parse(args[2]));

            try
            {
                using (SensorChain chain = new SensorChain())
                {
                    Console.WriteLine("Coordinator on " + chain.PortName);
                    // The coordinator is set to the channel before ConnectTo, so the connection
                    // attempt is made on the chosen channel.
                    chain.Modules[ZalriViaModule.Coordinator].TemporaryRfChannel(channel);
                    if (!chain.ConnectTo(serialNumber, module))
                    {
                        Console.WriteLine("Sensor " + serialNumber.ToString("D8") + " does not answer as " + module.ToDescription() + " on " + channel.ToDescription() + ".");
                        return 1;
                    }

                    Module sensor = chain.Modules[module];
                    ushort[] compass = sensor.Compass;
                    ushort[] accelerometer = sensor.Accelerometer;
                    Console.WriteLine("Sensor " + serialNumber.ToString("D8") + ", " + module.ToDescription() + ", " + channel.ToDescription());
                    Console.WriteLine("  Battery:       {0:F2} V", Compute.Voltage(sensor.BatteryVoltage));
                    Console.WriteLine("  Temperature:   {0:F1} C", Compute.Temperature(sensor.Temperature));
                    Console.WriteLine("  Link quality:  {0} dB", Compute.Lqi(sensor.RadioLinkQuality));
                    // A heading is computed only when Compute.Compass returns true for the compass
                    // words; otherwise a fixed text is printed.
                    Console.WriteLine("  Heading:       " + (Compute.Compass(compass) ? Compute.Angle(compass).ToString("F1") + " degrees" : "no compass reading"));
                    Console.WriteLine("  Accelerometer: " + string.Join(", ", accelerometer));
                    Console.WriteLine("  Laser:         " + sensor.Laser);
                }
            }
            catch (SensorChainException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
