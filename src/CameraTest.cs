/*
 * Manages two Baumer cameras named Cam1 and Cam2 through the BaumerSDK facade. OpenCameras
 * initialises the SDK, builds per-camera dictionaries, subscribes to frame events and opens both
 * cameras in triggered mode. Each incoming frame is copied, under that camera's lock, into one of
 * three per-camera queues chosen by IsColumnCam and IsRowCam, and the camera's
 * ManualResetEventSlim is set. GrabImge clears the default queue, fires a software trigger and
 * waits for that signal, while a background thread keeps the default queues from growing past 50
 * frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using HalconDotNet;

using BGAPI2;
using BGAPI2.Def;
using BGAPI2.Events;
using BGAPI2.Exceptions;

namespace VisionLib
{
    /// <summary>
    /// A plain X/Y coordinate pair; the second constructor copies another point's values.
    /// </summary>
    public struct Points
    {
        public double X;
        public double Y;
        public Points(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public Points(Points point)
        {
            this.X = point.X;
            this.Y = point.Y;
        }
    }

    public class CameraTest
    {

        /// <summary>
        /// Creates the shared instance lazily under m_obj, so concurrent first calls receive the
        /// same object.
        /// </summary>
        public static CameraTest Instance
        {
            get
            {
                lock (m_obj)
                {
                    if (MyCamera == null)
                    {
                        MyCamera = new CameraTest();
                    }

                    return MyCamera;
                }
            }
        }

        /// <summary>
        /// Passed as the height and width when opening both cameras.
        /// </summary>
        private static HTuple ImageWidthUnder = 1920;
        private static HTuple ImageHeightUnder = 1182;

        private static object m_obj = new object();
        private static CameraTest MyCamera = null;


        /// <summary>
        /// Counts frames added to the default queues since the last forced collection; the cleanup
        /// thread resets it once it reaches 50.
        /// </summary>
        private int ImageTotalNumber = 0;

        public Dictionary<string, ManualResetEventSlim> ImageReadyDictionary = new Dictionary<string, ManualResetEventSlim>();
        Dictionary<string, object> ImageLockDictionary = new Dictionary<string, object>();
        Dictionary<string, int> ImageCounterDictionary = new Dictionary<string, int>();
        /// <summary>
        /// The default queue feeds GrabImge and GetCurrentImgObj. The row and column queues are
        /// filled only while IsRowCam or IsColumnCam is set, and this class never reads them.
        /// </summary>
        Dictionary<string, Queue<HObject>> ImageObjectQueueDictionary = new Dictionary<string, Queue<HObject>>();
        public Dictionary<string, Queue<HObject>> RowImageObjectQueueDictionary = new Dictionary<string, Queue<HObject>>();
        public Dictionary<string, Queue<HObject>> ColumnImageObjectQueueDictionary = new Dictionary<string, Queue<HObject>>();

        /// <summary>
        /// When both flags are set, IsColumnCam wins; when both are false, frames go to the default
        /// queue.
        /// </summary>
        public bool IsRowCam = false;
        public bool IsColumnCam = false;

        public int img1Count = 0;
        public int img2Count = 0;

        /// <summary>
        /// These names are matched against the cameras' display names when opening, and they are
        /// the keys of every dictionary.
        /// </summary>
        public const string Cam1 = "Cam1";
        public const string Cam2 = "Cam2";

        /// <summary>
        /// Returns false if any stage throws or a camera is absent. The shutter arguments are overwritten with each
        /// camera's current exposure, so the parameters passed in have no effect.
        /// </summary>
        public bool OpenCameras(double Cam1shutter = 3000, double Cam2shutter = 3000, double Cam3shutter = 3000, double Cam4shutter = 3000)
        {
            bool ReturnBool = true;

            #region 相机系统初始化

            try
            {
                BaumerSDK.IniBaumerSys();
            }
            catch (Exception ex)
            {
                ReturnBool = false;
            }
            // InitVariant adds its keys with Add, so a second OpenCameras on the same instance
            // throws here, outside any try.
            InitVariant();
            // Subscribed before the cameras are opened, so frames delivered once acquisition
            // starts are already queued.
            BaumerSDK.ImageGot += BaumerSDK_ImageGot;
            int CamNum;
            #endregion
            #region 下视觉
            try
            {
                BaumerSDK.IniBaumerCameraBySN(Cam1, Convert.ToInt64(ImageHeightUnder.D), Convert.ToInt64(ImageWidthUnder.D), out CamNum);
                // CamNum stays 0 when no camera has this name.
                if (CamNum == 0) ReturnBool = false;

            }
            catch (Exception ex)
            {
                ReturnBool = false;
            }

            try
            {
                BaumerSDK.IniBaumerCameraBySN(Cam2,
                    Convert.ToInt64(ImageHeightUnder.D), Convert.ToInt64(ImageWidthUnder.D), out CamNum);
                if (CamNum == 0) ReturnBool = false;

            }
            catch (Exception ex)
            {
                ReturnBool = false;
            }

            try
            {
                GetShutter(Cam1, out Cam1shutter);
                GetShutter(Cam2, out Cam2shutter);
                SetShutter(Cam1, Convert.ToInt32(Cam1shutter));
                SetShutter(Cam2, Convert.ToInt32(Cam2shutter));
                SetGain(Cam1, 1);
                SetGain(Cam2, 1);

                SetTrgModeSource(Cam1, true, "All");
                SetTrgModeSource(Cam2, true, "All");
            }
            catch (Exception ex)
            {
                ReturnBool = false;
            }
            #endregion
            return ReturnBool;
        }

        private void InitVariant()
        {
            ImageReadyDictionary.Add(Cam1, new ManualResetEventSlim(false));
            ImageReadyDictionary.Add(Cam2, new ManualResetEventSlim(false));
            ImageLockDictionary.Add(Cam1, new object());
            ImageLockDictionary.Add(Cam2, new object());

            ImageCounterDictionary.Add(Cam1, 0);
            ImageCounterDictionary.Add(Cam2, 0);

            ImageObjectQueueDictionary.Add(Cam1, new Queue<HObject>());
            ImageObjectQueueDictionary.Add(Cam2, new Queue<HObject>());

            RowImageObjectQueueDictionary.Add(Cam1, new Queue<HObject>());
            RowImageObjectQueueDictionary.Add(Cam2, new Queue<HObject>());
            ColumnImageObjectQueueDictionary.Add(Cam1, new Queue<HObject>());
            ColumnImageObjectQueueDictionary.Add(Cam2, new Queue<HObject>());
            // Runs every 500 ms at lowest priority, as a background thread so it does not keep the
            // process alive. A default queue holding more than 50 frames is cleared under its
            // lock. Cleared frames are not disposed here; their release is left to the garbage
            // collection forced after every 50 queued frames. Row and column queues are never
            // trimmed.
            Thread th = new Thread(obj =>
            {
                while (true)
                {
                    if (ImageTotalNumber >= 50)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        ImageTotalNumber = 0;
                    }
                    if (ImageObjectQueueDictionary[Cam1].Count > 50)
                    {
                        lock (ImageLockDictionary[Cam1])
                            ImageObjectQueueDictionary[Cam1].Clear();
                    }
                    if (ImageObjectQueueDictionary[Cam2].Count > 50)
                    {
                        lock (ImageLockDictionary[Cam2])
                            ImageObjectQueueDictionary[Cam2].Clear();
                    }


                    Thread.Sleep(500);
                }
            });
            th.IsBackground = true;
            th.Priority = ThreadPriority.Lowest;
            th.Start();

        }

        private void BaumerSDK_ImageGot(string CameraName, HObject img, Bitmap bmp)
        {
            // Frames of other cameras opened through BaumerSDK are not queued here.
            if (!ImageLockDictionary.ContainsKey(CameraName))
                return;
            lock (ImageLockDictionary[CameraName])
            {
                try
                {
                    HObject currImg;
                    // The SDK disposes img once this handler returns, so the queue keeps its own
                    // copy.
                    HOperatorSet.CopyImage(img, out currImg);
                    if (this.IsColumnCam)
                    {
                        ColumnImageObjectQueueDictionary[CameraName].Enqueue(currImg);
                    }
                    else if (IsRowCam)
                    {
                        RowImageObjectQueueDictionary[CameraName].Enqueue(currImg);
                    }
                    else
                    {
                        ImageObjectQueueDictionary[CameraName].Enqueue(currImg);
                        // Only frames in the default queue count toward the forced collection.
                        ImageTotalNumber++;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("图片采集回调函数异常：" + ex.Message.ToString());
                }

                // Set under the lock, so ClearImageObjList drops a frame and its signal together.
                ImageReadyDictionary[CameraName].Set();
            }
        }
        
        public void GrabImge(string CamName, out bool IsTrue, out HObject Img, int TimeOut = 2000)
        {
            // Clearing first makes sure the frame returned was produced after this trigger, not an
            // older queued one. If IsRowCam or IsColumnCam is set, the frame lands in another
            // queue; the signal still fires, but IsTrue comes back false.
            ClearImageObjList(CamName);
            SoftTrigger(CamName);
            IsTrue= WaitForImageReady(CamName, out Img, TimeOut);
        }

        /// <summary>
        /// Disposes and removes every frame in the default queue and resets the signal; an unknown
        /// name does nothing.
        /// </summary>
        public void ClearImageObjList(string ccdName)
        {
            if (!ImageReadyDictionary.ContainsKey(ccdName))
                return;

            lock (ImageLockDictionary[ccdName])
            {
                foreach (HObject img in ImageObjectQueueDictionary[ccdName])
                {
                    if (img != null)
                        img.Dispose();
                }

                ImageObjectQueueDictionary[ccdName].Clear();
                ImageReadyDictionary[ccdName].Reset();
            }
        }


        /// <summary>
        /// img is an empty object when the wait times out or no frame is queued. The signal stays
        /// set after a successful wait, so repeated calls without ClearImageObjList return at once,
        /// taking the next queued frame or returning false when none is left. An unknown name
        /// throws KeyNotFoundException.
        /// </summary>
        public bool WaitForImageReady(string ccdName, out HObject img, int milliSecond = 2000)
        {
            bool IsTrue = false;
            HOperatorSet.GenEmptyObj(out img);
            if (ImageReadyDictionary[ccdName].Wait(milliSecond))
            {
                IsTrue = GetCurrentImgObj(ccdName, out img);
            }
            return IsTrue;
        }

        /// <summary>
        /// Takes the oldest queued frame first, and the caller owns the returned copy.
        /// </summary>
        public bool GetCurrentImgObj(string CamName, out HObject currImg)
        {
            bool IsTrue = false;
            HOperatorSet.GenEmptyObj(out currImg);
            lock (ImageLockDictionary[CamName])
            {
                if (ImageObjectQueueDictionary[CamName].Count > 0)
                {
                    // Returns a copy and disposes the dequeued original.
                    HObject queuedImg = ImageObjectQueueDictionary[CamName].Dequeue();
                    HOperatorSet.CopyImage(queuedImg, out currImg);
                    queuedImg.Dispose();
                    IsTrue = true;
                }
            }
            return IsTrue;
        }

        public void SetShutter(string CamName, int shutter)
        {
            BaumerSDK.SetShutter(CamName, shutter);
        }

        public void GetShutter(string CamName, out double shutter)
        {
            shutter = BaumerSDK.GetShutter(CamName);

        }

        public void SetGain(string CamName, double GainValue)
        {
            try
            {
                BaumerSDK.SetGain(CamName, GainValue);
            }
            catch (Exception e)
            {
                MessageBox.Show("设置增益异常：" + e.Message.ToString());
            }
        }

        public void SetTrgModeSource(string CamName, bool IsTrig, string TriggerSource = "All")
        {

            try
            {
                BaumerSDK.SetTrigMode(CamName, IsTrig, TriggerSource);

            }
            catch (Exception e)
            {
                MessageBox.Show("设置触发模式异常：" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Failures are swallowed at this layer as well, so a trigger that did not fire appears
        /// only as a timeout in WaitForImageReady.
        /// </summary>
        public void SoftTrigger(string CamName)
        {
            try
            {
                BaumerSDK.SoftTrig(CamName);
            }
            catch (Exception e)
            {

            }
        }


        /// <summary>
        /// Any exception from the teardown is discarded.
        /// </summary>
        public void CloseSystem()
        {
            try
            {
                BaumerSDK.Close();
            }
            catch (Exception e)
            {
            }
        }


    }
}
