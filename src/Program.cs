using System;
using System.IO;
using System.Windows.Forms;

namespace TWAINClient
{
	static class Program
	{
		/// <summary>
		/// The main window keeps the device state in DeviceState.txt beside the program.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm(Path.Combine(Application.StartupPath, "DeviceState.txt")));
		}
	}
}
