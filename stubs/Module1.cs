// Stand-in for the assembly's native half, the iOS device it drives and the C++ runtime's
// exception_ptr helpers. These machines have no device, so device N is the folder DEVICE_ROOT/N:
// a file "locked" in it means the passcode lock is on, and the rest is its media file system.
using System;
using System.IO;

internal static unsafe class Module1
{
    // The device's folder, looked up at each call; null when it is missing.
    private static string DeviceFolder(long deviceHandle)
    {
        string root = Environment.GetEnvironmentVariable("DEVICE_ROOT");
        string folder = root == null ? null : Path.Combine(root, deviceHandle.ToString());
        return Directory.Exists(folder) ? folder : null;
    }

    internal static int modification_init()
    {
        return Directory.Exists(Environment.GetEnvironmentVariable("DEVICE_ROOT")) ? 0 : -1;
    }

    internal static int IOSConnect(int deviceHandle)
    {
        string folder = Module1.DeviceFolder(deviceHandle);
        if (folder == null)
        {
            return -1;
        }
        return File.Exists(Path.Combine(folder, "locked")) ? -2 : 0;
    }

    // The handle itself serves as the file manager, so nothing is allocated or leaked.
    internal static void* AFCCreateManager(void* deviceHandle, int flags)
    {
        return Module1.DeviceFolder((long)deviceHandle) == null ? null : deviceHandle;
    }

    internal static int AFCDeleteFile(void* afcManager, char* path)
    {
        string folder = Module1.DeviceFolder((long)afcManager);
        if (folder == null)
        {
            return -1;
        }
        string file = Path.Combine(folder, new string(path).TrimStart('/'));
        if (!File.Exists(file))
        {
            return -1;
        }
        File.Delete(file);
        return 0;
    }

    // Rewrites the media database in place: the same bytes, with a new last-write time.
    internal static int UpdateItunesCDB(void* deviceHandle)
    {
        string folder = Module1.DeviceFolder((long)deviceHandle);
        string file = folder == null ? null : Path.Combine(folder, "iTunes_Control", "iTunes", "iTunesCDB");
        if (!File.Exists(file))
        {
            return -1;
        }
        File.WriteAllBytes(file, File.ReadAllBytes(file));
        return 0;
    }

    internal static void __ExceptionPtrCopy(void* to, void* from)
    {
        *(long*)to = *(long*)from;
    }

    internal static void __ExceptionPtrDestroy(void* p)
    {
        *(long*)p = 0;
    }
}
