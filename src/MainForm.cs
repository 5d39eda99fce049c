/*
 * The main window restores a saved device state into its imaging control, adds a contrast frame
 * filter and starts live video. It also connects the image server's close, show-settings and
 * start-display events to the window and to a Configuration dialog. Snap hands the current frame
 * to the server. Rotate, flip and a mouse drag on the video set how the server turns, flips and
 * crops that frame. UpdatePixelRegion must run after every change to the snap, the angle or the
 * crop, because it turns the fractional crop into pixels of the turned image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TIS.Imaging;

namespace TWAINClient
{
	public class MainForm : Form
	{
		/// <summary>
		/// MainForm constructor: opens the device saved in deviceState, if the file is there, and
		/// starts its live video.
		/// </summary>
		public MainForm(string deviceState)
		{
			InitializeComponent();

			if (File.Exists(deviceState))
			{
				icImagingControl.LoadDeviceStateFromFile(deviceState);
			}
			if (Properties.Settings.Default.ForceWDR && icImagingControl.DeviceValid)
			{
				Util.SetWDR(icImagingControl, true);
			}
			// The filter sits among the device's frame filters, so snapped images come out with
			// the contrast applied. Later changes to _contrastFilter.Contrast take effect without
			// adding the filter again.
			icImagingControl.DeviceFrameFilters.Add(icImagingControl.FrameFilterCreate(_contrastFilter));

			// Configuration gets TryStartLive so it can restart video after it opens another
			// device. It also gets the state path so it can save there.
			_configuration = new Configuration(icImagingControl, TryStartLive, deviceState);
			_imageServer.CloseServer += (s, e) => Close();
			_imageServer.ShowDeviceSettings += (s, e) => _configuration.Show();
			_imageServer.StartLiveDisplay += (s, e) =>
			{
				Show();
				TryStartLive();
			};

			TryStartLive();
		}

		private void TryStartLive()
		{
			if (icImagingControl.DeviceValid)
			{
				icImagingControl.LiveStart();
			}
		}

		/// <summary>
		/// The grab server answers the TWAIN side's requests from standard input.
		/// </summary>
		private void MainForm_Load(object sender, EventArgs e)
		{
			_imageServer.startServer(Console.In, Console.Out);
		}

		private void trackBarContrast_ValueChanged(object sender, EventArgs e)
		{
			_contrastFilter.Contrast = trackBarContrast.Value;
		}

		private void btnSnap_Click(object sender, EventArgs e)
		{
			try
			{
				// If snapping throws, the error is only shown, and the server keeps its previous
				// image and pixel region.
				icImagingControl.MemorySnapImage();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error");
				return;
			}
			_imageServer.ImageBuffer = icImagingControl.ImageActiveBuffer;
			UpdatePixelRegion();
		}

		private void btnRotate_Click(object sender, EventArgs e)
		{
			// Angle cycles 0, 90, 180, 270 and back to 0. Each step swaps the width and height of
			// the turned image, so the pixel region must be recomputed.
			_imageServer.Angle = (_imageServer.Angle + 90) % 360;
			UpdatePixelRegion();
		}

		private void btnFlipHorizontal_Click(object sender, EventArgs e)
		{
			// A flip keeps the image size, so the pixel region needs no update.
			_imageServer.HFlip = !_imageServer.HFlip;
		}

		private void btnFlipVertical_Click(object sender, EventArgs e)
		{
			_imageServer.VFlip = !_imageServer.VFlip;
		}

		private void icImagingControl_MouseDown(object sender, MouseEventArgs e)
		{
			_dragStart = e.Location;
		}

		/// <summary>
		/// A drag selects the crop rectangle as parts of the picture; a click without a drag selects
		/// the whole frame.
		/// </summary>
		private void icImagingControl_MouseUp(object sender, MouseEventArgs e)
		{
			// The crop is held as fractions of the video view, so it fits any image size. A click
			// without a drag keeps this whole-frame default.
			var crop = new RectangleF(0, 0, 1, 1);
			if (e.Location != _dragStart)
			{
				var size = icImagingControl.ClientSize;
				// The corners are ordered whatever the drag direction. The rectangle is then
				// clipped to the view, so a release outside the control cannot give fractions
				// beyond 0 to 1. Example: on a 640x480 view, a drag from (320,240) to (700,500)
				// clips to (320,240,320,240) and gives crop (0.5,0.5,0.5,0.5).
				var drag = Rectangle.Intersect(icImagingControl.ClientRectangle, Rectangle.FromLTRB(
					Math.Min(_dragStart.X, e.X), Math.Min(_dragStart.Y, e.Y), Math.Max(_dragStart.X, e.X), Math.Max(_dragStart.Y, e.Y)));
				crop = new RectangleF((float)drag.X / size.Width, (float)drag.Y / size.Height, (float)drag.Width / size.Width, (float)drag.Height / size.Height);
			}
			_imageServer.CropRectangle = crop;
			UpdatePixelRegion();
		}

		/// <summary>
		/// PixelRegion is the crop rectangle in pixels of the snapped image as it is turned.
		/// </summary>
		private void UpdatePixelRegion()
		{
			// Before the first snap there is nothing to measure; the next snap computes the
			// region.
			if (_imageServer.ImageBuffer == null)
			{
				return;
			}

			Size size;
			using (var bitmap = _imageServer.ImageBuffer.Bitmap)
			{
				// At 90 or 270 degrees the turned image is as wide as the bitmap is tall. Example:
				// a 640x480 snap at 90 degrees measures 480x640, so crop (0.5,0.5,0.5,0.5) becomes
				// region (240,320,240,320).
				size = _imageServer.Angle % 180 == 0 ? bitmap.Size : new Size(bitmap.Height, bitmap.Width);
			}
			var crop = _imageServer.CropRectangle;
			_imageServer.PixelRegion = Rectangle.Round(new RectangleF(crop.X * size.Width, crop.Y * size.Height, crop.Width * size.Width, crop.Height * size.Height));
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.icImagingControl = new TIS.Imaging.ICImagingControl();
			this.panelTools = new System.Windows.Forms.Panel();
			this.btnSnap = new System.Windows.Forms.Button();
			this.btnRotate = new System.Windows.Forms.Button();
			this.btnFlipHorizontal = new System.Windows.Forms.Button();
			this.btnFlipVertical = new System.Windows.Forms.Button();
			this.lblContrast = new System.Windows.Forms.Label();
			this.trackBarContrast = new System.Windows.Forms.TrackBar();
			this.panelTools.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackBarContrast)).BeginInit();
			this.SuspendLayout();
			// 
			// icImagingControl
			// 
			this.icImagingControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.icImagingControl.Location = new System.Drawing.Point(0, 0);
			this.icImagingControl.Name = "icImagingControl";
			this.icImagingControl.Size = new System.Drawing.Size(640, 480);
			this.icImagingControl.TabIndex = 0;
			this.icImagingControl.MouseDown += new System.Windows.Forms.MouseEventHandler(this.icImagingControl_MouseDown);
			this.icImagingControl.MouseUp += new System.Windows.Forms.MouseEventHandler(this.icImagingControl_MouseUp);
			// 
			// panelTools
			// 
			this.panelTools.Controls.Add(this.btnSnap);
			this.panelTools.Controls.Add(this.btnRotate);
			this.panelTools.Controls.Add(this.btnFlipHorizontal);
			this.panelTools.Controls.Add(this.btnFlipVertical);
			this.panelTools.Controls.Add(this.lblContrast);
			this.panelTools.Controls.Add(this.trackBarContrast);
			this.panelTools.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelTools.Location = new System.Drawing.Point(0, 480);
			this.panelTools.Name = "panelTools";
			this.panelTools.Size = new System.Drawing.Size(640, 45);
			this.panelTools.TabIndex = 1;
			// 
			// btnSnap
			// 
			this.btnSnap.Location = new System.Drawing.Point(6, 11);
			this.btnSnap.Name = "btnSnap";
			this.btnSnap.Size = new System.Drawing.Size(75, 23);
			this.btnSnap.TabIndex = 0;
			this.btnSnap.Text = "Snap";
			this.btnSnap.UseVisualStyleBackColor = true;
			this.btnSnap.Click += new System.EventHandler(this.btnSnap_Click);
			// 
			// btnRotate
			// 
			this.btnRotate.Location = new System.Drawing.Point(87, 11);
			this.btnRotate.Name = "btnRotate";
			this.btnRotate.Size = new System.Drawing.Size(75, 23);
			this.btnRotate.TabIndex = 1;
			this.btnRotate.Text = "Rotate";
			this.btnRotate.UseVisualStyleBackColor = true;
			this.btnRotate.Click += new System.EventHandler(this.btnRotate_Click);
			// 
			// btnFlipHorizontal
			// 
			this.btnFlipHorizontal.Location = new System.Drawing.Point(168, 11);
			this.btnFlipHorizontal.Name = "btnFlipHorizontal";
			this.btnFlipHorizontal.Size = new System.Drawing.Size(95, 23);
			this.btnFlipHorizontal.TabIndex = 2;
			this.btnFlipHorizontal.Text = "Flip horizontal";
			this.btnFlipHorizontal.UseVisualStyleBackColor = true;
			this.btnFlipHorizontal.Click += new System.EventHandler(this.btnFlipHorizontal_Click);
			// 
			// btnFlipVertical
			// 
			this.btnFlipVertical.Location = new System.Drawing.Point(269, 11);
			this.btnFlipVertical.Name = "btnFlipVertical";
			this.btnFlipVertical.Size = new System.Drawing.Size(95, 23);
			this.btnFlipVertical.TabIndex = 3;
			this.btnFlipVertical.Text = "Flip vertical";
			this.btnFlipVertical.UseVisualStyleBackColor = true;
			this.btnFlipVertical.Click += new System.EventHandler(this.btnFlipVertical_Click);
			// 
			// lblContrast
			// 
			this.lblContrast.AutoSize = true;
			this.lblContrast.Location = new System.Drawing.Point(376, 16);
			this.lblContrast.Name = "lblContrast";
			this.lblContrast.Size = new System.Drawing.Size(49, 13);
			this.lblContrast.TabIndex = 4;
			this.lblContrast.Text = "Contrast:";
			// 
			// trackBarContrast
			// 
			this.trackBarContrast.Location = new System.Drawing.Point(431, 6);
			this.trackBarContrast.Maximum = 100;
			this.trackBarContrast.Minimum = -100;
			this.trackBarContrast.Name = "trackBarContrast";
			this.trackBarContrast.Size = new System.Drawing.Size(200, 45);
			this.trackBarContrast.TabIndex = 5;
			this.trackBarContrast.TickFrequency = 25;
			this.trackBarContrast.ValueChanged += new System.EventHandler(this.trackBarContrast_ValueChanged);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(640, 525);
			this.Controls.Add(this.icImagingControl);
			this.Controls.Add(this.panelTools);
			this.Name = "MainForm";
			this.Text = "TWAIN Client";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.panelTools.ResumeLayout(false);
			this.panelTools.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackBarContrast)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion

		private ICImagingControl icImagingControl;
		private Configuration _configuration;
		/// <summary>
		/// The filter registered with the device is this instance, which the track bar edits. The
		/// server starts with the whole frame as its crop.
		/// </summary>
		private readonly ContrastFilter _contrastFilter = new ContrastFilter();
		private readonly ImageServer _imageServer = new ImageServer { CropRectangle = new RectangleF(0, 0, 1, 1) };
		/// <summary>
		/// This is the last mouse-down position on the video. MouseUp compares against it to tell a
		/// click from a drag.
		/// </summary>
		private Point _dragStart;

		private System.Windows.Forms.Panel panelTools;
		private System.Windows.Forms.Button btnSnap;
		private System.Windows.Forms.Button btnRotate;
		private System.Windows.Forms.Button btnFlipHorizontal;
		private System.Windows.Forms.Button btnFlipVertical;
		private System.Windows.Forms.Label lblContrast;
		private System.Windows.Forms.TrackBar trackBarContrast;
	}
}
