// Stand-in for the TWAIN side's grab-server library: its host reads the TWAIN side's requests one
// a line and answers each with one line.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace GrabServer
{
	public enum eSettingError
	{
		NoError,
		InvalidSetting,
	}

	public abstract class CGrabServer
	{
		/// <summary>
		/// True once the digitizer is known to be present.
		/// </summary>
		protected bool m_bDigPresent;

		/// <summary>
		/// The image that grab() hands over; the server disposes it.
		/// </summary>
		protected Bitmap m_bmpImage;

		SynchronizationContext _context;

		public abstract void closeServer();
		public abstract bool doSettingDialog();
		public abstract bool getSettingData(out string data);
		public abstract bool grab();
		public abstract eSettingError setSettingData(string data);
		public abstract void startDisplay();

		/// <summary>
		/// Reads requests from input on a thread of its own until the input ends, and calls each on
		/// the thread that starts the server.
		/// </summary>
		public void startServer(TextReader input, TextWriter output)
		{
			_context = SynchronizationContext.Current ?? new SynchronizationContext();
			new Thread(() =>
			{
				string line;
				while ((line = input.ReadLine()) != null)
				{
					string answer = null;
					_context.Send(state => answer = request(line), null);
					output.WriteLine(answer);
					output.Flush();
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Answers one request: settings, display, grab FILE, get, set DATA or close.
		/// </summary>
		public string request(string line)
		{
			var parts = line.Trim().Split(new[] { ' ' }, 2);
			var argument = parts.Length > 1 ? parts[1] : "";
			switch (parts[0])
			{
				case "settings":
					return doSettingDialog().ToString();
				case "display":
					startDisplay();
					return "OK";
				case "grab":
					if (argument == "")
					{
						return "error: grab needs a file";
					}
					if (!grab())
					{
						return "False";
					}
					m_bmpImage.Save(argument, ImageFormat.Png);
					m_bmpImage.Dispose();
					m_bmpImage = null;
					return "True";
				case "get":
					string data;
					return getSettingData(out data) + " " + data;
				case "set":
					return setSettingData(argument).ToString();
				case "close":
					closeServer();
					return "OK";
				default:
					return "error: unknown request \"" + line + "\"";
			}
		}
	}
}

// Stand-in for the FootSwitch library, of which ImageServer.cs imports only the namespace; a
// namespace is seen by other assemblies only through a type in it.
namespace FootSwitch
{
	static class FootSwitchNamespace
	{
	}
}
