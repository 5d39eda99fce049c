/*
 * A user control that lists the open device's video norms in a combo box and preselects the
 * current one. When the user picks another norm, it applies that norm to the shared imaging
 * control. Live video is restarted only if it was running before, and then VideoNormIndexChanged
 * is raised so the owner can refresh what depends on the norm.
 */
using System;
using System.Windows.Forms;
using TIS.Imaging;

namespace TWAINClient
{
	/// <summary>
	/// The video norm of a video grabber.
	/// </summary>
	public class GrabberConfiguration : UserControl
	{
		/// <summary>
		/// GrabberConfiguration constructor: the norm combo is filled from the device and shows its
		/// current norm.
		/// </summary>
		public GrabberConfiguration(ICImagingControl icCtrl)
		{
			InitializeComponent();
			_icImagingControl = icCtrl;

			foreach (var norm in _icImagingControl.VideoNorms)
			{
				_cmbVideoNorm.Items.Add(norm);
			}
			_cmbVideoNorm.SelectedItem = _icImagingControl.VideoNorm;
			// The handler is attached only after the current norm has been selected. Otherwise
			// filling the combo here would write the norm back to the device and raise
			// VideoNormIndexChanged during construction.
			_cmbVideoNorm.SelectedIndexChanged += new System.EventHandler(this._cmbVideoNorm_SelectedIndexChanged);
		}

		/// <summary>
		/// Live video is stopped while the norm changes and started again if it ran.
		/// </summary>
		private void _cmbVideoNorm_SelectedIndexChanged(object sender, EventArgs e)
		{
			var wasLive = _icImagingControl.LiveVideoRunning;
			_icImagingControl.LiveStop();
			_icImagingControl.VideoNorm = _cmbVideoNorm.SelectedItem.ToString();
			if (wasLive)
			{
				_icImagingControl.LiveStart();
			}

			if (VideoNormIndexChanged != null)
			{
				VideoNormIndexChanged(this, new GrabberConfigEventArgs());
			}
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.lblVideoNorm = new System.Windows.Forms.Label();
			this._cmbVideoNorm = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// lblVideoNorm
			// 
			this.lblVideoNorm.AutoSize = true;
			this.lblVideoNorm.Location = new System.Drawing.Point(3, 6);
			this.lblVideoNorm.Name = "lblVideoNorm";
			this.lblVideoNorm.Size = new System.Drawing.Size(63, 13);
			this.lblVideoNorm.TabIndex = 0;
			this.lblVideoNorm.Text = "Video Norm:";
			// 
			// _cmbVideoNorm
			// 
			this._cmbVideoNorm.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this._cmbVideoNorm.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._cmbVideoNorm.FormattingEnabled = true;
			this._cmbVideoNorm.Location = new System.Drawing.Point(6, 22);
			this._cmbVideoNorm.Name = "_cmbVideoNorm";
			this._cmbVideoNorm.Size = new System.Drawing.Size(282, 21);
			this._cmbVideoNorm.TabIndex = 1;
			// 
			// GrabberConfiguration
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.lblVideoNorm);
			this.Controls.Add(this._cmbVideoNorm);
			this.Name = "GrabberConfiguration";
			this.Size = new System.Drawing.Size(294, 50);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private ICImagingControl _icImagingControl;
		private System.Windows.Forms.Label lblVideoNorm;
		private System.Windows.Forms.ComboBox _cmbVideoNorm;
		public event EventHandler<GrabberConfigEventArgs> VideoNormIndexChanged;
	}
}
