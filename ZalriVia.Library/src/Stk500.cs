/*
 * Runs the external stk500.exe programmer for an ATmega325: setting speed, reading and writing
 * lock and fuse bits, erasing, and moving EEPROM and flash contents to or from files. Each
 * operation builds an argument string and runs the tool through Execute, which stores its standard
 * output in Log; getters parse hex values from that text. A nonzero exit code or a failed start
 * becomes a Stk500Exception. File logging is switched by a registry value read once by the static
 * constructor.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;

namespace ZalriVia
{
	/// <summary>
	/// This Message field hides Exception.Message, which holds the same text.
	/// </summary>
	public class Stk500Exception : Exception
	{
		public string Message = "Unknown error with STK500";

		public Stk500Exception(string message)
			: base(message)
		{
			Message = message;
		}
	}

	public class Stk500
	{
		private string portName;
		private Stk500Speed speed;

		/// <summary>
		/// Static, so the setting read by the static constructor applies to every instance.
		/// </summary>
		private static bool logStk500;
		private static string logFile;

		private string log;
		/// <summary>
		/// Each assignment appends the new text to the log file when logging is on; the catch
		/// blocks in Execute and WriteFlash assign the field directly and so are not logged.
		/// </summary>
		public string Log { get { return log; } set { log = value; if (logStk500) WriteLog(); } }

		/// <summary>
		/// Reads LogStk500 from HKLM, where only "1" enables logging, then writes it back as a
		/// DWord so the value exists to edit. Without write access to HKLM the value is not written.
		/// </summary>
		static Stk500()
		{
			logStk500 = false;
			logFile = System.Environment.CurrentDirectory + @"\stk500.log";

			string keyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZalriVia\" + System.Reflection.Assembly.GetCallingAssembly().GetName().Name;
			string valueName = "LogStk500";
			try
			{
				logStk500 = (Registry.GetValue(keyName, valueName, logStk500.ToString()).ToString() == "1");
			}
			catch { }

			try
			{
				Registry.SetValue(keyName, valueName, logStk500, RegistryValueKind.DWord);
			}
			catch { }
		}

		private void WriteLog()
		{
			try
			{
				if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(logFile)))
					System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logFile));
				// The writer opens the file by name alone, resolved against the current directory
				// at write time, and appends to it.
				using (System.IO.StreamWriter writer = new StreamWriter(System.IO.Path.GetFileName(logFile), true))
				{
					writer.WriteLine(log);
				}
			}
			catch
			{
				MessageBox.Show("Error: Could not write log file to disk.");
			}
		}

		private string deviceName = "ATmega325";

		private void Execute(string arguments)
		{
			try
			{
				using (System.Diagnostics.Process stk500 = new System.Diagnostics.Process())
				{
					stk500.StartInfo.FileName = "stk500.exe";
					stk500.StartInfo.CreateNoWindow = true;
					stk500.StartInfo.UseShellExecute = false;
					stk500.StartInfo.RedirectStandardOutput = true;
					// Every call names the device first and adds the port only when one was given;
					// the call blocks until the tool exits.
					stk500.StartInfo.Arguments = "-d" + deviceName + " " + arguments;

					if (portName != null)
						stk500.StartInfo.Arguments += " -c" + portName;

					stk500.Start();
					// The output is read to the end first, then the process is waited for, so that
					// ExitCode can be read.
					Log = stk500.StandardOutput.ReadToEnd();
					stk500.WaitForExit();

					if (stk500.ExitCode != 0)
						throw new Stk500Exception(log);
				}
			}
			catch (System.ComponentModel.Win32Exception)
			{
				// Process.Start raises Win32Exception when the executable can't be started; it is
				// turned into the same exception type as a failed run.
				log = "Could not execute Atmel AVR programmer application stk500.exe.";
				throw new Stk500Exception(log);
			}
		}

		private static string Quote(string filename)
		{
			// Embedded quotes are removed and the name wrapped in quotes, so a"b.hex becomes
			// "ab.hex" and null becomes an empty quoted string.
			return "\"" + (filename ?? "").Replace("\"", "") + "\"";
		}

		public Stk500(Stk500Speed speed, string portName)
		{
			this.portName = portName;
			this.speed = speed;
			// Assigning Speed runs the tool at once, so constructing an instance requires
			// stk500.exe and can throw Stk500Exception.
			this.Speed = speed;
		}

		public Stk500(Stk500Speed speed) : this(speed, null) { }

		public Stk500Speed Speed
		{
			set
			{
				Execute("-ut3.3 -ua3.3 -!3686400 -I" + (uint)value);
			}
		}

		public byte LockBits
		{
			get
			{
				Execute("-y");
				// Takes the two hex digits that start 18 characters after the start of the marker
				// text in the tool's output.
				return Convert.ToByte(log.Substring(log.IndexOf("Lock bits read") + 18, 2), 16);
			}
			set
			{
				Execute("-l" + value.ToString("X2") + " -L" + value.ToString("X2"));
			}
		}

		public byte[] FuseBits
		{
			get
			{
				Execute("-q");
				byte[] fuses = new byte[3];
				fuses[0] = Convert.ToByte(log.Substring(log.IndexOf("Fuse byte 0 read") + 20, 2), 16);
				fuses[1] = Convert.ToByte(log.Substring(log.IndexOf("Fuse byte 1 read") + 20, 2), 16);
				fuses[2] = Convert.ToByte(log.Substring(log.IndexOf("Fuse byte 2 read") + 20, 2), 16);
				return fuses;
			}
			set
			{
				// Byte 1 becomes the high byte and byte 0 the low: {0xE2, 0xD9, 0xFF} gives -fD9E2
				// -FD9E2 -EFF -GFF.
				int fuseLowHigh = value[1] << 8 | value[0];
				int fuseExtended = value[2];
				Execute("-f" + fuseLowHigh.ToString("X4") + " -F" + fuseLowHigh.ToString("X4") + " -E" + fuseExtended.ToString("X2") + " -G" + fuseExtended.ToString("X2"));
			}
		}

		public void EraseDevice()
		{
			Execute("-e");
		}

		public void ReadEeprom(string filename)
		{
			Execute("-oe" + Quote(filename) + " -re");
		}

		public void WriteEeprom(string filename)
		{
			if (!File.Exists(filename))
				throw new Stk500Exception("No such file");

			Execute("-ie" + Quote(filename) + " -pe -ve");
		}

		public void ReadFlash(string filename)
		{
			Execute("-of" + Quote(filename) + " -rf");
		}

		public void WriteFlash(string filename)
		{
			if (!File.Exists(filename))
				throw new Stk500Exception("No such file");

			double size = new FileInfo(filename).Length;
			// Estimated seconds: 27146 bytes gives 0.625 + 2 + 3.547 = 6.172, which Wait shows as
			// a 7 second countdown.
			double estimate = 0.625 + (size / 13573.0) + 3.547;

			try
			{
				using (System.Diagnostics.Process stk500 = new System.Diagnostics.Process())
				{
					stk500.StartInfo.FileName = "stk500.exe";
					stk500.StartInfo.CreateNoWindow = true;
					stk500.StartInfo.UseShellExecute = false;
					stk500.StartInfo.RedirectStandardOutput = true;
					stk500.StartInfo.Arguments = "-d" + deviceName + " -if" + Quote(filename) + " -pf -vf";
					if (portName != null)
						stk500.StartInfo.Arguments += " -c" + portName;

					stk500.Start();

					// The tool keeps running while this blocks in a modal countdown; closing it
					// early leaves DialogResult as Cancel.
					Wait wait = new Wait("Writing firmware to flash memory...", estimate);
					if (wait.DialogResult == DialogResult.Cancel)
					{
						stk500.Kill();
						throw new Stk500Exception(DialogResult.Cancel.ToString());
					}

					// Output is read only after the countdown closes, so a run longer than the
					// estimate keeps blocking here.
					Log = stk500.StandardOutput.ReadToEnd();
					stk500.WaitForExit();

					if (stk500.ExitCode != 0)
						throw new Stk500Exception(log);
				}
			}
			catch (System.ComponentModel.Win32Exception)
			{
				log = "Could not execute Atmel AVR programmer application stk500.exe.";
				throw new Stk500Exception(log);
			}
		}
	}
}
