using System;

namespace ZalriVia
{
    /// This class provides access to the LaserReceiver module API.
    public class LaserReceiver
    {
        private readonly ZalriVia.ZalriViaModule module;
        private readonly ZalriVia.SensorChain chain;
        private LaserReceiver() { }
        internal LaserReceiver(ZalriVia.SensorChain chain, ZalriViaModule module)
        {
            this.chain = chain; this.module = module;
        }

        /// Enables or disables the laser detecting capabilities.
        /// The light sensor sleeps when laser detectiion is off.
        public bool Enable
        {
            // Bit 14 (0x4000) of the system register is the laser enable flag.
            get { return (chain.Modules[module].SystemRegister & ZalriViaSystemRegister.LaserSensorMode) == ZalriViaSystemRegister.LaserSensorMode; }
            set
            {
                // Read-modify-write that keeps the other system register bits. Two calls that
                // overlap can lose one of the updates.
                ZalriViaSystemRegister meta = chain.Modules[module].SystemRegister;
                if (value)
                    meta |= ZalriViaSystemRegister.LaserSensorMode; // Turn on laser sensing
                else
                    meta &= ~ZalriViaSystemRegister.LaserSensorMode; // Turn off laser sensing
                chain.Modules[module].SystemRegister = meta;
            }
        }

        /// Gets array of laser reception data since the previous cycle.
        public ZalriViaLaser Hit()
        {
            // Reads the latest laser data from the module's Laser property.
            return chain.Modules[module].Laser;
        }
    }
}
