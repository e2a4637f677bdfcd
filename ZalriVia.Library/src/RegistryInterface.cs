/*
 * Reads and writes settings as named values under one registry key, by default the current user's
 * key for the product name; the key is static and shared by all callers. Each reader passes its
 * default to Registry.GetValue as text and converts the returned object. On any exception it
 * returns the default, such as when a missing key gives null or the text won't parse. Writes are
 * not guarded.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Globalization;

namespace ZalriVia
{
    public static class RegistryInterface
    {
        /// <summary>
        /// Changing KeyName moves every later read and write; values already stored under the old
        /// key are not carried over.
        /// </summary>
        private static string _KeyName = @"HKEY_CURRENT_USER\Software\ZalriVia\" + Application.ProductName;
        public static string KeyName
        {
            set { _KeyName = value; }
        }

        public static byte ReadByte(string valueName, byte defaultValue)
        {
            try
            {
                return Convert.ToByte(Registry.GetValue(_KeyName, valueName, defaultValue.ToString()).ToString());
            }
            catch
            {
                return defaultValue;
            }
        }

        public static ushort ReadUshort(string valueName, ushort defaultValue)
        {
            try
            {
                return Convert.ToUInt16(Registry.GetValue(_KeyName, valueName, defaultValue.ToString()).ToString());
            }
            catch
            {
                return defaultValue;
            }
        }

        public static double ReadDouble(string valueName, double defaultValue)
        {
            try
            {
                string reg_value = Registry.GetValue(_KeyName, valueName, defaultValue.ToString()).ToString();

                IFormatProvider culture;
                // A comma selects a comma-decimal culture and anything else a dot-decimal one, so
                // both "2,5" and "2.5" read as 2.5.
                if (reg_value.Contains(","))
                    culture = CultureInfo.CreateSpecificCulture("no-NO");
                else
                    culture = CultureInfo.CreateSpecificCulture("en-GB");
                return Convert.ToDouble(Registry.GetValue(_KeyName, valueName, defaultValue.ToString()).ToString(), culture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string ReadString(string valueName, string defaultValue)
        {
            try
            {
                return Registry.GetValue(_KeyName, valueName, defaultValue).ToString();
            }
            catch
            {
                return defaultValue;
            }
        }

        public static bool ReadBoolean(string valueName, bool defaultValue)
        {
            try
            {
                // Only the text "1" counts as true; a DWord 1 reads back as the integer 1, whose
                // text is "1".
                return Registry.GetValue(_KeyName, valueName, defaultValue ? "1" : "0").ToString() == "1";
            }
            catch
            {
                return defaultValue;
            }
        }

		public static void Write(object variable, string valueName)
		{
			// Registry.SetValue throws if the object can't be stored as a DWord; a string argument
			// binds to the overload below instead.
			Registry.SetValue(_KeyName, valueName, variable, RegistryValueKind.DWord);
		}

    	public static void Write(string variable, string valueName)
		{
			Registry.SetValue(_KeyName, valueName, variable, RegistryValueKind.String);
		}
    }
}
