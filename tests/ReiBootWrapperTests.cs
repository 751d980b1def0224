using System;
using System.IO;
using DeviceService;
using Xunit;

// The tests share the DEVICE_ROOT variable and the one wrapper, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReiBootWrapperTests : IDisposable
{
    /// <summary>
    /// A new GUID per test object means the root never exists yet, so initialization fails until
    /// something creates it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    // Reaches the protected singleton so each test can start with no instance.
    private class Reset : ReiBootWrapper
    {
        public static void Clear()
        {
            ReiBootWrapper._instance = null;
        }
    }

    public ReiBootWrapperTests()
    {
        Environment.SetEnvironmentVariable("DEVICE_ROOT", this.root);
    }

    public void Dispose()
    {
        if (Directory.Exists(this.root))
        {
            Directory.Delete(this.root, true);
        }
    }

    // Makes device N, with its media database and the passcode lock as asked; returns the database.
    private string Device(int handle, bool locked = false)
    {
        string folder = Path.Combine(this.root, handle.ToString());
        string database = Path.Combine(folder, "iTunes_Control", "iTunes", "iTunesCDB");
        // This creates every missing level, root included, so building any device also lets
        // initialization succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(database));
        File.WriteAllBytes(database, new byte[] { 1, 2, 3 });
        if (locked)
        {
            File.WriteAllText(Path.Combine(folder, "locked"), "");
        }
        return database;
    }

    [Fact]
    public void GetInstance_ThrowsUntilInitSucceeds_ThenReturnsOneInstance()
    {
        // The root has not been created yet, so the init check returns -1 and GetInstance is
        // expected to throw this exact message.
        Reset.Clear();
        Exception error = Assert.Throws<Exception>(() => ReiBootWrapper.GetInstance());
        Assert.Equal("设备初始化失败", error.Message);

        Directory.CreateDirectory(this.root);
        ReiBootWrapper wrapper = ReiBootWrapper.GetInstance();
        Assert.NotNull(wrapper);
        Assert.Same(wrapper, ReiBootWrapper.GetInstance());
    }

    [Fact]
    public void IsDeviceLocked_TrueOnlyForALockedDevice()
    {
        this.Device(1, locked: true);
        this.Device(2);
        ReiBootWrapper wrapper = ReiBootWrapper.GetInstance();

        Assert.True(wrapper.IsDeviceLocked(1));
        Assert.False(wrapper.IsDeviceLocked(2));
        Assert.False(wrapper.IsDeviceLocked(3));
    }

    [Fact]
    public void Repair_RewritesTheDatabase_AndFailsWithoutADevice()
    {
        string database = this.Device(1);
        // A fixed past time makes the rewrite's fresh last-write time strictly later.
        DateTime old = new DateTime(2000, 1, 1);
        File.SetLastWriteTime(database, old);
        ReiBootWrapper wrapper = ReiBootWrapper.GetInstance();

        Assert.Equal(0, wrapper.Repair(1));
        Assert.True(File.GetLastWriteTime(database) > old);
        Assert.Equal(-1, wrapper.Repair(2));
        // No folder named 0 or 2 exists, so both calls are expected to return -1.
        Assert.Equal(-1, wrapper.Repair(0));
    }

    [Fact]
    public void DeepRepair_DeletesTheDatabase_AndFailsWhenNothingIsLeft()
    {
        string database = this.Device(1);
        ReiBootWrapper wrapper = ReiBootWrapper.GetInstance();

        Assert.Equal(0, wrapper.DeepRepair(1));
        Assert.False(File.Exists(database));
        Assert.NotEqual(0, wrapper.DeepRepair(1));
        Assert.Equal(-1, wrapper.DeepRepair(2));
    }

    [Fact]
    public void DeviceModeChangeEvent_ReachesEverySubscribedHandler()
    {
        Directory.CreateDirectory(this.root);
        ReiBootWrapper wrapper = ReiBootWrapper.GetInstance();
        object sender = new object();
        DeviceModeChangedArgs args = new DeviceModeChangedArgs();
        int first = 0;
        int second = 0;
        DeviceModeChangeEventHandle one = (s, a) => { Assert.Same(sender, s); Assert.Same(args, a); first++; };
        DeviceModeChangeEventHandle two = (s, a) => { Assert.Same(sender, s); Assert.Same(args, a); second++; };
        wrapper.DeviceModeChangeEvent += one;
        wrapper.DeviceModeChangeEvent += two;

        wrapper.OnDeviceModeChanged(sender, args);
        wrapper.DeviceModeChangeEvent -= one;
        // Only handler two is still subscribed, giving first 1 and second 2.
        wrapper.OnDeviceModeChanged(sender, args);

        Assert.Equal(1, first);
        Assert.Equal(2, second);
        // The wrapper outlives this test, so the handler is removed to keep it out of later tests.
        wrapper.DeviceModeChangeEvent -= two;
    }
}
