/*
 * Holds the programming options as static fields. The static constructor loads them from the
 * registry through read helpers that keep the built-in default when a value is missing or
 * unreadable, and Store writes them back. ProgrammerResults tracks a status and a counter for each
 * step: erase, fuse bits, flash, EEPROM and lock bits.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalriVia
{
    /// <summary>
    /// One status per programming step, with a counter for each.
    /// </summary>
    public class ProgrammerResults
    {
        public ProgrammerStatus erase = ProgrammerStatus.Todo;
        public ProgrammerStatus fuseBits = ProgrammerStatus.Todo;
        public ProgrammerStatus flash = ProgrammerStatus.Todo;
        public ProgrammerStatus eeprom = ProgrammerStatus.Todo;
        public ProgrammerStatus lockBits = ProgrammerStatus.Todo;

        public byte eraseCounter = 0;
        public byte fuseBitsCounter = 0;
        public byte flashCounter = 0;
        public byte eepromCounter = 0;
        public byte lockBitsCounter = 0;
    }

    public static class ProgrammerController
    {
        #region Registry

        /// <summary>
        /// Value names under keyName. The fuse bytes and the lock byte have their own names,
        /// separate from the on/off flags.
        /// </summary>
        const string valueNameErase = "Erase";
        const string valueNameFuseBits = "FuseBits";
        const string valueNameFuseBitsHigh = "FuseBits High";
        const string valueNameFuseBitsLow = "FuseBits Low";
        const string valueNameFuseBitsExtended = "FuseBits Extended";
        const string valueNameEeprom = "Eeprom";
        const string valueNameFirmware = "Firmware";
        const string valueNameLockBits = "LockBits";
        const string valueNameLockBitsDetails = "LockBits Details";
        /// <summary>
        /// Settings live under HKLM per product, so Store needs write access there.
        /// </summary>
        private static readonly string keyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZalriVia\" + Application.ProductName + @"\ProgrammerController";

        /// <summary>
        /// GetValue returns the default string when the value is missing, and null when the key is
        /// missing, in which case ToString throws and the catch keeps the current value. A stored
        /// DWord 253 reads as "253" and gives 0xFD. A value above 255 overflows and also falls back
        /// to the default.
        /// </summary>
        private static byte readByte(byte variable, string valueName)
        {
            try
            {
                return Convert.ToByte(Registry.GetValue(keyName, valueName, variable.ToString()).ToString());
            }
            catch
            {
                return variable;
            }
        }

        private static string readString(string variable, string valueName)
        {
            try
            {
                return Registry.GetValue(keyName, valueName, variable).ToString();
            }
            catch
            {
                return variable;
            }
        }

        /// <summary>
        /// A DWord 1 reads as "1" and gives true, and any other number gives false. A missing value
        /// yields the current default as "1" or "0".
        /// </summary>
        private static bool readBoolean(bool variable, string valueName)
        {
            try
            {
                return Registry.GetValue(keyName, valueName, variable ? "1" : "0").ToString() == "1";
            }
            catch
            {
                return variable;
            }
        }

        #endregion

        public static bool eeprom = true;
        /// <summary>
        /// The two file paths are neither loaded in the static constructor nor saved by Store, so
        /// they start empty on each run.
        /// </summary>
        public static string eepromFile = "";

        public static bool erase = true;

        public static bool firmware = true;
        public static string firmwareFile = "";

        public static bool fuseBits = true;
        /// <summary>
        /// Ordered low, high, extended, matching the indices the Stk500.FuseBits setter uses.
        /// </summary>
        public static byte[] fuseBitsDetails = new byte[] { 0xFD, 0xD0, 0xFD };

        public static bool lockBits = false;
        /// <summary>
        /// Lock bits are off by default, with 0xCC as the byte to program when they are enabled.
        /// </summary>
        public static byte lockBitsDetails = 0xCC;

        /// <summary>
        /// Runs once on first use. Each missing or unreadable value keeps the default set above.
        /// </summary>
        static ProgrammerController()
        {
            erase = readBoolean(erase, valueNameErase);

            fuseBits = readBoolean(fuseBits, valueNameFuseBits);
            fuseBitsDetails[0] = readByte(fuseBitsDetails[0], valueNameFuseBitsLow);
            fuseBitsDetails[1] = readByte(fuseBitsDetails[1], valueNameFuseBitsHigh);
            fuseBitsDetails[2] = readByte(fuseBitsDetails[2], valueNameFuseBitsExtended);

            firmware = readBoolean(firmware, valueNameFirmware);
            eeprom = readBoolean(eeprom, valueNameEeprom);

            lockBits = readBoolean(lockBits, valueNameLockBits);
            lockBitsDetails = readByte(lockBitsDetails, valueNameLockBitsDetails);
        }

        /// <summary>
        /// Writes every value as a DWord. Bools become 0 or 1, so readBoolean's test for "1"
        /// round-trips.
        /// </summary>
        public static void Store()
        {
            Registry.SetValue(keyName, valueNameErase, erase, RegistryValueKind.DWord);

            Registry.SetValue(keyName, valueNameFuseBits, fuseBits, RegistryValueKind.DWord);
            // Bytes are stored as DWord numbers, so 0xFD is stored as 253, which readByte parses
            // back.
            Registry.SetValue(keyName, valueNameFuseBitsLow, fuseBitsDetails[0], RegistryValueKind.DWord);
            Registry.SetValue(keyName, valueNameFuseBitsHigh, fuseBitsDetails[1], RegistryValueKind.DWord);
            Registry.SetValue(keyName, valueNameFuseBitsExtended, fuseBitsDetails[2], RegistryValueKind.DWord);

            Registry.SetValue(keyName, valueNameFirmware, firmware, RegistryValueKind.DWord);
            Registry.SetValue(keyName, valueNameEeprom, eeprom, RegistryValueKind.DWord);

            Registry.SetValue(keyName, valueNameLockBits, lockBits, RegistryValueKind.DWord);
            Registry.SetValue(keyName, valueNameLockBitsDetails, lockBitsDetails, RegistryValueKind.DWord);
        }
    }
}
