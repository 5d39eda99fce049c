/*
 * Adjusts the contrast of RGB32 video frames by passing them to native routines in AutoWB.dll. The
 * outer filter takes only RGB32 input, gives output of the same type, and hands each frame to a
 * nested wrapper. Setting Contrast stores the value and rebuilds a native lookup table. Transform
 * then runs the native contrast routine over the frame buffers.
 */
using System.Runtime.InteropServices;
using System.Collections;
using TIS.Imaging;

namespace TWAINClient
{
    class ContrastFilter : FrameFilterImpl
    {
        contrastFilter _filter;
        public ContrastFilter()
        {
            _filter = new contrastFilter();
        }

        public override void GetSupportedInputTypes(ArrayList frameTypes)
        {
            // Only 32-bit RGB input is offered, which the four-bytes-per-pixel stride in Transform
            // depends on.
            frameTypes.Add(new FrameType(MediaSubtypes.RGB32));
        }

        public override bool GetTransformOutputTypes(FrameType inType, ArrayList outTypes)
        {
            // Output keeps the input type, so dest has the same size and pixel layout as src.
            outTypes.Add(inType);
            return true;
        }

        public override bool Transform(IFrame src, IFrame dest)
        {
            _filter.Transform(src, dest);
            return true;
        }

        public bool Enabled
        {
            get { return _filter.Enabled; }
            set { _filter.Enabled = value; }
        }
        public float Contrast
        {
            get { return _filter.Contrast; }
            set { _filter.Contrast = value; }
        }
        class contrastFilter
        {
            /// <summary>
            /// Cached so the getter and Enabled can report it without asking the native side.
            /// </summary>
            float _contrast;

            [DllImport("AutoWB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            extern unsafe static private void ContrastFilter(void* dest, void* src, int width, int height, int stride, int value);
            [DllImport("AutoWB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            extern static private void UpdateContrastLookUpTable(float contrast);
            public contrastFilter()
            {
                // The native table starts out built for a contrast of zero.
                UpdateContrastLookUpTable(0);
            }
            public float Contrast
            {
                get { return _contrast; }
                set
                {
                    _contrast = value;
                    UpdateContrastLookUpTable(_contrast);
                }
            }
            public unsafe void Transform(TIS.Imaging.IFrame src, TIS.Imaging.IFrame dest)
            {
                // Stride is width times 4 bytes per RGB32 pixel, treating rows as unpadded; for
                // example, a width of 640 gives 2560.
                ContrastFilter(dest.Ptr, src.Ptr, src.FrameType.Width, src.FrameType.Height, src.FrameType.Width * 4, 0);
            }
            public bool Enabled
            {
                get
                {
                    // True whenever the contrast is nonzero.
                    return _contrast != 0;
                }
                set { }
            }
        }

    }
}
