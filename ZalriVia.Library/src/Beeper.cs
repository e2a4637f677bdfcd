/*
 * Opens a named serial port for the lifetime of a Beeper and uses its RTS control line as an
 * on/off output; Dispose closes the port.
 */
using System.IO.Ports;

namespace ZalriVia
{
	public delegate void DoWork(object sender, System.ComponentModel.DoWorkEventArgs e);
	public class Beeper : System.IDisposable
	{
		public static string[] GetPortNames()
		{
			return SerialPort.GetPortNames();
		}
		
		public Beeper(string portName)
		{
			serialPort = new SerialPort(portName);
			serialPort.Open();
		}
		
		public void Dispose()
		{
			serialPort.Close();
		}
		
		public override string ToString()
		{
			return serialPort.PortName;
		}
		
		public bool Enable
		{
			get { return serialPort.RtsEnable; }
			set { serialPort.RtsEnable = value; }
		}
		
		/// <summary>
		/// Inverts the current RTS state, so two calls in a row restore it.
		/// </summary>
		public void Toggle()
		{
			serialPort.RtsEnable = !serialPort.RtsEnable;
		}
		
		private System.IO.Ports.SerialPort serialPort;
	}
}
