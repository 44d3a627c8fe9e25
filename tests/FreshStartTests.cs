/*
 * Runs the tests that need a first OpenCameras, each in a new AppDomain, so the static singletons
 * start out unopened. Each run gets its own folder of 3x2 pictures with pixels from 40. The folder
 * path goes into the domain and the result string comes back out through AppDomain data.
 */
using System;
using System.IO;
using System.Linq;
using BGAPI2;
using BGAPI2.Def;
using HalconDotNet;
using Xunit;

namespace VisionLib.Tests
{
    /// <summary>
    /// Tests that need the cameras opened anew, each in an AppDomain of its own.
    /// </summary>
    public class FreshStartTests
    {
        /// <summary>Runs the callback in a fresh AppDomain on a folder holding the given cameras.</summary>
        private static string RunFresh(CrossAppDomainDelegate callback, params string[] cameras)
        {
            string folder = OpenedCameras.NewFolder();
            foreach (string camera in cameras)
                OpenedCameras.WritePicture(folder, camera, 3, 2, 40);
            // The new domain reuses the current setup, so it loads the same assemblies.
            AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("folder", folder);
                // DoCallBack runs the static callback inside the new domain, which then stores its
                // outcome under "result".
                domain.DoCallBack(callback);
                return (string)domain.GetData("result");
            }
            finally
            {
                // The folder is removed even when the callback throws.
                Directory.Delete(folder, true);
            }
        }

        private static void OpenInThisDomain(out bool opened)
        {
            Environment.SetEnvironmentVariable(Defaults.ImagesVariable, (string)AppDomain.CurrentDomain.GetData("folder"));
            opened = CameraTest.Instance.OpenCameras();
        }

        private static void OpenWithCam2Absent()
        {
            OpenInThisDomain(out bool opened);
            CameraTest.Instance.GrabImge(CameraTest.Cam1, out bool grabbed1, out HObject image, 1000);
            // Only Cam1.pgm exists, so a 300 ms timeout is enough for Cam2. The expected result is
            // "False True False": opening reports false, yet Cam1 still grabs.
            CameraTest.Instance.GrabImge(CameraTest.Cam2, out bool grabbed2, out image, 300);
            CameraTest.Instance.CloseSystem();
            AppDomain.CurrentDomain.SetData("result", opened + " " + grabbed1 + " " + grabbed2);
        }

        [Fact]
        public void OpenCamerasIsFalseWhenACameraIsAbsentAndTheOtherStillGrabs()
        {
            Assert.Equal("False True False", RunFresh(OpenWithCam2Absent, CameraTest.Cam1));
        }

        private static void OpenAndClose()
        {
            OpenInThisDomain(out bool opened);
            CameraTest.Instance.CloseSystem();
            string result = opened.ToString();
            foreach (Device device in OpenedCameras.Devices())
            {
                // After CloseSystem each stream is expected to hold no buffers.
                result += " " + device.DataStreams.Values.First().BufferList.Count;
                // Open throws if the device is still open, so succeeding here shows CloseSystem
                // closed it.
                device.Open();
                device.Close();
            }
            // With trigger mode Off, an open camera would deliver a frame within 100 ms. False
            // after 300 ms shows frames stopped.
            CameraTest.Instance.ClearImageObjList(CameraTest.Cam1);
            CameraTest.Instance.SetTrgModeSource(CameraTest.Cam1, false);
            result += " " + CameraTest.Instance.WaitForImageReady(CameraTest.Cam1, out HObject image, 300);
            AppDomain.CurrentDomain.SetData("result", result);
        }

        [Fact]
        public void CloseSystemRevokesBuffersClosesCamerasAndStopsFrames()
        {
            Assert.Equal("True 0 0 False", RunFresh(OpenAndClose, CameraTest.Cam1, CameraTest.Cam2));
        }

        private static void OpenAThirdCameraAndTriggerIt()
        {
            OpenInThisDomain(out bool opened);
            // Opened after the first two cameras, Cam3 is expected to get camera number 3 and its
            // frames to raise ImageGot with its name.
            BaumerSDK.IniBaumerCameraBySN("Cam3", 0, 0, out int camNum);
            string result = opened + " " + camNum;
            BaumerSDK.ImageGot += (name, image, bmp) => result += " " + name;
            BaumerSDK.SoftTrig("Cam3");
            System.Threading.Thread.Sleep(300);
            CameraTest.Instance.CloseSystem();
            AppDomain.CurrentDomain.SetData("result", result);
        }

        [Fact]
        public void ImageGotIsRaisedForAThirdCamera()
        {
            Assert.Equal("True 3 Cam3", RunFresh(OpenAThirdCameraAndTriggerIt, CameraTest.Cam1, CameraTest.Cam2, "Cam3"));
        }
    }
}
