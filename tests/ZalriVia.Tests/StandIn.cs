using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace ZalriVia.Tests
{
    static class Repo
    {
        public static readonly string Root = Find(AppDomain.CurrentDomain.BaseDirectory);

        static string Find(string folder)
        {
            // Walks up from the test binaries until it finds the solution file. TrimEnd is needed
            // because BaseDirectory ends in '/', and GetDirectoryName would otherwise return the
            // same folder and loop forever. At the filesystem root, the null parent makes this
            // throw.
            return File.Exists(Path.Combine(folder, "ZalriVia.slnx")) ? folder : Find(Path.GetDirectoryName(folder.TrimEnd('/')));
        }
    }

    /// <summary>
    /// Runs the coordinator stand-in (stubs/Coordinator) with the given sensors and collects what
    /// it prints.
    /// </summary>
    sealed class CoordinatorStandIn : IDisposable
    {
        readonly Process process;
        readonly List<string> output = new List<string>();
        public readonly string Port;

        public CoordinatorStandIn(params string[] sensors)
        {
            // Each sensor string becomes one command-line argument.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Repo.Root, "stubs", "bin", "coordinator.exe"), string.Join(" ", sensors));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lock (output) output.Add(line);
            }) { IsBackground = true }.Start();
            Port = WaitFor("Coordinator stand-in on ").Split(' ')[3];

            // Mono caches registry values in each process, so this one is pointed at the new port
            // as the stand-in pointed the registry file.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Hardware\DeviceMap\SerialComm"))
                key.SetValue(@"\Device\VCP0", Port);
        }

        public string[] Output
        {
            get { lock (output) return output.ToArray(); }
        }

        public string WaitFor(string text)
        {
            // Waits up to 200 × 50 ms = 10 s. Every line printed so far counts, so a line printed
            // earlier satisfies a later wait for the same text.
            for (int i = 0; i < 200; i++)
            {
                foreach (string line in Output)
                    if (line.Contains(text))
                        return line;
                Thread.Sleep(50);
            }
            throw new TimeoutException("The stand-in did not print " + text + ": " + string.Join("\n", Output));
        }

        public void Signal(string name)
        {
            // The signal is passed by name, for example "STOP", to the system kill command, which
            // runs to completion before this returns.
            Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
