using System;
using System.IO;
using System.Runtime.InteropServices;
using HalconDotNet;
using VisionLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionLib.Tests
{
    /// <summary>
    /// Writes the stand-in cameras' pictures and opens them once for the process.
    /// </summary>
    public class OpenedCameras
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "VisionLibTests" + Guid.NewGuid().ToString("N"));
        public readonly bool Opened;

        public OpenedCameras()
        {
            Directory.CreateDirectory(Folder);
            WritePicture(Folder, CameraTest.Cam1, 4, 3, 10);
            WritePicture(Folder, CameraTest.Cam2, 5, 2, 20);
            Environment.SetEnvironmentVariable("BGAPI2_IMAGES", Folder);
            Opened = CameraTest.Instance.OpenCameras();
        }

        /// <summary>An 8-bit PGM whose pixel i is first + i.</summary>
        public static void WritePicture(string folder, string camera, int width, int height, int first)
        {
            byte[] header = System.Text.Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
            byte[] file = new byte[header.Length + width * height];
            header.CopyTo(file, 0);
            for (int i = 0; i < width * height; i++)
                file[header.Length + i] = (byte)(first + i);
            File.WriteAllBytes(Path.Combine(folder, camera + ".pgm"), file);
        }

        /// <summary>The image's width, height and pixels.</summary>
        public static Tuple<int, int, byte[]> Read(HObject image)
        {
            HOperatorSet.GetImagePointer1(image, out HTuple pointer, out HTuple type, out HTuple width, out HTuple height);
            byte[] pixels = new byte[width.I * height.I];
            if (pixels.Length > 0)
                Marshal.Copy(pointer.IP, pixels, 0, pixels.Length);
            return Tuple.Create(width.I, height.I, pixels);
        }
    }

    public class CameraTests : IClassFixture<OpenedCameras>
    {
        private readonly OpenedCameras cameras;
        private readonly CameraTest camera = CameraTest.Instance;

        public CameraTests(OpenedCameras cameras)
        {
            this.cameras = cameras;
        }

        [Fact]
        public void GrabImgeReturnsEachCamerasPicture()
        {
            Assert.True(cameras.Opened);
            camera.GrabImge(CameraTest.Cam1, out bool grabbed1, out HObject image1, 1000);
            camera.GrabImge(CameraTest.Cam2, out bool grabbed2, out HObject image2, 1000);

            Assert.True(grabbed1);
            Assert.True(grabbed2);
            var picture1 = OpenedCameras.Read(image1);
            var picture2 = OpenedCameras.Read(image2);
            Assert.Equal(Tuple.Create(4, 3), Tuple.Create(picture1.Item1, picture1.Item2));
            Assert.Equal(new byte[] { 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21 }, picture1.Item3);
            Assert.Equal(Tuple.Create(5, 2), Tuple.Create(picture2.Item1, picture2.Item2));
            Assert.Equal(20, picture2.Item3[0]);
        }
    }
}
