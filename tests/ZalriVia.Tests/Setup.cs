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
    }
}
