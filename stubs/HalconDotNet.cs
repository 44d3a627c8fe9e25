// Stand-in for HALCON's .NET interface (HalconDotNet): the commercial image library and its native
// runtime can't be had here. It holds 8-bit single-channel images in unmanaged memory and offers
// only the members VisionLib, its example and its tests call.
using System;
using System.Runtime.InteropServices;

namespace HalconDotNet
{
    /// <summary>
    /// An 8-bit image, or an empty object. Dispose or finalization releases the pixels.
    /// </summary>
    public class HObject : IDisposable
    {
        internal IntPtr Pixels;
        internal int Width;
        internal int Height;

        public HObject()
        {
        }

        internal HObject(IntPtr source, int width, int height)
        {
            if (source == IntPtr.Zero)
                return;
            byte[] copy = new byte[width * height];
            Marshal.Copy(source, copy, 0, copy.Length);
            Pixels = Marshal.AllocHGlobal(copy.Length);
            Marshal.Copy(copy, 0, Pixels, copy.Length);
            Width = width;
            Height = height;
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        ~HObject()
        {
            Release();
        }

        private void Release()
        {
            if (Pixels != IntPtr.Zero)
                Marshal.FreeHGlobal(Pixels);
            Pixels = IntPtr.Zero;
            Width = Height = 0;
        }
    }

    /// <summary>
    /// A single control value: an int, double, string or pointer.
    /// </summary>
    public class HTuple
    {
        private readonly object value;

        public HTuple(int value) { this.value = value; }

        public HTuple(double value) { this.value = value; }

        public HTuple(string value) { this.value = value; }

        public HTuple(IntPtr value) { this.value = value; }

        public static implicit operator HTuple(int value) => new HTuple(value);

        public double D => Convert.ToDouble(value);

        public int I => Convert.ToInt32(value);

        public IntPtr IP => (IntPtr)value;
    }

    public static class HOperatorSet
    {
        public static void GenEmptyObj(out HObject emptyObject)
        {
            emptyObject = new HObject();
        }

        /// <summary>
        /// Copies width x height bytes (type "byte") from pixelPointer into a new image.
        /// </summary>
        public static void GenImage1(out HObject image, HTuple type, HTuple width, HTuple height, HTuple pixelPointer)
        {
            image = new HObject(pixelPointer.IP, width.I, height.I);
        }

        public static void CopyImage(HObject image, out HObject imageCopied)
        {
            imageCopied = new HObject(image.Pixels, image.Width, image.Height);
        }

        public static void GetImagePointer1(HObject image, out HTuple pointer, out HTuple type, out HTuple width, out HTuple height)
        {
            pointer = new HTuple(image.Pixels);
            type = new HTuple("byte");
            width = image.Width;
            height = image.Height;
        }
    }
}
