/*
 * Declares one wrapper's camera operations: system and serial-number camera setup, exposure, gain,
 * trigger mode and source, mirroring, software trigger, output level and closing. Every per-camera
 * call picks its camera by name.
 */
using System;

namespace VisionLib
{
    /// <summary>
    /// The camera operations that bmSdk offers.
    /// </summary>
    interface ICameraSDK
    {
        int IniBaumerSys();

        int IniBaumerCameraBySN(string SN, Int64 Height, Int64 Width, out int CamNum);

        void SetShutter(string CamName, int shutter);

        void TrigMode(string CamName, bool IsTrig);

        void SetGain(string CamName, double Gain);

        double GetGain(string camName);

        double GetShutter(string CamName);

        bool SetReverse(string CamName, bool ReverseX, bool ReverseY);

        void SetTrigMode(string CamName, bool IsTrig, string TriggerSource = "All");

        void SoftTrig(string CamName);

        void SetCameraOutPut(string CamName, bool Level);

        void Close();
    }
}
