/*
 * Supplies grabbed images to the CGrabServer base from whatever ImageBuffer is assigned. grab
 * takes the buffer's bitmap, rotates and flips it by Angle, VFlip and HFlip, crops it to
 * PixelRegion when CropRectangle is not the whole frame, and stores the result in m_bmpImage.
 * Closing, the settings dialog and live display are only raised as events, so the handling code
 * does that work. ImageBuffer and the transform properties must be set before grab is called.
 */
using System;
using System.Drawing;

using GrabServer;

using TIS.Imaging;
using Util;
using System.Windows.Forms;
using FootSwitch;


namespace TWAINClient
{
    public class ImageServer : CGrabServer
    {
        public RectangleF CropRectangle { get; set; }
        public Rectangle PixelRegion { get; set; }
        public bool HFlip { get; set; }
        public bool VFlip { get; set; }
        public int Angle { get; set; }

        public ImageBuffer ImageBuffer;

        public event EventHandler CloseServer;
        public event EventHandler ShowDeviceSettings;
        public event EventHandler StartLiveDisplay;
        public override void closeServer()
        {
            if (this.CloseServer != null)
            {
                this.CloseServer(this, EventArgs.Empty);
            }
        }
        public override bool doSettingDialog()
        {
            if (this.ShowDeviceSettings != null)
            {
                this.ShowDeviceSettings(this, EventArgs.Empty);
            }

            // Returns true even when no handler is attached.
            return true;
        }
        /// <summary>
        /// Takes ownership of source and disposes it; callers must use only the returned bitmap,
        /// which is null when the crop fails.
        /// </summary>
        Bitmap CropRotateImage(Bitmap source)
        {
            Bitmap result = ImageUtil.TransformBitmap(source, Angle, VFlip, HFlip);
            source.Dispose();

            RectangleF cropRectangle = CropRectangle;
            // CropRectangle is tested as a fraction of the frame: X=0, Y=0, Width=1, Height=1
            // skips cropping, while X=0.1 or Width=0.5 crops. The crop itself uses PixelRegion, so
            // both must describe the same area.
            if (cropRectangle.X > 0 || cropRectangle.Y > 0 ||  cropRectangle.Width < 1 || cropRectangle.Height < 1)
            {
                try
                {
                    Bitmap target = ImageUtil.CropImage(result, this.PixelRegion);
                    result.Dispose();
                    result = target;
                }
                catch (Exception ex) { Console.WriteLine(ex.ToString()); result.Dispose(); result = null; }
            }

            return result;
        }
        public override bool getSettingData(out string data)
        {
            data = "";
            return true;
        }

        public override bool grab()
        {
            // Reports success only once an ImageBuffer has been assigned and its crop succeeds.
            if (this.ImageBuffer == null)
            {
                return false;
            }

            // The bitmap taken from the buffer here is disposed inside CropRotateImage.
            m_bmpImage = CropRotateImage(this.ImageBuffer.Bitmap);
            return m_bmpImage != null;
        }

        public override eSettingError setSettingData(string data)
        {
            m_bDigPresent = true;
            // Ignores data and always returns the enum's zero value.
            return default(eSettingError);
        }

        public override void startDisplay()
        {
            if (this.StartLiveDisplay != null)
            {
                this.StartLiveDisplay(this, EventArgs.Empty);
            }
        }
    }
}
