using System.IO;
using Xunit;

// Windows Forms dialogs, the registry and the serial stand-ins are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriVia.Tests
{
    static class Files
    {
        public static string Temp(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// An Intel HEX data record of count bytes of fill at address.
        /// </summary>
        public static string Record(ushort address, byte fill, int count = 16)
        {
            string line = count.ToString("X2") + address.ToString("X4") + "00" + new string(' ', count).Replace(" ", fill.ToString("X2"));
            int sum = 0;
            for (int i = 0; i < line.Length; i += 2)
                sum += System.Convert.ToByte(line.Substring(i, 2), 16);
            return ":" + line + ((byte)-sum).ToString("X2");
        }
    }
}
