/*
 * Turns raw readings into physical values: temperature, a 0 to 360 degree angle, battery voltage
 * and link quality, plus a check that three compass readings are all nonzero. Each method is a
 * stateless function of its input.
 */
using System;

namespace ZalriVia
{
    // http://focus.ti.com/general/docs/battery/batteryproductview.tsp?navigationId=12511&contentId=7153
    // http://www.ti.com/lit/ug/tidu026b/tidu026b.pdf
    // http://www.eetimes.com/discussion/other/4346659/BrainStorms-How-Does-Temperature-Sensor-Really-Work-

    public static class Compute
    {
        /// <summary>
        /// Divides the count by 20400 to get Vbe, then applies a square-root formula; a larger
        /// count gives a larger Vbe and so a lower result.
        /// </summary>
        public static double Temperature(ushort data)
        {
            // TMP06x datasheet page 8
            double Vbe = Convert.ToDouble(data) / 20400.0;
            return Math.Sqrt((1.8639 - Vbe) / 3.88E-6 + 2.1962E+6) - 1481.96;
        }

        public static double Angle(ushort[] data)
        {
            // Subtracting 32767 centres each reading on zero; Atan2 takes x first, and adding 180
            // shifts -180..180 to 0..360, so x = 0 with y above zero gives 180.
            double x = Convert.ToDouble(data[0] - 32767);
            double y = Convert.ToDouble(data[1] - 32767);
            return Math.Atan2(x, y) * 180.0 / Math.PI + 180.0;
        }

        /// <summary>
        /// Compute battery voltage given a ADC value.
        /// </summary>
        /// <param name="data">Processed data</param>
        /// <returns>Battery Voltage</returns>
        public static double Voltage(ushort data)
        {
            return Convert.ToDouble(data) / 12440.0;
        }

        public static short Lqi(byte data)
        {
            // Reads the byte as signed, so 200 becomes -56, and then -101 after the offset below.
            short lqi = data;
            if (lqi > 127)
                lqi -= 256;
            lqi -= 45; // compensate for PA_LNA alleged 45dB increase in sensitivity
            return lqi;
        }

        public static bool Compass(ushort[] data)
        {
            return !(data[0] == 0 | data[1] == 0 | data[2] == 0);
        }
    }
}
