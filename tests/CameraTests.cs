/*
 * A shared fixture writes two PGM pictures into a new temporary folder, points BGAPI2_IMAGES at it
 * and opens the cameras once through CameraTest.Instance. The tests then drive CameraTest and
 * BaumerSDK and check the results, either through grabbed images or by reading the stub devices'
 * nodes directly. Parallel runs are disabled because every test shares the singleton, the open
 * devices and the process environment. Any test that changes a setting restores it in finally, so
 * the next test again starts from trigger On, source All, gain 1 and exposure 5000.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BGAPI2;
using BGAPI2.Def;
using HalconDotNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionLib.Tests
{
    /// <summary>
    /// Writes the stand-in cameras' pictures into a folder of its own and opens the cameras once
    /// for the process.
    /// </summary>
    public class OpenedCameras : IDisposable
    {
        /// <summary>
        /// A new folder per fixture, so the stub finds only the pictures written here as cameras.
        /// </summary>
        public readonly string Folder = NewFolder();
        public readonly bool Opened;

        public OpenedCameras()
        {
            // Cam1 is 4x3 with pixels 10 to 21 and Cam2 is 5x2 with pixels 20 to 29. The distinct
            // sizes and first pixels let Describe tell the frames apart, as "4x3: 10" versus "5x2:
            // 20".
            WritePicture(Folder, CameraTest.Cam1, 4, 3, 10);
            WritePicture(Folder, CameraTest.Cam2, 5, 2, 20);
            // Set before OpenCameras, because the stub finds its cameras only through this
            // variable.
            Environment.SetEnvironmentVariable(Defaults.ImagesVariable, Folder);
            Opened = CameraTest.Instance.OpenCameras();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "VisionLibTests" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>An 8-bit PGM whose pixel i is first + i.</summary>
        public static void WritePicture(string folder, string camera, int width, int height, int first)
        {
            // For 4x3 this gives "P5\n4 3\n255\n". The single newline after 255 is the one
            // whitespace byte the stub's parser skips before the pixels.
            byte[] header = System.Text.Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
            byte[] file = new byte[header.Length + width * height];
            header.CopyTo(file, 0);
            for (int i = 0; i < width * height; i++)
                file[header.Length + i] = (byte)(first + i);
            File.WriteAllBytes(Path.Combine(folder, camera + ".pgm"), file);
        }

        /// <summary>The image as "width x height: first pixel", or "empty".</summary>
        public static string Describe(HObject image)
        {
            HOperatorSet.GetImagePointer1(image, out HTuple pointer, out HTuple type, out HTuple width, out HTuple height);
            // A width of 0 marks an image with no pixels. Only the first byte is read, which is
            // enough to tell which picture the frame shows.
            return width.I == 0 ? "empty" : width.I + "x" + height.I + ": " + Marshal.ReadByte(pointer.IP);
        }

        /// <summary>The stand-in cameras themselves, to see what they were set to.</summary>
        public static IEnumerable<Device> Devices()
        {
            // The stub has one system and one interface, so the first of each holds every camera.
            return SystemList.Instance.Values.First().Interfaces.Values.First().Devices.Values;
        }

        public static Node CameraNode(string camera, string node)
        {
            // First throws if no camera has this name, and the indexer throws if the node is
            // missing.
            return Devices().First(device => device.DisplayName == camera).RemoteNodeList[node];
        }
    }

    public class CameraTests : IClassFixture<OpenedCameras>
    {
        private const string Cam1 = CameraTest.Cam1;
        private const string Cam2 = CameraTest.Cam2;
        private readonly OpenedCameras cameras;
        private readonly CameraTest camera = CameraTest.Instance;

        public CameraTests(OpenedCameras cameras)
        {
            this.cameras = cameras;
        }

        /// <summary>
        /// Gives, for example, "True 4x3: 10" after a good grab or "False empty" after a timeout.
        /// </summary>
        private string Grab(string name, int timeOut = 1000)
        {
            camera.GrabImge(name, out bool grabbed, out HObject image, timeOut);
            return grabbed + " " + OpenedCameras.Describe(image);
        }

        [Fact]
        public void OpenCamerasSetsTriggerOnSourceAllAndGainOneAndKeepsExposure()
        {
            Assert.True(cameras.Opened);
            foreach (string name in new[] { Cam1, Cam2 })
            {
                Assert.Equal("On", OpenedCameras.CameraNode(name, "TriggerMode").Value);
                Assert.Equal("All", OpenedCameras.CameraNode(name, "TriggerSource").Value);
                Assert.Equal(1.0, OpenedCameras.CameraNode(name, "Gain").Value);
                Assert.Equal(Defaults.ExposureTime, OpenedCameras.CameraNode(name, "ExposureTime").Value);
            }
            // With no Cam3.pgm in the folder, the test expects the result 1 and camera number 0.
            Assert.Equal(1, BaumerSDK.IniBaumerCameraBySN("Cam3", 0, 0, out int camNum));
            Assert.Equal(0, camNum);
        }

        [Fact]
        public void GrabImgeReturnsWhatTheCameraSeesNow()
        {
            Assert.Equal("True 4x3: 10", Grab(Cam1));
            Assert.Equal("True 5x2: 20", Grab(Cam2));
            try
            {
                // The stub reads the file anew for each frame. Expecting "2x2: 90" checks that
                // GrabImge returns a frame taken now, not one queued earlier, and finally restores
                // the original picture.
                OpenedCameras.WritePicture(cameras.Folder, Cam1, 2, 2, 90);
                Assert.Equal("True 2x2: 90", Grab(Cam1));
            }
            finally
            {
                OpenedCameras.WritePicture(cameras.Folder, Cam1, 4, 3, 10);
            }
        }

        [Fact]
        public void GrabImgeTimesOutEmptyWhenTheTriggerSourceIsNotSoftware()
        {
            try
            {
                // The stub's Trigger releases a frame only for source Software or All, so no frame
                // comes. The short 300 ms timeout keeps the test quick.
                camera.SetTrgModeSource(Cam1, true, "Line0");
                Assert.Equal("False empty", Grab(Cam1, 300));
            }
            finally
            {
                camera.SetTrgModeSource(Cam1, true, "All");
            }
        }

        [Fact]
        public void FramesComeWithoutTriggerWhenTriggerModeIsOff()
        {
            // Emptying the queue first means the false result proves no earlier frame is left.
            camera.ClearImageObjList(Cam2);
            Assert.False(camera.GetCurrentImgObj(Cam2, out HObject none));
            try
            {
                // With trigger mode Off, the stub thread takes a frame every 100 ms, so an image
                // arrives within 1000 ms without any trigger.
                camera.SetTrgModeSource(Cam2, false);
                Assert.True(camera.WaitForImageReady(Cam2, out HObject image, 1000));
                Assert.Equal("5x2: 20", OpenedCameras.Describe(image));
            }
            finally
            {
                camera.SetTrgModeSource(Cam2, true, "All");
                // Gives a free-run frame taken just before the switch time to land during this
                // test rather than in the next one.
                Thread.Sleep(300);
            }
        }

        [Fact]
        public void RowAndColumnFlagsRouteFramesToTheirQueuesAndColumnWins()
        {
            try
            {
                // The test expects a grab with IsRowCam set to return false and put the frame in
                // the row queue.
                camera.IsRowCam = true;
                Assert.StartsWith("False", Grab(Cam1));
                Assert.Single(camera.RowImageObjectQueueDictionary[Cam1]);
                camera.IsColumnCam = true;
                // With both flags set, the frame is expected in the column queue while the row
                // queue still holds one, so column takes precedence.
                Assert.StartsWith("False", Grab(Cam1));
                Assert.Single(camera.ColumnImageObjectQueueDictionary[Cam1]);
                Assert.Single(camera.RowImageObjectQueueDictionary[Cam1]);
            }
            finally
            {
                camera.IsRowCam = camera.IsColumnCam = false;
                camera.RowImageObjectQueueDictionary[Cam1].Clear();
                camera.ColumnImageObjectQueueDictionary[Cam1].Clear();
            }
        }

        [Fact]
        public void ExposureIsWrittenAndReadBackButAChangeOfOneIsSkipped()
        {
            try
            {
                camera.SetShutter(Cam1, 7000);
                camera.GetShutter(Cam1, out double shutter);
                Assert.Equal(7000, shutter);
                // The test expects a change of exactly one from the current 7000 to leave the
                // exposure unchanged.
                BaumerSDK.SetShutter(Cam1, 7001);
                Assert.Equal(7000, BaumerSDK.GetShutter(Cam1));
            }
            finally
            {
                // Restores 5000, the default exposure that the first test checks.
                camera.SetShutter(Cam1, 5000);
            }
        }

        [Fact]
        public void SetGainSetsTheCamerasGain()
        {
            try
            {
                camera.SetGain(Cam2, 2.5);
                Assert.Equal(2.5, OpenedCameras.CameraNode(Cam2, "Gain").Value);
            }
            finally
            {
                camera.SetGain(Cam2, 1);
            }
        }

        [Fact]
        public void TrigModeTurnsTriggerOffAndOnWithSourceAll()
        {
            try
            {
                // Called without a source, SetTrigMode is expected to select Software. TrigMode
                // then switches the mode and, when turning it On, the source back to All.
                BaumerSDK.SetTrigMode(Cam1, true);
                Assert.Equal("Software", OpenedCameras.CameraNode(Cam1, "TriggerSource").Value);
                BaumerSDK.TrigMode(Cam1, false);
                Assert.Equal("Off", OpenedCameras.CameraNode(Cam1, "TriggerMode").Value);
                BaumerSDK.TrigMode(Cam1, true);
                Assert.Equal("On", OpenedCameras.CameraNode(Cam1, "TriggerMode").Value);
                Assert.Equal("All", OpenedCameras.CameraNode(Cam1, "TriggerSource").Value);
            }
            finally
            {
                camera.SetTrgModeSource(Cam1, true, "All");
                // Trigger mode was Off for a moment, so free-run frames may still arrive. The wait
                // lets them land, and the clear removes them before later tests.
                Thread.Sleep(300);
                camera.ClearImageObjList(Cam1);
            }
        }

        [Fact]
        public void SoftTrigTakesOneFrame()
        {
            // One trigger after an empty queue should yield exactly one frame. The second call
            // being false shows that each frame is expected to be handed out once.
            camera.ClearImageObjList(Cam2);
            BaumerSDK.SoftTrig(Cam2);
            Thread.Sleep(300);
            Assert.True(camera.GetCurrentImgObj(Cam2, out HObject image));
            Assert.False(camera.GetCurrentImgObj(Cam2, out image));
        }

        [Fact]
        public void SetCameraOutPutSetsTheUserOutputValue()
        {
            BaumerSDK.SetCameraOutPut(Cam1, true);
            Assert.Equal(true, OpenedCameras.CameraNode(Cam1, "UserOutputValue").Value);
            BaumerSDK.SetCameraOutPut(Cam1, false);
            Assert.Equal(false, OpenedCameras.CameraNode(Cam1, "UserOutputValue").Value);
        }

        [Fact]
        public void ImageGotIsRaisedOnceAFrameWithTheCamerasName()
        {
            var frames = new List<string>();
            // The handler may run on a thread other than the test's, hence the lock.
            BaumerSDK.bSdkImageGot handler = (name, image, bmp) =>
            {
                lock (frames) frames.Add(name + " " + OpenedCameras.Describe(image));
            };
            BaumerSDK.ImageGot += handler;
            try
            {
                camera.SoftTrigger(Cam2);
                Thread.Sleep(300);
            }
            finally
            {
                BaumerSDK.ImageGot -= handler;
            }
            // One trigger is expected to raise exactly one event, carrying Cam2's name and its 5x2
            // picture.
            Assert.Equal(new[] { "Cam2 5x2: 20" }, frames);
        }
    }
}
