/*
 * Wraps native device calls behind one shared instance. Repair asks the native layer to update the
 * device's iTunesCDB database, and DeepRepair deletes that file through AFC; each builds a
 * short-lived iTunesCDB helper from the caller's handle. IsDeviceLocked reads a connect status,
 * and a mode-change event passes notifications on to subscribers. Creating the instance runs
 * native initialisation and throws if it fails.
 */
using DeviceService;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

public class iTunesCDB
{
    private unsafe void* m_deviceHandle;

    private unsafe void* m_afcManager;

    /// <summary>
    /// Allocated once as an unmanaged UTF-16 string and shared by every instance, because
    /// AFCDeleteFile takes a raw char pointer.
    /// </summary>
    private static unsafe char* m_iTunesCDBFilePath = (char*)Marshal.StringToHGlobalUni("/iTunes_Control/iTunes/iTunesCDB");

    public unsafe iTunesCDB(void* deviceHandle)
    {
        this.m_deviceHandle = deviceHandle;
        // The AFC manager is created eagerly and may come back null, which DeleteCDBFile checks
        // before using it.
        this.m_afcManager = Module1.AFCCreateManager(deviceHandle, 0);
    }

    public unsafe int UpdateCDBFile()
    {
        // -1 reports a null device handle; otherwise the native result is passed through
        // unchanged.
        int result = -1;
        if (this.m_deviceHandle != null)
        {
            result = Module1.UpdateItunesCDB(this.m_deviceHandle);
        }
        return result;
    }

    public unsafe int DeleteCDBFile()
    {
        int result = -1;
        // Both pointers must be non-null, so a failed AFCCreateManager also yields -1.
        if (this.m_deviceHandle != null && this.m_afcManager != null)
        {
            result = Module1.AFCDeleteFile(this.m_afcManager, iTunesCDB.m_iTunesCDBFilePath);
        }
        return result;
    }
}

public class ReiBootWrapper
{
    protected static ReiBootWrapper _instance = null;

    protected static Mutex _mut = new Mutex();
    private DeviceModeChangeEventHandle deviceModeChangeHandler;

    public unsafe int Repair(int deviceHandle)
    {
        // The int handle is reinterpreted as a pointer, and each call builds a fresh helper and
        // with it a fresh AFC manager.
        return new iTunesCDB((void*)deviceHandle).UpdateCDBFile();
    }

    public unsafe int DeepRepair(int deviceHandle)
    {
        return new iTunesCDB((void*)deviceHandle).DeleteCDBFile();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDeviceLocked(int deviceHandle)
    {
        // Only -2 from IOSConnect counts as locked; every other value, including other failures,
        // returns false.
        return Module1.IOSConnect(deviceHandle) == -2;
    }

    public event DeviceModeChangeEventHandle DeviceModeChangeEvent
    {
        // Synchronized locks on this instance so concurrent add and remove calls cannot lose a
        // combined delegate.
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            this.deviceModeChangeHandler = (DeviceModeChangeEventHandle)Delegate.Combine(this.deviceModeChangeHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            this.deviceModeChangeHandler = (DeviceModeChangeEventHandle)Delegate.Remove(this.deviceModeChangeHandler, value);
        }
    }

    [SpecialName]
    protected void raise_DeviceModeChangeEvent(object sender, DeviceModeChangedArgs args)
    {
        // Copying into a local keeps the delegate from turning null between the check and the call
        // if another thread unsubscribes.
        DeviceModeChangeEventHandle handler = this.deviceModeChangeHandler;
        if (handler != null)
        {
            handler(sender, args);
        }
    }

    public static ReiBootWrapper GetInstance()
    {
        // Double-checked locking: the outer test skips the mutex once the instance exists, and the
        // inner test stops two waiting threads from both constructing it.
        if (ReiBootWrapper._instance == null)
        {
            ReiBootWrapper._mut.WaitOne();
            try
            {
                if (ReiBootWrapper._instance == null)
                {
                    ReiBootWrapper._instance = new ReiBootWrapper();
                }
            }
            finally
            {
                ReiBootWrapper._mut.ReleaseMutex();
            }
        }
        return ReiBootWrapper._instance;
    }

    /// <summary>
    /// Public counterpart of raise_DeviceModeChangeEvent, so it can be hooked directly as a handler
    /// for another source's mode-change notifications.
    /// </summary>
    public void OnDeviceModeChanged(object sender, DeviceModeChangedArgs args)
    {
        DeviceModeChangeEventHandle handler = this.deviceModeChangeHandler;
        if (handler != null)
        {
            handler(sender, args);
        }
    }

    protected ReiBootWrapper()
    {
        // Any non-zero result is failure; the exception leaves _instance null, so a later
        // GetInstance call tries initialisation again.
        if (Module1.modification_init() != 0)
        {
            throw new Exception("设备初始化失败");
        }
    }
}
