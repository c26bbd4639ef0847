using Xunit;

// The D2XX stand-in is one table shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IDEA.Comm.Usb.FTDI.FTD2XX.Tests;

/// <summary>
/// The public calls of FT_Wrapper, run against the stand-ins of stubs/. Each test lists devices
/// of its own, so the devices of the tests before it are unplugged.
/// </summary>
public class FT_WrapperTests
{
    /// <summary>
    /// Writes the stand-in's device file in the working folder and has the driver read it.
    /// </summary>
    /// <param name="devices">One device a line: serial;description;type;location;id.</param>
    private static void PlugDevices(params string[] devices)
    {
        File.WriteAllLines("ftd2xx-devices.txt", devices);
        FT_Wrapper.GetDeviceCount();
    }

    /// <summary>
    /// The count and details match the device file, with Opened and the handle once open.
    /// </summary>
    [Fact]
    public void ListsDevicesAndTheirDetails()
    {
        File.WriteAllLines("ftd2xx-devices.txt", new[] { "LIST0001;Loopback A;5;0x1121;0x04036001", "LIST0002;Loopback B;8;0x1122;0x04036014" });

        Assert.Equal(2u, FT_Wrapper.GetDeviceCount());
        var first = FT_Wrapper.GetDeviceInfoDetails(0);
        Assert.Equal(("LIST0001", "Loopback A", FT_DeviceType.Dev232R, 0x04036001u, 0x1121u, 0u, (nint)0),
            (first.SerialNumber, first.Description, first.Type, first.ID, first.LocationID, first.Flags, first.Reserved));

        var handle = FT_Wrapper.OpenDeviceIndex(1);
        var second = FT_Wrapper.GetDeviceInfoDetails(1);
        FT_Wrapper.CloseDevice(handle);
        // Flags 3: Opened and HiSpeed.
        Assert.Equal(("LIST0002", "Loopback B", FT_DeviceType.Dev232H, 0x04036014u, 0x1122u, 3u, handle),
            (second.SerialNumber, second.Description, second.Type, second.ID, second.LocationID, second.Flags, second.Reserved));
    }

    /// <summary>
    /// Description, serial number and location by index; an index past the list throws.
    /// </summary>
    [Fact]
    public void AsksOneDeviceByIndex()
    {
        PlugDevices("ASK00001;Loopback A;5;0x1121;0x04036001", "ASK00002;Loopback B;7;0x1122;0x04036011");

        Assert.Equal("Loopback B", FT_Wrapper.GetDeviceDescription(1));
        Assert.Equal("ASK00002", FT_Wrapper.GetDeviceSerialNumber(1));
        Assert.Equal(0x1122u, FT_Wrapper.GetDeviceLocationID(1));
        var error = Assert.Throws<InvalidOperationException>(() => FT_Wrapper.GetDeviceSerialNumber(2));
        Assert.Contains("DeviceNotFound", error.Message);
    }

    /// <summary>
    /// Open by index, location and serial number, then close; the error paths of each.
    /// </summary>
    [Fact]
    public void OpensAndClosesDevices()
    {
        PlugDevices("OPEN0001;Loopback A;5;0x1121;0x04036001", "OPEN0002;Loopback B;6;0x1122;0x04036010", "OPEN0003;Loopback C;8;0x1123;0x04036014");

        var handles = new[] { FT_Wrapper.OpenDeviceIndex(0), FT_Wrapper.OpenDeviceLocation(0x1122), FT_Wrapper.OpenDevice("OPEN0003") };
        Assert.Equal(handles, new[] { FT_Wrapper.GetDeviceInfoDetails(0).Reserved, FT_Wrapper.GetDeviceInfoDetails(1).Reserved, FT_Wrapper.GetDeviceInfoDetails(2).Reserved });
        Assert.DoesNotContain((nint)0, handles);
        Assert.Contains("DeviceNotOpened", Assert.Throws<InvalidOperationException>(() => FT_Wrapper.OpenDeviceLocation(0x1121)).Message);
        Assert.Contains("DeviceNotFound", Assert.Throws<InvalidOperationException>(() => FT_Wrapper.OpenDevice("NOSUCH")).Message);

        foreach (var handle in handles)
        {
            FT_Wrapper.CloseDevice(handle);
        }
        Assert.Contains("InvalidHandle", Assert.Throws<InvalidOperationException>(() => FT_Wrapper.CloseDevice(handles[0])).Message);
    }

    /// <summary>
    /// What is written is read back; a short read times out, a flush empties the queue and
    /// a write past the queue's room fails.
    /// </summary>
    [Fact]
    public void ExchangesData()
    {
        PlugDevices("DATA0001;Loopback A;5;0x1121;0x04036001");
        var handle = FT_Wrapper.OpenDevice("DATA0001");

        FT_Wrapper.SetTimeouts(handle, 20, 20);
        FT_Wrapper.Write(handle, new byte[] { 1, 2, 3 });
        Assert.Equal(3u, FT_Wrapper.QueueBufferCount(handle));
        Assert.Equal(new byte[] { 1, 2 }, FT_Wrapper.Read(handle, 2));
        Assert.Throws<TimeoutException>(() => FT_Wrapper.Read(handle, 2));

        FT_Wrapper.Write(handle, new byte[] { 4, 5 });
        FT_Wrapper.FlushBuffers(handle, FT_PurgeBufferFlags.PurgeRX);
        Assert.Equal(0u, FT_Wrapper.QueueBufferCount(handle));
        var error = Assert.Throws<InvalidOperationException>(() => FT_Wrapper.Write(handle, new byte[4097]));
        Assert.Contains("Bytes written count", error.Message);
        FT_Wrapper.CloseDevice(handle);
    }

    /// <summary>
    /// The stand-in's library and driver versions, unpacked as major.minor.build.
    /// </summary>
    [Fact]
    public void ReadsLibraryAndDriverVersions()
    {
        PlugDevices("VER00001;Loopback A;5;0x1121;0x04036001");
        var handle = FT_Wrapper.OpenDeviceIndex(0);

        Assert.Equal("3.02.16", FT_Wrapper.GetLibraryVersion());
        Assert.Equal("2.12.04", FT_Wrapper.GetDriverVersion(handle));
        FT_Wrapper.CloseDevice(handle);
    }

    /// <summary>
    /// A reset empties the queue; a device added to the file is seen after a rescan, and
    /// the open device keeps its handle.
    /// </summary>
    [Fact]
    public void ResetsDeviceAndRescansHardware()
    {
        PlugDevices("SCAN0001;Loopback A;5;0x1121;0x04036001");
        var handle = FT_Wrapper.OpenDeviceIndex(0);
        FT_Wrapper.Write(handle, new byte[] { 1 });
        FT_Wrapper.ResetDevice(handle);
        Assert.Equal(0u, FT_Wrapper.QueueBufferCount(handle));

        File.WriteAllLines("ftd2xx-devices.txt", new[] { "SCAN0001;Loopback A;5;0x1121;0x04036001", "SCAN0002;Loopback B;5;0x1122;0x04036001" });
        Assert.Throws<InvalidOperationException>(() => FT_Wrapper.GetDeviceSerialNumber(1));
        FT_Wrapper.RescanHardware();
        Assert.Equal("SCAN0002", FT_Wrapper.GetDeviceSerialNumber(1));
        FT_Wrapper.CloseDevice(handle);
    }

    /// <summary>
    /// A window is registered for device changes and unregistered once; window 0 is refused.
    /// </summary>
    [Fact]
    public void RegistersWindowForDeviceChanges()
    {
        var notification = FT_Wrapper.RegisterFTDIEvent(0x1234);

        Assert.NotEqual(0, notification);
        Assert.True(FT_Wrapper.UnregisterFTDIEvent(notification));
        Assert.False(FT_Wrapper.UnregisterFTDIEvent(notification));
        Assert.Equal(0, FT_Wrapper.RegisterFTDIEvent(0));
    }
}
