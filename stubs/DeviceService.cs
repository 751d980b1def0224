// Stand-in for the DeviceService library, which no registry serves: only the two types this
// library uses.
using System;

namespace DeviceService
{
    public delegate void DeviceModeChangeEventHandle(object sender, DeviceModeChangedArgs args);

    public class DeviceModeChangedArgs : EventArgs
    {
    }
}
