using System;

namespace SYVEVO
{
    // Delegates the device SDK calls back through (see MOXICFunction). Keep every instance handed
    // to native code referenced while native code may still call it.
    public delegate void MxDebugCallback(IntPtr log);
    public delegate void SYVEVOConnectionCallback(int channel, int connectionCode, IntPtr customData);
    public delegate void SYVEVOCalibrationCallback(int channel, byte linkStatus, int nIMU, bool isOK, IntPtr customData);
    public delegate void SYVEVOCheckDeviceCallback(int channel, byte linkStatus, int nMOTI, IntPtr customData);
    public delegate void SYVEVOSensorSyncDataCallback(double timestamp, IntPtr data, int len);
    public delegate void SYVEVOSensorRawDataCallback(IntPtr byteDataPtr, int len);
    public delegate void SYVEVOStopMocapDataCallback(int channelID, uint isOK);
    public delegate void SYVEVORecoverDeviceCallback(int channelID, bool isDeviceOK, int errorDataSize, IntPtr errorData);
    public delegate void SYVEVOStartMocapDataCallback(int channelID, bool isDeviceOK, int result, IntPtr customData);
    public delegate void SYVEVOErrorCallback(int channel, int iErrorType, int errorDataSize, IntPtr errorData, IntPtr customData);
}

namespace SYVEVOTypes
{
    public delegate void MxDebugCallback(IntPtr log);
}
