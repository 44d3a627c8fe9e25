/*
 * Opens the cameras through the CameraTest singleton and prints whether that worked. Then, for
 * Cam1 and Cam2, it grabs one image, copies its bytes out through the image pointer and prints the
 * grab flag, the size and the mean grey value. Finally it closes the system.
 */
using System;
using System.Runtime.InteropServices;
using HalconDotNet;
using VisionLib;

namespace Example
{
    /// <summary>
    /// Opens the cameras, grabs one frame from each and prints what came, then closes them.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("OpenCameras: " + CameraTest.Instance.OpenCameras());
            foreach (string camera in new[] { CameraTest.Cam1, CameraTest.Cam2 })
            {
                CameraTest.Instance.GrabImge(camera, out bool grabbed, out HObject image);
                HOperatorSet.GetImagePointer1(image, out HTuple pointer, out HTuple type, out HTuple width, out HTuple height);
                // Treats the image as one byte per pixel and ignores the returned type. For
                // example, a 4x3 image holding bytes 10 to 21 averages 15.5.
                byte[] pixels = new byte[width.I * height.I];
                // An empty image has width 0, so the copy from its zero pointer is skipped and the
                // printed mean is 0.
                if (pixels.Length > 0)
                    Marshal.Copy(pointer.IP, pixels, 0, pixels.Length);
                double sum = 0;
                foreach (byte pixel in pixels)
                    sum += pixel;
                Console.WriteLine("{0}: grabbed {1}, width {2}, height {3}, mean grey {4:F1}",
                    camera, grabbed, width.I, height.I, pixels.Length > 0 ? sum / pixels.Length : 0);
            }
            CameraTest.Instance.CloseSystem();
        }
    }
}
