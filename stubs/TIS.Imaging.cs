// Stand-in for the camera SDK TIS.Imaging, which cannot run here: three made-up devices whose live
// video is a generated RGB32 test pattern, passed through the registered frame filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TIS.Imaging
{
	public static class MediaSubtypes
	{
		public static readonly Guid RGB32 = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770");
	}

	public class FrameType
	{
		public FrameType(Guid subtype, int width = 0, int height = 0)
		{
			Subtype = subtype;
			Width = width;
			Height = height;
		}

		public Guid Subtype { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
	}

	public unsafe interface IFrame
	{
		byte* Ptr { get; }
		FrameType FrameType { get; }
	}

	/// <summary>
	/// A frame filter: asked for its input and output types, then handed each frame.
	/// </summary>
	public abstract class FrameFilterImpl
	{
		public abstract void GetSupportedInputTypes(ArrayList frameTypes);
		public abstract bool GetTransformOutputTypes(FrameType inType, ArrayList outTypes);
		public abstract bool Transform(IFrame src, IFrame dest);
	}

	public class FrameFilter
	{
		internal FrameFilterImpl Impl;
	}

	/// <summary>
	/// An RGB32 image, rows top down without padding.
	/// </summary>
	public class ImageBuffer
	{
		readonly byte[] _data;
		readonly int _width, _height;

		internal unsafe ImageBuffer(IFrame frame)
		{
			_width = frame.FrameType.Width;
			_height = frame.FrameType.Height;
			_data = new byte[_width * _height * 4];
			Marshal.Copy((IntPtr)frame.Ptr, _data, 0, _data.Length);
		}

		/// <summary>
		/// A new bitmap of the image; the caller disposes it.
		/// </summary>
		public Bitmap Bitmap
		{
			get
			{
				var bitmap = new Bitmap(_width, _height, PixelFormat.Format32bppRgb);
				var bits = bitmap.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
				for (int y = 0; y < _height; y++)
				{
					Marshal.Copy(_data, y * _width * 4, bits.Scan0 + y * bits.Stride, _width * 4);
				}
				bitmap.UnlockBits(bits);
				return bitmap;
			}
		}
	}

	public class VideoFormat
	{
		internal VideoFormat(VideoFormatDesc desc, Size size)
		{
			Desc = desc;
			Size = size;
		}

		internal VideoFormatDesc Desc { get; private set; }
		internal Size Size { get; private set; }

		public override string ToString()
		{
			return string.Format("{0} ({1}x{2})", Desc.Name, Size.Width, Size.Height);
		}
	}

	/// <summary>
	/// A description of formats: one fixed size when MinSize equals MaxSize, else any size between.
	/// </summary>
	public class VideoFormatDesc
	{
		internal VideoFormatDesc(string name, Size minSize, Size maxSize, int binning = 1)
		{
			Name = name;
			MinSize = minSize;
			MaxSize = maxSize;
			BinningFactorHorizontal = BinningFactorVertical = binning;
		}

		internal string Name { get; private set; }
		public Size MinSize { get; private set; }
		public Size MaxSize { get; private set; }
		public int BinningFactorHorizontal { get; private set; }
		public int BinningFactorVertical { get; private set; }
		/// <summary>
		/// This stub always reports 1, unlike the real library, where a format with skipping
		/// reports its own factor.
		/// </summary>
		public int SkippingFactorHorizontal { get { return 1; } }
		public int SkippingFactorVertical { get { return 1; } }

		public bool IsValidSize(Size size)
		{
			return size.Width >= MinSize.Width && size.Width <= MaxSize.Width && size.Height >= MinSize.Height && size.Height <= MaxSize.Height;
		}

		public VideoFormat CreateVideoFormat(Size size)
		{
			return new VideoFormat(this, size);
		}
	}

	/// <summary>
	/// Shows the live video of the open device and holds its settings.
	/// </summary>
	public class ICImagingControl : Control
	{
		public class DeviceLostEventArgs : EventArgs
		{
		}

		class Model
		{
			public string Name;
			public string[] Norms;
			public Func<string, VideoFormatDesc[]> Descs;
			public Func<string, float[]> Rates;
		}

		static readonly Model[] Models =
		{
			new Model
			{
				Name = "Sample Camera 2592",
				Descs = norm => new[]
				{
					new VideoFormatDesc("RGB32", new Size(640, 480), new Size(2592, 1944)),
					new VideoFormatDesc("RGB32 Binning 2x", new Size(320, 240), new Size(1296, 972), 2),
				},
				Rates = norm => new[] { 7.5f, 15f, 30f },
			},
			new Model
			{
				Name = "Sample Camera 1280",
				Descs = norm => new[]
				{
					new VideoFormatDesc("RGB32", new Size(640, 480), new Size(640, 480)),
					new VideoFormatDesc("RGB32", new Size(1280, 960), new Size(1280, 960)),
				},
				Rates = norm => new[] { 15f, 30f },
			},
			new Model
			{
				Name = "Sample Video Grabber",
				Norms = new[] { "PAL_B", "NTSC_M" },
				Descs = norm => norm == "PAL_B"
					? new[] { new VideoFormatDesc("RGB32", new Size(768, 576), new Size(768, 576)), new VideoFormatDesc("RGB32", new Size(384, 288), new Size(384, 288)) }
					: new[] { new VideoFormatDesc("RGB32", new Size(640, 480), new Size(640, 480)), new VideoFormatDesc("RGB32", new Size(320, 240), new Size(320, 240)) },
				Rates = norm => norm == "PAL_B" ? new[] { 12.5f, 25f } : new[] { 15f, 30f },
			},
		};

		Model _model;
		string _norm;
		VideoFormat _format;
		float _rate;
		byte[] _pattern;
		ImageBuffer _display, _snap;
		readonly Timer _timer = new Timer();

		public ICImagingControl()
		{
			DeviceFrameFilters = new List<FrameFilter>();
			_timer.Tick += (s, e) =>
			{
				_display = NewFrame();
				Invalidate();
			};
		}

		public event EventHandler<DeviceLostEventArgs> DeviceLost;

		public string[] Devices
		{
			get { return Models.Select(m => m.Name).ToArray(); }
		}

		/// <summary>
		/// The open device; setting a name that is not in Devices throws.
		/// </summary>
		public string Device
		{
			get { return _model == null ? "" : _model.Name; }
			set
			{
				var model = Models.FirstOrDefault(m => m.Name == value);
				if (model == null)
				{
					throw new ArgumentException("Device \"" + value + "\" is not available.");
				}
				_model = model;
				_norm = model.Norms == null ? null : model.Norms[0];
				SelectDefaults();
			}
		}

		public bool DeviceValid
		{
			get { return _model != null; }
		}

		public string[] VideoNorms
		{
			get { return _model.Norms; }
		}

		/// <summary>
		/// Reading it throws unless the device is a video grabber.
		/// </summary>
		public string VideoNorm
		{
			get
			{
				if (_norm == null)
				{
					throw new InvalidOperationException("The device has no video norm.");
				}
				return _norm;
			}
			set
			{
				if (!VideoNorms.Contains(value))
				{
					throw new ArgumentException("Video norm \"" + value + "\" is not available.");
				}
				if (value != _norm)
				{
					_norm = value;
					SelectDefaults();
				}
			}
		}

		public VideoFormatDesc[] VideoFormatDescs
		{
			get { return _model.Descs(_norm); }
		}

		/// <summary>
		/// Each description's smallest and largest size.
		/// </summary>
		public TIS.Imaging.VideoFormat[] VideoFormats
		{
			get { return VideoFormatDescs.SelectMany(d => new[] { d.MinSize, d.MaxSize }.Distinct().Select(d.CreateVideoFormat)).ToArray(); }
		}

		public string VideoFormat
		{
			get { return _format.ToString(); }
			set
			{
				var match = Regex.Match(value ?? "", @"^(.*) \((\d+)x(\d+)\)$");
				var size = match.Success ? new Size(int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value)) : Size.Empty;
				var desc = VideoFormatDescs.FirstOrDefault(d => d.Name == match.Groups[1].Value && d.IsValidSize(size));
				if (desc == null)
				{
					throw new ArgumentException("Video format \"" + value + "\" is not available.");
				}
				_format = desc.CreateVideoFormat(size);
			}
		}

		public bool DeviceFrameRateAvailable
		{
			get { return DeviceValid; }
		}

		public float[] DeviceFrameRates
		{
			get { return _model.Rates(_norm); }
		}

		public float DeviceFrameRate
		{
			get { return _rate; }
			set
			{
				_rate = value;
				_timer.Interval = Math.Max(1, (int)(1000 / value));
			}
		}

		/// <summary>
		/// The device's wide dynamic range switch.
		/// </summary>
		public bool WDR { get; set; }

		public List<FrameFilter> DeviceFrameFilters { get; private set; }

		public bool LiveVideoRunning
		{
			get { return _timer.Enabled; }
		}

		public ImageBuffer ImageActiveBuffer
		{
			get { return _snap; }
		}

		public FrameFilter FrameFilterCreate(FrameFilterImpl impl)
		{
			return new FrameFilter { Impl = impl };
		}

		public void LiveStart()
		{
			if (!DeviceValid)
			{
				throw new InvalidOperationException("No device is open.");
			}
			_timer.Start();
		}

		public void LiveStop()
		{
			_timer.Stop();
		}

		public void MemorySnapImage()
		{
			if (!DeviceValid)
			{
				throw new InvalidOperationException("No device is open.");
			}
			_snap = NewFrame();
		}

		class DeviceProperties
		{
			internal ICImagingControl Control;

			public string Device
			{
				get { return Control.Device; }
			}

			public bool WDR
			{
				get { return Control.WDR; }
				set { Control.WDR = value; }
			}
		}

		/// <summary>
		/// A property grid over the device, with a button that unplugs it.
		/// </summary>
		public void ShowPropertyDialog()
		{
			using (var dialog = new Form { Text = Device + " Properties", ClientSize = new Size(320, 160), StartPosition = FormStartPosition.CenterScreen })
			{
				// The real property dialog has no such button. Here Unplug imitates pulling out
				// the camera: it clears the device and raises DeviceLost, which the real control
				// raises when a device is disconnected.
				var unplug = new Button { Text = "Unplug", Dock = DockStyle.Bottom };
				unplug.Click += (s, e) =>
				{
					LiveStop();
					_model = null;
					_norm = null;
					_display = null;
					Invalidate();
					dialog.Close();
					if (DeviceLost != null)
					{
						DeviceLost(this, new DeviceLostEventArgs());
					}
				};
				dialog.Controls.Add(new PropertyGrid { SelectedObject = new DeviceProperties { Control = this }, Dock = DockStyle.Fill });
				dialog.Controls.Add(unplug);
				dialog.ShowDialog();
			}
		}

		public void SaveDeviceStateToFile(string file)
		{
			File.WriteAllLines(file, new[] { Device, _norm ?? "", VideoFormat, _rate.ToString(CultureInfo.InvariantCulture), WDR.ToString() });
		}

		public void LoadDeviceStateFromFile(string file)
		{
			var state = File.ReadAllLines(file);
			Device = state[0];
			if (state[1] != "")
			{
				VideoNorm = state[1];
			}
			VideoFormat = state[2];
			DeviceFrameRate = float.Parse(state[3], CultureInfo.InvariantCulture);
			WDR = bool.Parse(state[4]);
		}

		protected override void Dispose(bool disposing)
		{
			_timer.Dispose();
			base.Dispose(disposing);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (_display != null)
			{
				using (var bitmap = _display.Bitmap)
				{
					e.Graphics.DrawImage(bitmap, ClientRectangle);
				}
			}
		}

		void SelectDefaults()
		{
			_format = VideoFormats[0];
			DeviceFrameRate = DeviceFrameRates.Last();
		}

		/// <summary>
		/// A test pattern frame (blue rises left to right, green top to bottom, red in squares of
		/// 32 pixels) passed through every filter that takes its type.
		/// </summary>
		unsafe ImageBuffer NewFrame()
		{
			int width = _format.Size.Width, height = _format.Size.Height;
			if (_pattern == null || _pattern.Length != width * height * 4)
			{
				_pattern = new byte[width * height * 4];
				for (int i = 0; i < width * height; i++)
				{
					int x = i % width, y = i / width;
					_pattern[i * 4] = (byte)(x * 255 / Math.Max(1, width - 1));
					_pattern[i * 4 + 1] = (byte)(y * 255 / Math.Max(1, height - 1));
					_pattern[i * 4 + 2] = (byte)((x / 32 + y / 32) % 2 * 255);
				}
			}
			var frame = new MemoryFrame(new FrameType(MediaSubtypes.RGB32, width, height));
			Marshal.Copy(_pattern, 0, (IntPtr)frame.Ptr, _pattern.Length);
			foreach (var filter in DeviceFrameFilters)
			{
				var inTypes = new ArrayList();
				var outTypes = new ArrayList();
				filter.Impl.GetSupportedInputTypes(inTypes);
				if (!inTypes.Cast<FrameType>().Any(t => t.Subtype == frame.FrameType.Subtype) || !filter.Impl.GetTransformOutputTypes(frame.FrameType, outTypes))
				{
					continue;
				}
				var dest = new MemoryFrame((FrameType)outTypes[0]);
				if (filter.Impl.Transform(frame, dest))
				{
					frame.Dispose();
					frame = dest;
				}
				else
				{
					dest.Dispose();
				}
			}
			var buffer = new ImageBuffer(frame);
			frame.Dispose();
			return buffer;
		}

		unsafe class MemoryFrame : IFrame, IDisposable
		{
			readonly IntPtr _memory;

			public MemoryFrame(FrameType type)
			{
				FrameType = type;
				_memory = Marshal.AllocHGlobal(type.Width * type.Height * 4);
			}

			public byte* Ptr
			{
				get { return (byte*)_memory; }
			}

			public FrameType FrameType { get; private set; }

			public void Dispose()
			{
				Marshal.FreeHGlobal(_memory);
			}
		}
	}
}
