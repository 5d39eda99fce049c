/*
 * A dialog that lets the user pick the camera device, video format and frame rate of an
 * ICImagingControl handed in by its owner, along with a callback that restarts live display and a
 * path for saving device state. On load and after a device change it refills the three combo boxes
 * from the control, with all formats, with a preferred-resolution list, or with one forced format
 * from settings, then syncs selections in SetControlStates. Changing the device, format or rate
 * stops live, applies the value and calls the restart callback. Devices that expose a video norm
 * get a GrabberConfiguration panel in the center area. When the user closes the dialog, the device
 * state is saved and the form is only hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using TIS.Imaging;

namespace TWAINClient
{
	public class Configuration : Form
	{
		/// <summary>
		/// Configuration constructor.
		/// </summary>
		public Configuration(ICImagingControl icCtrl, Action tryStartLive, string deviceState)
		{
			InitializeComponent();
			_icImagingControl = icCtrl;
			_tryStartLive = tryStartLive;
			_deviceStateFile = deviceState;

			// When the device is lost, the camera list is refreshed and the format and rate boxes
			// are emptied through ResetDialog.
			_icImagingControl.DeviceLost += _icImagingControl_DeviceLost;
		}

		private void _icImagingControl_DeviceLost(object sender, ICImagingControl.DeviceLostEventArgs e)
		{
			ResetDialog();
		}

		/// <summary>
		/// The format and rate boxes are left with no items. HandleGrabberPanel rebuilds the
		/// grabber panel only if the control still reports a video norm.
		/// </summary>
		private void ResetDialog()
		{
			UpdateItems(_cmbCamera, _icImagingControl.Devices);
			_cmbFormats.Items.Clear();
			_cmbFPS.Items.Clear();
			HandleGrabberPanel();
		}

		private void Configuration_Load(object sender, EventArgs e)
		{
			UpdateItems(_cmbCamera, _icImagingControl.Devices);

			if (_icImagingControl.DeviceValid)
			{
				// A forced format shows only the configured string in a locked box, and the rate
				// list is not filled in this branch.
				if (Properties.Settings.Default.ForceVideoFormat)
				{
					_cmbFormats.Items.Clear();
					_cmbFormats.Items.Add(Properties.Settings.Default.ForcedFormatString);
					_cmbFormats.SelectedIndex = 0;
					_cmbFormats.Enabled = false;
				}
				else
				{
					if (Properties.Settings.Default.ShowAllFormats)
					{
						UpdateItems(_cmbFormats, _icImagingControl.VideoFormats);
					}
					else
					{
						UpdateItems(_cmbFormats, FilterFormatsByPreference(_icImagingControl.VideoFormats));
					}

					if (_icImagingControl.DeviceFrameRateAvailable)
					{
						UpdateItems(_cmbFPS, _icImagingControl.DeviceFrameRates);
					}
				}
			}

			HandleGrabberPanel();
			SetControlStates();
			PlaceControls();
		}

		private void PlaceControls()
		{
			// Draws a 1-pixel dark gray line along the bottom of panelHead, inset by MARGIN. With
			// a 294x100 panel it sits at (6, 94) and is 282 wide. Setting Parent adds it to
			// panelHead.
			var panelAutoSep = new System.Windows.Forms.Panel
			{
				BackColor = Color.DarkGray,
				Location = new Point(MARGIN, panelHead.Height - MARGIN),
				Size = new Size(panelHead.Width - 2 * MARGIN, 1),
				Parent = panelHead,
			};
			// With a client width of 294 this gives 294 - 12 = 282.
			this._cmbCamera.Width = this.ClientSize.Width - 2 * MARGIN;
		}

		private void btnAdvanced_Click(object sender, EventArgs e)
		{
			_icImagingControl.ShowPropertyDialog();
		}

		private void panelCenter_Resize(object sender, EventArgs e)
		{
			// The form's client height becomes the sum of the three panels. When SetControlStates
			// shrinks panelCenter to fit its content, the form shrinks with it.
			ClientSize = new Size(ClientSize.Width, panelHead.Height + panelCenter.Height + panelFoot.Height);
		}

		private void _cmbCamera_DropDown(object sender, EventArgs e)
		{
			// Refilling on each drop-down picks up newly attached cameras. The old selection is
			// restored by name while the flag is set, so the change handler does not treat it as a
			// device switch. If the old device is gone, nothing is reselected.
			var currentDevice = _cmbCamera.SelectedItem;
			UpdateItems(_cmbCamera, _icImagingControl.Devices);

			if (currentDevice != null)
			{
				_suppressDeviceIndexChanged = true;
				SelectItemByName(_cmbCamera, currentDevice.ToString());
				_suppressDeviceIndexChanged = false;
			}
		}

		/// <summary>
		/// Update the control states
		/// </summary>
		private void SetControlStates()
		{
			// Items are matched by their ToString text. The rate is matched through float
			// ToString, so entries must format the same way.
			if (_icImagingControl.DeviceValid)
			{
				SelectItemByName(_cmbCamera, _icImagingControl.Device);
				SelectItemByName(_cmbFormats, _icImagingControl.VideoFormat);
				if (_icImagingControl.DeviceFrameRateAvailable)
				{
					lblAt.ForeColor = System.Drawing.Color.Black;
					_cmbFPS.Enabled = true;
					SelectItemByName(_cmbFPS, _icImagingControl.DeviceFrameRate.ToString());
				}
				else
				{
					lblAt.ForeColor = System.Drawing.Color.Gray;
					_cmbFPS.Enabled = false;
					_cmbFPS.SelectedItem = null;
				}
				_cmbFormats.Enabled = true;
			}
			else
			{
				_cmbFormats.Enabled = false;
				lblAt.ForeColor = System.Drawing.Color.Gray;
				_cmbFPS.Enabled = false;
				_cmbFPS.SelectedItem = null;
			}

			btnAdvanced.Enabled = _icImagingControl.DeviceValid;

			// Height becomes the lowest bottom edge of its children, or 0 when it is empty. This
			// fires panelCenter_Resize, which resizes the form.
			if (panelCenter.Controls.Count > 0)
			{
				panelCenter.Size = new Size(panelCenter.Width, panelCenter.Controls.Cast<Control>().Max(ctrl => ctrl.Bottom));
			}
			else
			{
				panelCenter.Size = new Size(panelCenter.Width, 0);
			}

			// This runs last so the forced-format lock overrides the enabling above.
			if (Properties.Settings.Default.ForceVideoFormat)
			{
				_cmbFormats.Enabled = false;
			}
		}

		/// <summary>
		/// Enumerates available preffered resolutions.
		/// </summary>
		IEnumerable<VideoFormat> FilterFormatsByPreference(IEnumerable<VideoFormat> videoFormats)
		{
			// The first description alone decides the mode. If its min and max sizes differ, each
			// description without binning or skipping yields the preferred sizes it accepts, in
			// list order, then its max size. Otherwise each yields only its max size. For example,
			// a description that accepts 640x480 and 1920x1080 with max 2592x1944 yields those
			// three sizes. The items are produced lazily while UpdateItems enumerates.
			if (_icImagingControl.VideoFormatDescs.First().MinSize.Height != _icImagingControl.VideoFormatDescs.First().MaxSize.Height
				|| _icImagingControl.VideoFormatDescs.First().MinSize.Width != _icImagingControl.VideoFormatDescs.First().MaxSize.Width)
			{
				foreach (var desc in _icImagingControl.VideoFormatDescs)
				{
					if (desc.BinningFactorHorizontal > 1 || desc.BinningFactorVertical > 1 || desc.SkippingFactorHorizontal > 1 || desc.SkippingFactorVertical > 1)
					{
						continue;
					}

					foreach (var size in _preferredResolutions)
					{
						if (!desc.IsValidSize(size))
						{
							continue;
						}

						yield return desc.CreateVideoFormat(size);
					}
					// Skipping here avoids a duplicate entry when the max size is itself
					// preferred, such as 1920x1080.
					if (_preferredResolutions.Contains(desc.MaxSize))
					{
						continue;
					}
					yield return desc.CreateVideoFormat(desc.MaxSize);
				}
			}
			else
			{
				foreach (var desc in _icImagingControl.VideoFormatDescs)
				{
					yield return desc.CreateVideoFormat(desc.MaxSize);
				}
			}
		}

		private void _cmbCamera_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_suppressDeviceIndexChanged)
			{
				return;
			}

			// Reselecting the current device by name does nothing.
			var newDevice = _cmbCamera.Items[_cmbCamera.SelectedIndex].ToString();
			if (newDevice == _icImagingControl.Device)
			{
				return;
			}

			// If the device assignment throws, the error is shown, the dialog is reset and live is
			// not restarted.
			_icImagingControl.LiveStop();

			try
			{
				_icImagingControl.Device = newDevice;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error");
				ResetDialog();
				return;
			}

			_tryStartLive();

			if (Properties.Settings.Default.ForceVideoFormat)
			{
				_cmbFormats.Items.Clear();
				_cmbFormats.Items.Add(Properties.Settings.Default.ForcedFormatString);
				_cmbFormats.SelectedIndex = 0;
				_cmbFormats.Enabled = false;
			}
			else
			{
				if (Properties.Settings.Default.ShowAllFormats)
				{
					UpdateItems(_cmbFormats, _icImagingControl.VideoFormats);
				}
				else
				{
					UpdateItems(_cmbFormats, FilterFormatsByPreference(_icImagingControl.VideoFormats));
				}
				if (_icImagingControl.DeviceFrameRateAvailable)
				{
					UpdateItems(_cmbFPS, _icImagingControl.DeviceFrameRates);
				}
			}

			// WDR is switched on again for each newly opened device.
			if (Properties.Settings.Default.ForceWDR)
			{
				Util.SetWDR(_icImagingControl, true);
			}

			HandleGrabberPanel();
			SetControlStates();

			// Subscribers are notified only after the lists and control states reflect the new
			// device.
			if (DeviceChanged != null)
			{
				DeviceChanged(this, EventArgs.Empty);
			}
		}

		private void HandleGrabberPanel()
		{
			// Disposing first keeps at most one grabber panel in panelCenter.
			if (_grabberConfiguration != null)
			{
				_grabberConfiguration.Dispose();
			}

			if (CurrentDeviceIsGrabber())
			{
				_grabberConfiguration = new GrabberConfiguration(_icImagingControl)
				{
					Parent = panelCenter,
					Dock = DockStyle.Top,
				};

				// A norm change alters the available formats and rates, so both lists are refilled
				// and the current values are shown through Text.
				_grabberConfiguration.VideoNormIndexChanged += (s, e) =>
				{
					if (Properties.Settings.Default.ShowAllFormats)
					{
						UpdateItems(_cmbFormats, _icImagingControl.VideoFormats);
					}
					else
					{
						UpdateItems(_cmbFormats, FilterFormatsByPreference(_icImagingControl.VideoFormats));
					}
					_cmbFormats.Text = _icImagingControl.VideoFormat;
					if (_icImagingControl.DeviceFrameRateAvailable)
					{
						UpdateItems(_cmbFPS, _icImagingControl.DeviceFrameRates);
						_cmbFPS.Text = _icImagingControl.DeviceFrameRate.ToString();
					}
				};

				_grabberConfiguration.Show();
			}
		}

		private void Configuration_FormClosing(object sender, FormClosingEventArgs e)
		{
			// State is saved before the close-reason check, so it is written on every close,
			// including application shutdown.
			if (_icImagingControl.DeviceValid)
			{
				_icImagingControl.SaveDeviceStateToFile(_deviceStateFile);
			}

			// A user close is cancelled and the form hidden, so the owner can show the same
			// instance again. Other close reasons let it close.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				this.Hide();
			}
		}

		private void _cmbFPS_SelectedIndexChanged(object sender, EventArgs e)
		{
			_icImagingControl.LiveStop();
			if (_cmbFPS.SelectedItem != null)
				_icImagingControl.DeviceFrameRate = (float)_cmbFPS.SelectedItem;
			_tryStartLive();
		}

		private void _cmbFormats_SelectedIndexChanged(object sender, EventArgs e)
		{
			_icImagingControl.LiveStop();
			// remember and restore current FPS
			var currentFPS = _icImagingControl.DeviceFrameRateAvailable ? _icImagingControl.DeviceFrameRate : 0.0f;
			_icImagingControl.VideoFormat = _cmbFormats.SelectedItem.ToString();
			if (_icImagingControl.DeviceFrameRateAvailable)
			{
				_icImagingControl.DeviceFrameRate = currentFPS;
			}
			_tryStartLive();

			// Rates depend on the format, so the list is refilled after the change.
			// SetControlStates then reselects the current rate.
			if (_icImagingControl.DeviceFrameRateAvailable)
			{
				UpdateItems(_cmbFPS, _icImagingControl.DeviceFrameRates);
			}
			SetControlStates();
		}

		private bool CurrentDeviceIsGrabber()
		{
			try
			{
				// Reading VideoNorm throws on devices without a norm, which counts as not a
				// grabber.
				var norm = _icImagingControl.VideoNorm;
				return true;
			}
			catch
			{
				return false;
			}
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void SelectItemByName(ComboBox cmb, string itemName)
		{
			// There is no break, so the last matching item wins. No match leaves the selection
			// unchanged.
			for (int i = 0; i < cmb.Items.Count; ++i)
			{
				if (cmb.Items[i].ToString() == itemName)
				{
					cmb.SelectedIndex = i;
				}
			}
		}

		/// <summary>
		/// Items are stored as they are and shown through ToString. Clearing also drops the current
		/// selection.
		/// </summary>
		private void UpdateItems<TItem>(ComboBox cmb, IEnumerable<TItem> items)
		{
			cmb.Items.Clear();
			foreach (var item in items)
			{
				cmb.Items.Add(item);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this._cmbCamera = new System.Windows.Forms.ComboBox();
			this.lblDevice = new System.Windows.Forms.Label();
			this.btnAdvanced = new System.Windows.Forms.Button();
			this.lblFormat = new System.Windows.Forms.Label();
			this._cmbFormats = new System.Windows.Forms.ComboBox();
			this.lblAt = new System.Windows.Forms.Label();
			this._cmbFPS = new System.Windows.Forms.ComboBox();
			this.panelHead = new System.Windows.Forms.Panel();
			this.panelFoot = new System.Windows.Forms.Panel();
			this.btnOK = new System.Windows.Forms.Button();
			this.panelCenter = new System.Windows.Forms.Panel();
			this.panelHead.SuspendLayout();
			this.panelFoot.SuspendLayout();
			this.SuspendLayout();
			// 
			// _cmbCamera
			// 
			this._cmbCamera.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this._cmbCamera.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._cmbCamera.FormattingEnabled = true;
			this._cmbCamera.Location = new System.Drawing.Point(6, 22);
			this._cmbCamera.Name = "_cmbCamera";
			this._cmbCamera.Size = new System.Drawing.Size(276, 21);
			this._cmbCamera.TabIndex = 0;
			this._cmbCamera.DropDown += new System.EventHandler(this._cmbCamera_DropDown);
			this._cmbCamera.SelectedIndexChanged += new System.EventHandler(this._cmbCamera_SelectedIndexChanged);
			// 
			// lblDevice
			// 
			this.lblDevice.AutoSize = true;
			this.lblDevice.Location = new System.Drawing.Point(3, 6);
			this.lblDevice.Name = "lblDevice";
			this.lblDevice.Size = new System.Drawing.Size(44, 13);
			this.lblDevice.TabIndex = 1;
			this.lblDevice.Text = "Device:";
			// 
			// btnAdvanced
			// 
			this.btnAdvanced.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnAdvanced.Location = new System.Drawing.Point(6, 6);
			this.btnAdvanced.Name = "btnAdvanced";
			this.btnAdvanced.Size = new System.Drawing.Size(75, 23);
			this.btnAdvanced.TabIndex = 2;
			this.btnAdvanced.Text = "Advanced";
			this.btnAdvanced.UseVisualStyleBackColor = true;
			this.btnAdvanced.Click += new System.EventHandler(this.btnAdvanced_Click);
			// 
			// lblFormat
			// 
			this.lblFormat.AutoSize = true;
			this.lblFormat.Location = new System.Drawing.Point(3, 46);
			this.lblFormat.Name = "lblFormat";
			this.lblFormat.Size = new System.Drawing.Size(72, 13);
			this.lblFormat.TabIndex = 3;
			this.lblFormat.Text = "Video Format:";
			// 
			// _cmbFormats
			// 
			this._cmbFormats.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this._cmbFormats.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._cmbFormats.FormattingEnabled = true;
			this._cmbFormats.Location = new System.Drawing.Point(6, 62);
			this._cmbFormats.Name = "_cmbFormats";
			this._cmbFormats.Size = new System.Drawing.Size(163, 21);
			this._cmbFormats.TabIndex = 4;
			this._cmbFormats.SelectedIndexChanged += new System.EventHandler(this._cmbFormats_SelectedIndexChanged);
			// 
			// lblAt
			// 
			this.lblAt.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.lblAt.AutoSize = true;
			this.lblAt.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblAt.Location = new System.Drawing.Point(175, 63);
			this.lblAt.Name = "lblAt";
			this.lblAt.Size = new System.Drawing.Size(22, 16);
			this.lblAt.TabIndex = 5;
			this.lblAt.Text = "@";
			// 
			// _cmbFPS
			// 
			this._cmbFPS.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._cmbFPS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._cmbFPS.FormattingEnabled = true;
			this._cmbFPS.Location = new System.Drawing.Point(203, 62);
			this._cmbFPS.Name = "_cmbFPS";
			this._cmbFPS.Size = new System.Drawing.Size(85, 21);
			this._cmbFPS.TabIndex = 6;
			this._cmbFPS.SelectedIndexChanged += new System.EventHandler(this._cmbFPS_SelectedIndexChanged);
			// 
			// panelHead
			// 
			this.panelHead.Controls.Add(this.lblDevice);
			this.panelHead.Controls.Add(this._cmbCamera);
			this.panelHead.Controls.Add(this._cmbFPS);
			this.panelHead.Controls.Add(this.lblFormat);
			this.panelHead.Controls.Add(this.lblAt);
			this.panelHead.Controls.Add(this._cmbFormats);
			this.panelHead.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelHead.Location = new System.Drawing.Point(0, 0);
			this.panelHead.Name = "panelHead";
			this.panelHead.Size = new System.Drawing.Size(294, 100);
			this.panelHead.TabIndex = 7;
			// 
			// panelFoot
			// 
			this.panelFoot.Controls.Add(this.btnOK);
			this.panelFoot.Controls.Add(this.btnAdvanced);
			this.panelFoot.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelFoot.Location = new System.Drawing.Point(0, 481);
			this.panelFoot.Name = "panelFoot";
			this.panelFoot.Size = new System.Drawing.Size(294, 35);
			this.panelFoot.TabIndex = 8;
			// 
			// btnOK
			// 
			this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOK.Location = new System.Drawing.Point(213, 6);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 3;
			this.btnOK.Text = "Close";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// panelCenter
			// 
			this.panelCenter.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelCenter.Location = new System.Drawing.Point(0, 100);
			this.panelCenter.Name = "panelCenter";
			this.panelCenter.Size = new System.Drawing.Size(294, 381);
			this.panelCenter.TabIndex = 9;
			this.panelCenter.Resize += new System.EventHandler(this.panelCenter_Resize);
			// 
			// Configuration
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(294, 516);
			this.Controls.Add(this.panelCenter);
			this.Controls.Add(this.panelFoot);
			this.Controls.Add(this.panelHead);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MinimumSize = new System.Drawing.Size(310, 135);
			this.Name = "Configuration";
			this.ShowInTaskbar = false;
			this.Text = "Configuration";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Configuration_FormClosing);
			this.Load += new System.EventHandler(this.Configuration_Load);
			this.panelHead.ResumeLayout(false);
			this.panelHead.PerformLayout();
			this.panelFoot.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private const int MARGIN = 6;
		private ICImagingControl _icImagingControl;
		private Action _tryStartLive;
		/// <summary>
		/// Null until the first device with a video norm is shown.
		/// </summary>
		private GrabberConfiguration _grabberConfiguration = null;

		/// <summary>
		/// Files path to save device state to.
		/// </summary>
		private string _deviceStateFile;

		/// <summary>
		/// Set only while the drop-down restores its own selection.
		/// </summary>
		private bool _suppressDeviceIndexChanged = false;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ComboBox _cmbCamera;
		private System.Windows.Forms.Label lblDevice;
		private System.Windows.Forms.Button btnAdvanced;
		private System.Windows.Forms.Label lblFormat;
		private System.Windows.Forms.ComboBox _cmbFormats;
		private System.Windows.Forms.Label lblAt;
		private System.Windows.Forms.ComboBox _cmbFPS;
		private System.Windows.Forms.Panel panelHead;
		private System.Windows.Forms.Panel panelFoot;
		private System.Windows.Forms.Panel panelCenter;
		private System.Windows.Forms.Button btnOK;
		public event EventHandler DeviceChanged;

		/// <summary>
		/// The order of this list sets the order of the preferred entries in the format box.
		/// </summary>
		private readonly List<Size> _preferredResolutions = new List<Size>()
		{
			new Size(640, 480),
			new Size(1024, 768),
			new Size(1280, 720),
			new Size(1600, 1200),
			new Size(1920, 1080),
			new Size(2048, 1536),
			new Size(2560, 1440),
			new Size(2560, 1920),
			new Size(3440, 1440),
			new Size(3840, 2160),
			new Size(4096, 2160),
		};
	}
}
