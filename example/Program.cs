using System;
using DeviceService;

// Does the loading program's part: one wrapper, a mode-change handler, and each handle's results.
ReiBootWrapper wrapper = ReiBootWrapper.GetInstance();
wrapper.DeviceModeChangeEvent += (sender, args) => Console.WriteLine("mode changed: " + sender + ", " + args.GetType().Name);

foreach (string arg in args)
{
    int handle = int.Parse(arg);
    Console.WriteLine("device " + handle + ": locked " + wrapper.IsDeviceLocked(handle) + ", repair " + wrapper.Repair(handle) + ", deep repair " + wrapper.DeepRepair(handle));
}

// As the DeviceService side does when a device changes mode.
wrapper.OnDeviceModeChanged("device " + (args.Length > 0 ? args[0] : "0"), new DeviceModeChangedArgs());
