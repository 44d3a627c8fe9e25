/*
 * Drives Baumer cameras through the BGAPI2 SDK and hands out each complete frame as a HALCON
 * image. The static BaumerSDK facade forwards every call to one shared bmSdk instance and relays
 * its ImageGot event. IniBaumerSys must run first: it opens the systems and interfaces and records
 * the interfaces that list devices. IniBaumerCameraBySN then picks a device from those lists by
 * display name, gives it the next slot in the per-camera arrays and starts streaming. Later
 * setters find the camera again by that name, frames arrive as NewBufferEvent callbacks on SDK
 * threads, and Close tears everything down in stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using HalconDotNet;



using BGAPI2.Def;

using BGAPI2;
using BGAPI2.Events;
using BGAPI2.Exceptions;



namespace VisionLib
{
    /// <summary>
    /// Static entry point whose state all lives in the single bSdk instance, so every camera in the
    /// process shares one slot table.
    /// </summary>
    public class BaumerSDK
    {
        static bmSdk bSdk = new bmSdk();

        
        public delegate void bSdkImageGot( string CameraName, HObject img, Bitmap bmp);

        /// <summary>
        /// Raised once per complete frame on the SDK's event handler thread. The HObject is
        /// disposed as soon as the handlers return, so a handler that keeps the frame must copy it.
        /// </summary>
        public static event bSdkImageGot ImageGot;

        public static int IniBaumerSys()
        {
            // Each call attaches another forwarder to the shared instance, so call this only once.
            // It must also run before any camera is opened, because the frame handlers invoke
            // bmSdk.ImageGot directly and need a subscriber.
            bSdk.ImageGot += (str, Hobj, Bmp) =>
            {
                ImageGot?.Invoke(str, Hobj, Bmp);
            };

            // Returns 0, or 1 when the system or interface scan failed.
            return bSdk.IniBaumerSys();
        }

        public static int IniBaumerCameraBySN(string SN, Int64 Height, Int64 Width, out int CamNum)
        {

            // Returns 1 in every case. Success shows in CamNum, which becomes the number of
            // cameras opened so far (1 after the first, 2 after the second), or stays 0 when no
            // listed device has display name SN.
            return bSdk.IniBaumerCameraBySN(SN, Height, Width, out CamNum);
        }

        public static void SetShutter(string CamName, int shutter)
        {

            double Exposure = bSdk.GetShutter(CamName);
            // Writes only when the requested exposure differs from the current one by more than 1.
            // For example, current 2999.6 and requested 3000 give 0.4 and no write, while
            // requested 3002 gives 2.4 and a write. An unknown camera reads as 0, so the write is
            // attempted and simply finds no slot.
            if (Math.Abs(Exposure - shutter) > 1)
            {
                bSdk.SetShutter(CamName, shutter);
            }

        }

        public static void SetGain(string CamName, double GainValue)
        {
            bSdk.SetGain(CamName, GainValue);
        }

        public static double GetShutter(string CamName)
        {
            return bSdk.GetShutter(CamName);
        }

        public static void TrigMode(string CamName, bool IsTrig)
        {
            bSdk.TrigMode(CamName, IsTrig);
        }

        public static void SoftTrig(string CamName)
        {
            bSdk.SoftTrig(CamName);
        }
        /// <summary>
        /// The default source here is "Software", and this call always passes it on, so
        /// bmSdk.SetTrigMode's own default of "All" never applies through the facade.
        /// </summary>
        public static void SetTrigMode(string CamName, bool IsTrig, string TriggerSource = "Software")
        {
            bSdk.SetTrigMode(CamName, IsTrig, TriggerSource);
        }

        public static void SetCameraOutPut(string CamName, bool Level)
        {
            bSdk.SetCameraOutPut(CamName, Level);
        }

        public static void Close()
        {
            bSdk.Close();
        }

    }

    /// <summary>
    /// Keeps SDK objects in fixed arrays of INTERFACE_COUNT entries with two separate indexings.
    /// deviceList and sInterfaceID are indexed by interface, counted by devicelistcount. mDevice,
    /// CameraName and the stream, buffer and palette arrays are indexed by camera slot, counted by
    /// CamNo. A slot is found again only by comparing trimmed names against CameraName.
    /// </summary>
    class bmSdk : ICameraSDK
    {
        public delegate void ImageGotDele( string CameraName, HalconDotNet.HObject img, Bitmap bmp);
        public event ImageGotDele ImageGot;

        private BGAPI2.SystemList systemList = null;
        private BGAPI2.System mSystem = null;
        private string sSystemID = "";
        private BGAPI2.InterfaceList interfaceList = null;
        private BGAPI2.Interface mInterface = null;
        protected const int INTERFACE_COUNT = 8;
        protected string[] sInterfaceID = new string[INTERFACE_COUNT];
        protected BGAPI2.DeviceList[] deviceList = new BGAPI2.DeviceList[INTERFACE_COUNT];

        protected BGAPI2.Device[] mDevice = new BGAPI2.Device[INTERFACE_COUNT];
        /// <summary>
        /// Pre-filled with empty strings so the lookups can Trim every entry, including slots never
        /// opened; callers must therefore pass a non-empty camera name.
        /// </summary>
        protected string[] sDeviceID = new string[] { "", "", "", "", "", "", "", "" };
        protected string[] CameraName = new string[] { "", "", "", "", "", "", "", "" };
        /// <summary>
        /// Number of cameras opened, which is also the slot the next opened camera takes.
        /// </summary>
        protected int CamNo = 0;

        protected BGAPI2.DataStreamList[] datastreamList = new BGAPI2.DataStreamList[INTERFACE_COUNT];
        protected BGAPI2.DataStream[] mDataStream = new BGAPI2.DataStream[INTERFACE_COUNT];
        protected string[] sDataStreamID = new string[INTERFACE_COUNT];

        protected BGAPI2.BufferList[] bufferList = new BGAPI2.BufferList[INTERFACE_COUNT];
        protected BGAPI2.Buffer[] mBuffer = new BGAPI2.Buffer[INTERFACE_COUNT];

        protected ColorPalette[] m_GrayPal = new ColorPalette[INTERFACE_COUNT];
        protected int devicelistcount = 0;
        /// <summary>
        /// A field that is never reset, so once any scan has failed, IniBaumerSys keeps returning 1
        /// on later calls.
        /// </summary>
        private int returnCode = 0;
        private bool bIsSysIni = false;
        protected bool IsCapCtrl = true;

        public int IniBaumerSys()
        {

            try
            {
                systemList = BGAPI2.SystemList.Instance;
                systemList.Refresh();
            }
            catch (BGAPI2.Exceptions.IException ex)
            {
                // Keeps the first failure code. Since 1 is the only code ever assigned, the result
                // is always 0 or 1, and the walk below still runs over whatever the singleton list
                // holds.
                returnCode = returnCode == 0 ? 1 : returnCode;
            }


            //SystemID
            try
            {
                foreach (KeyValuePair<string, BGAPI2.System> pair in BGAPI2.SystemList.Instance)
                {
                    try
                    {
                        // When several systems open, the key of the last one is what remains in
                        // sSystemID.
                        pair.Value.Open();
                        sSystemID = pair.Key;

                        try
                        {
                            //interface
                            interfaceList = pair.Value.Interfaces;
                            interfaceList.Refresh(100);
                        }
                        catch (BGAPI2.Exceptions.IException ex)
                        {
                            returnCode = returnCode == 0 ? 1 : returnCode;
                        }

                        try
                        {
                            //InterfaceID
                            foreach (KeyValuePair<string, BGAPI2.Interface> pair2 in interfaceList)
                            {
                                try
                                {
                                    pair2.Value.Open();

                                    // devicelistcount is the next free interface slot. It advances
                                    // only once the device list proves non-empty, so an interface
                                    // without devices is closed and its slot is reused by the next
                                    // interface.
                                    deviceList[devicelistcount] = pair2.Value.Devices;

                                    deviceList[devicelistcount].Refresh(100);

                                    if (deviceList[devicelistcount].Count == 0)
                                    {
                                        pair2.Value.Close();
                                        continue;
                                    }

                                    //InterfaceID
                                    sInterfaceID[devicelistcount] = pair2.Key;


                                    if (pair2.Value.TLType == "GEV")
                                    {
                                        Int64 ip = Convert.ToInt64(pair2.Value.NodeList.GetNode("GevInterfaceSubnetIPAddress").Value);
                                        Int64 mask = Convert.ToInt64(pair2.Value.NodeList.GetNode("GevInterfaceSubnetMask").Value);
                                    }

                                    devicelistcount++;
                                }
                                catch (BGAPI2.Exceptions.ResourceInUseException ex)
                                {
                                    // Only ResourceInUseException is caught per interface, and the
                                    // loop then moves on to the next one. Any other SDK exception
                                    // leaves the interface loop for the outer catch, skipping this
                                    // system's remaining interfaces.
                                    returnCode = returnCode == 0 ? 1 : returnCode;
                                }

                            }
                        }
                        catch (BGAPI2.Exceptions.IException ex)
                        {
                            returnCode = returnCode == 0 ? 1 : returnCode;
                        }

                    }
                    catch (BGAPI2.Exceptions.IException ex)
                    {
                        returnCode = returnCode == 0 ? 1 : returnCode;
                    }
                }


            }
            catch (BGAPI2.Exceptions.IException ex)
            {
                returnCode = returnCode == 0 ? 1 : returnCode;
            }



            return returnCode;
        }


        /// <summary>
        /// Opens the first listed device whose trimmed display name equals SN (SN itself is not
        /// trimmed) and gives it slot CamNo. The device is left streaming with TriggerMode On, so
        /// frames come only on triggers. If no device matches, nothing changes and CamNum stays 0.
        /// </summary>
        public int IniBaumerCameraBySN(string SN, Int64 Height, Int64 Width, out int CamNum)
        {
            CamNum = 0;
            bool found = false;
            // Walks only the slots IniBaumerSys filled.
            for (int i = 0; i <= devicelistcount - 1; i++)
            {
                if (found)
                {
                    break;
                }
                foreach (KeyValuePair<string, BGAPI2.Device> pair in deviceList[i])
                {
                    if (pair.Value.DisplayName.Trim().Equals(SN))
                    {

                        pair.Value.Open();
                        sDeviceID[CamNo] = pair.Key;

                        mDevice[CamNo] = deviceList[i][sDeviceID[CamNo]];

                        // The camera is stopped before its stream and buffers are set up, and is
                        // started again only after the stream is running.
                        mDevice[CamNo].RemoteNodeList["AcquisitionStop"].Execute();

                        // Setters look cameras up by this stored name. Frame callbacks instead
                        // report the device's own DisplayName, which may still carry the spaces
                        // trimmed off for the match.
                        CameraName[CamNo] = SN;


                        datastreamList[CamNo] = mDevice[CamNo].DataStreams;
                        datastreamList[CamNo].Refresh();

                        // Uses the first data stream that opens; if one fails to open, its error
                        // is shown and the next stream is tried.
                        foreach (KeyValuePair<string, BGAPI2.DataStream> pair2 in datastreamList[CamNo])
                        {
                            try
                            {
                                pair2.Value.Open();
                                sDataStreamID[CamNo] = pair2.Key;
                                break;
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message.ToString());
                            }

                        }

                        mDataStream[CamNo] = datastreamList[CamNo][sDataStreamID[CamNo]];

                        bufferList[CamNo] = mDataStream[CamNo].BufferList;

                        // Allocates four buffers per camera, so up to four frames can be filled or
                        // waiting before a handler requeues one. mBuffer[CamNo] ends up holding
                        // the last buffer created.
                        for (int j = 0; j < 4; j++)
                        {
                            mBuffer[CamNo] = new BGAPI2.Buffer();
                            bufferList[CamNo].Add(mBuffer[CamNo]);

                        }

                        foreach (KeyValuePair<string, BGAPI2.Buffer> pair2 in bufferList[CamNo])
                        {
                            // Every buffer is queued before StartAcquisition, since only queued
                            // buffers receive frames.
                            pair2.Value.QueueBuffer();
                        }

                        Bitmap m_Bmp = new Bitmap(1, 1, PixelFormat.Format8bppIndexed);
                        // Builds a grayscale palette from a throwaway 8-bit indexed bitmap, with
                        // entry j set to (j, j, j) for each of its 256 entries.
                        m_GrayPal[CamNo] = m_Bmp.Palette;

                        for (int j = 0; j < m_GrayPal[CamNo].Entries.Length; j++)
                        {
                            m_GrayPal[CamNo].Entries[j] = Color.FromArgb(255, j, j, j);
                        }

                        // Slot 0 gets the first frame handler, every later slot the second.
                        if (CamNo == 0)
                        {
                            mDataStream[CamNo].NewBufferEvent += new BGAPI2.Events.DataStreamEventControl.NewBufferEventHandler(mDataStream_NewBufferEvent0);
                            // EventHandlerThread mode makes the SDK call the handler on its own
                            // thread, so ImageGot subscribers run off the UI thread.
                            mDataStream[CamNo].RegisterNewBufferEvent(BGAPI2.Events.EventMode.EventHandlerThread);
                        }

                        if (CamNo >= 1)
                        {
                            mDataStream[CamNo].NewBufferEvent += new BGAPI2.Events.DataStreamEventControl.NewBufferEventHandler(mDataStream_NewBufferEvent1);
                            mDataStream[CamNo].RegisterNewBufferEvent(BGAPI2.Events.EventMode.EventHandlerThread);
                        }

                        // The host stream starts before the camera's AcquisitionStart, so the
                        // queued buffers are ready when the first frame is sent; TriggerMode is
                        // switched on last.
                        mDataStream[CamNo].StartAcquisition();
                        mDevice[CamNo].RemoteNodeList["AcquisitionStart"].Execute();
                        mDevice[CamNo].RemoteNodeList["TriggerMode"].Value = "On";

                        CamNo++;
                        // CamNum reports the count after this open, e.g. 2 for the second camera,
                        // which is one more than the slot just used.
                        CamNum = CamNo;
                        found = true;
                        break;
                    }
                }
            }
            return 1;
        }



        #region 图像回调
        /// <summary>
        /// Handles frames for slot 0. A null buffer is dropped. An incomplete buffer goes straight
        /// back to the queue without notifying anyone. A complete one is wrapped as a HALCON image,
        /// reported through ImageGot, then requeued and disposed.
        /// </summary>
        private void mDataStream_NewBufferEvent0(object sender, BGAPI2.Events.NewBufferEventArgs mDSEvent)
        {
            string deviceName = "";
            try
            {
                deviceName = ((BGAPI2.DataStream)sender).Parent.DisplayName;
                BGAPI2.Buffer mBufferfilled = mDSEvent.BufferObj;

                if (mBufferfilled == null)
                {
                    return;
                }

                else if (mBufferfilled.IsIncomplete == true)
                {
                    mBufferfilled.QueueBuffer();
                }
                else
                {


                    IntPtr imagePointer = mBufferfilled.MemPtr;
                    int bitmapWidth = (Int32)mBufferfilled.Width;
                    int bitmapHeigth = (Int32)mBufferfilled.Height;


                    HalconDotNet.HObject hobj;
                    // Reads Width × Height bytes from MemPtr as 8-bit gray, e.g. a 1920 × 1182
                    // frame gives 2,269,440 bytes, so the camera must deliver one byte per pixel.
                    HalconDotNet.HOperatorSet.GenImage1(out hobj,
                            new HalconDotNet.HTuple("byte"),
                            new HalconDotNet.HTuple(bitmapWidth),
                            new HalconDotNet.HTuple(bitmapHeigth),
                            new HalconDotNet.HTuple(imagePointer));

                    // Handlers run synchronously here, before the buffer is requeued and hobj is
                    // disposed. A slow handler therefore holds one of the four buffers, and any
                    // handler that keeps the image has to copy it.
                    ImageGot( deviceName, hobj, new Bitmap(1,1));


                    mBufferfilled.QueueBuffer();
                    hobj.Dispose();
                }
            }
            catch (BGAPI2.Exceptions.IException mB2Exception)
            {
                // Only SDK exceptions are caught, and the message box is shown from the SDK
                // handler thread.
                MessageBox.Show(mB2Exception.Message.ToString());

            }

        }

        /// <summary>
        /// Same steps as mDataStream_NewBufferEvent0, used for every slot from 1 upward; deviceName
        /// is what tells the cameras apart.
        /// </summary>
        private void mDataStream_NewBufferEvent1(object sender, BGAPI2.Events.NewBufferEventArgs mDSEvent)
        {
            string deviceName = "";
            try
            {
                deviceName = ((BGAPI2.DataStream)sender).Parent.DisplayName;
                BGAPI2.Buffer mBufferfilled = mDSEvent.BufferObj;
                if (mBufferfilled == null)
                {
                    return;
                }

                else if (mBufferfilled.IsIncomplete == true)
                {
                    mBufferfilled.QueueBuffer();
                }
                else
                {

                    IntPtr imagePointer = mBufferfilled.MemPtr;
                    int bitmapWidth = (Int32)mBufferfilled.Width;
                    int bitmapHeigth = (Int32)mBufferfilled.Height;


                    HalconDotNet.HObject hobj;
                    HalconDotNet.HOperatorSet.GenImage1(out hobj,
                            new HalconDotNet.HTuple("byte"),
                            new HalconDotNet.HTuple(bitmapWidth),
                            new HalconDotNet.HTuple(bitmapHeigth),
                            new HalconDotNet.HTuple(imagePointer));

                    ImageGot(deviceName, hobj, new Bitmap(1, 1));


                    mBufferfilled.QueueBuffer();
                    hobj.Dispose();
                }
            }
            catch (BGAPI2.Exceptions.IException mB2Exception)
            {
                MessageBox.Show(mB2Exception.Message.ToString());

            }

        }
        #endregion

        /// <summary>
        /// Acts on the first slot whose trimmed name matches. It prefers the ExposureTime node and
        /// falls back to ExposureTimeAbs. The value is written whenever it differs at all, unlike
        /// the facade's tolerance of 1.
        /// </summary>
        public void SetShutter(string CamName, int shutter)
        {
            string ExposureTimeNameStr = "";
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (CamName.Trim().Equals(CameraName[i].Trim()))
                {
                    if (mDevice[i].GetRemoteNodeList().GetNodePresent("ExposureTime"))
                    {
                        ExposureTimeNameStr = "ExposureTime";
                    }
                    else if (mDevice[i].GetRemoteNodeList().GetNodePresent("ExposureTimeAbs"))
                    {
                        ExposureTimeNameStr = "ExposureTimeAbs";
                    }

                    double Exposure = Convert.ToDouble(mDevice[i].RemoteNodeList[ExposureTimeNameStr].Value);
                    if (Math.Abs(Exposure - shutter) > 0)
                        mDevice[i].RemoteNodeList[ExposureTimeNameStr].Value = (double)shutter;
                    break;
                }
            }

        }

        /// <summary>
        /// Switching on sets TriggerMode On and TriggerSource "All"; switching off leaves
        /// TriggerSource unchanged.
        /// </summary>
        public void TrigMode(string CamName, bool IsTrig)
        {
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (CamName.Trim().Equals(CameraName[i].Trim()))
                {
                    if (IsTrig)
                    {
                        mDevice[i].RemoteNodeList["TriggerMode"].Value = "On";
                        string TriggerSourceStr = "";
                        BGAPI2.NodeMap nodeTriggerSource = mDevice[i].RemoteNodeList["TriggerSource"].EnumNodeList;
                        if (nodeTriggerSource.GetNodePresent("Software"))
                        {
                            TriggerSourceStr = "Software";
                        }
                        else if (nodeTriggerSource.GetNodePresent("Software"))
                        {
                            TriggerSourceStr = "Software";
                        }
                        mDevice[i].RemoteNodeList["TriggerSource"].Value = "All";
                    }
                    else
                    {
                        mDevice[i].RemoteNodeList["TriggerMode"].Value = "Off";
                    }
                    break;
                }
            }
        }

        public void SetGain(string CamName, double Gain)
        {
            // No break here, so every slot carrying this name is set. Gain write errors reach the
            // caller.
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (CamName.Trim().Equals(CameraName[i].Trim()))
                {
                    mDevice[i].RemoteNodeList["Gain"].Value = Gain;
                }
            }
        }

        /// <summary>
        /// Returns 0 when no slot has this name or every matching read fails; a failed read is
        /// ignored and the scan continues.
        /// </summary>
        public double GetGain(string camName)
        {
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (camName.Trim().Equals(CameraName[i].Trim()))
                {
                    try
                    {
                        return Convert.ToDouble(mDevice[i].RemoteNodeList["Gain"].Value);
                    }
                    catch
                    {

                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Chooses between ExposureTime and ExposureTimeAbs the same way SetShutter does. An
        /// unknown name and a failed read both return 0, which a caller cannot tell apart from a
        /// real reading of 0.
        /// </summary>
        public double GetShutter(string CamName)
        {
            string ExposureTimeNameStr = "";
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (CamName.Trim().Equals(CameraName[i].Trim()))
                {
                    try
                    {
                        if (mDevice[i].GetRemoteNodeList().GetNodePresent("ExposureTime"))
                        {
                            ExposureTimeNameStr = "ExposureTime";
                        }
                        else if (mDevice[i].GetRemoteNodeList().GetNodePresent("ExposureTimeAbs"))
                        {
                            ExposureTimeNameStr = "ExposureTimeAbs";
                        }
                        return Convert.ToDouble(mDevice[i].RemoteNodeList[ExposureTimeNameStr].Value);
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Mirrors the image only when both ReverseX and ReverseY exist; otherwise, or for an
        /// unknown name, it returns false without touching the camera. Around the write it stops
        /// the camera and then the stream, and restarts them in reverse order, matching the start
        /// order in IniBaumerCameraBySN.
        /// </summary>
        public bool SetReverse(string CamName, bool ReverseX, bool ReverseY)
        {
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (CamName.Trim().Equals(CameraName[i].Trim()))
                {
                    if (mDevice[i].GetRemoteNodeList().GetNodePresent("ReverseX") && mDevice[i].GetRemoteNodeList().GetNodePresent("ReverseY"))
                    {
                        mDevice[i].RemoteNodeList["AcquisitionStop"].Execute();
                        mDataStream[i].StopAcquisition();
                        mDevice[i].RemoteNodeList["ReverseX"].Value = ReverseX;
                        mDevice[i].RemoteNodeList["ReverseY"].Value = ReverseY;
                        mDataStream[i].StartAcquisition();
                        mDevice[i].RemoteNodeList["AcquisitionStart"].Execute();
                        return true;
                    }
                }
            }
            return false;
        }

        public void SetTrigMode(string CamName, bool IsTrig, string TriggerSource = "All")
        {
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (CamName.Trim().Equals(CameraName[i].Trim()))
                {
                    if (IsTrig)
                    {
                        mDevice[i].RemoteNodeList["TriggerMode"].Value = "On";
                        mDevice[i].RemoteNodeList["TriggerSource"].Value = TriggerSource;
                    }
                    else
                    {
                        mDevice[i].RemoteNodeList["TriggerMode"].Value = "Off";
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Any failure of the software trigger is swallowed, so a lost trigger shows up only as a
        /// wait timing out in the caller.
        /// </summary>
        public void SoftTrig(string CamName)
        {
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (CamName.Trim().Equals(CameraName[i].Trim()))
                {
                    try
                    {
                        mDevice[i].RemoteNodeList["TriggerSoftware"].Execute();
                    }
                    catch
                    {

                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the UserOutputValue node. Which output line this drives depends on the camera's
        /// UserOutputSelector, which is not set here.
        /// </summary>
        public void SetCameraOutPut(string CamName, bool Level)
        {
            for (int i = 0; i <= CameraName.Length - 1; i++)
            {
                if (CamName.Trim().Equals(CameraName[i].Trim()))
                {
                    mDevice[i].RemoteNodeList["UserOutputValue"].Value = Level;
                    break;
                }
            }
        }

        /// <summary>
        /// Tears down in stages, each run over all CamNo slots before the next begins: stop
        /// streams, discard buffers, detach the handler thread, revoke buffers, close streams,
        /// close devices, close systems. In the first four stages a failure is shown and the next
        /// slot continues.
        /// </summary>
        public void Close()
        {
            IsCapCtrl = false;
            for (int i = 0; i <= CamNo - 1; i++)
            {
                try
                {
                    mDataStream[i].StopAcquisition();
                }
                catch (Exception ex1)
                {
                    MessageBox.Show(ex1.Message.ToString());
                }
            }
            for (int i = 0; i <= CamNo - 1; i++)
            {
                try
                {
                    bufferList[i].DiscardAllBuffers();
                }
                catch (Exception ex1)
                {
                    MessageBox.Show(ex1.Message.ToString());
                }
            }
            for (int i = 0; i <= CamNo - 1; i++)
            {
                try
                {
                    mDataStream[i].UnregisterNewBufferEvent();
                    // Re-registering in EventQueue mode stops the SDK from calling the handlers on
                    // its thread, so no callback runs while buffers are being revoked.
                    mDataStream[i].RegisterNewBufferEvent(EventMode.EventQueue);
                }
                catch (Exception ex1)
                {
                    MessageBox.Show(ex1.Message.ToString());
                }
            }

            for (int i = 0; i <= CamNo - 1; i++)
            {
                // Revokes buffers until the list is empty. On a failure the message is shown, and
                // that camera's remaining buffers are left in place.
                while (bufferList[i].Count > 0)
                {
                    try
                    {
                        while (bufferList[i].Values.Count > 0)
                        {
                            mBuffer[i] = bufferList[i].Values.First();
                            bufferList[i].RevokeBuffer(mBuffer[i]);
                        }
                    }
                    catch (Exception ex1)
                    {
                        MessageBox.Show(ex1.Message.ToString());
                        break;
                    }
                }
            }

            for (int i = 0; i <= CamNo - 1; i++)
            {
                mDataStream[i].Close();
            }


            for (int i = 0; i <= CamNo - 1; i++)
            {
                mDevice[i].Close();
            }
            // Systems are closed from the global list, including any that IniBaumerSys opened even
            // though no camera was taken from them.
            foreach (KeyValuePair<string, BGAPI2.System> pair in BGAPI2.SystemList.Instance)
            {
                pair.Value.Close();
            }
        }


    }
}
