using System.Runtime.InteropServices;
using System.Text;

namespace IDEA.Comm.Usb.FTDI.FTD2XX;

/// <summary>
/// This is a wrapper for the FTDI D2XX drivers. This binding works and allows
/// configurable timeouts on the read and write operations.
/// </summary>
public static class FT_Wrapper
{
    /// <summary>
    /// Lock object used to synchronize access to the FTDI library
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>
    /// Gets the number of FTDI devices connected.
    /// </summary>
    /// <returns>Number of devices connected.</returns>
    public static uint GetDeviceCount()
    {
        // The driver reports the count as a signed int, so it is cast to uint only after the
        // status check below.
        var numDevs = 0;
        FT_Status status;
   
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // Builds the driver's internal device list; the index passed to GetDeviceInfoDetails
            // refers to this list, so call this first and again after devices are plugged or
            // unplugged.
            status = FTDIx64.FT_CreateDeviceInfoList(ref numDevs);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred retrieving device count. '{status}'");
        }
        return (uint)numDevs;
    }

    /// <summary>
    /// Retrieves the device info, this includes specific values that should
    /// be used rather than reading from the serial number strings.
    /// </summary>
    /// <param name="devIdx">Device index, retrieved from 'GetDeviceCount'</param>
    /// <returns>Struct containing the device information details.</returns>
    public static FT_DeviceInfoNode GetDeviceInfoDetails(uint devIdx)
    {
        var devInfo = new FT_DeviceInfoNode();
        // Sizes match the driver's fixed fields: 16 bytes for the serial number and 64 for the
        // description.
        var serialNumber = new byte[16];
        var description = new byte[64];
        FT_Status status;

        lock (Lock)
        {
            // The device node fields are passed by ref so the driver fills them in place; the two
            // byte arrays receive the strings.
            status = FTDIx64.FT_GetDeviceInfoDetail(
                devIdx,
                ref devInfo.Flags,
                ref devInfo.Type,
                ref devInfo.ID,
                ref devInfo.LocationID,
                serialNumber,
                description,
                ref devInfo.Reserved);
        }

        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred retrieving device node. '{status}'");
        }

        // The driver null-pads the fixed-size fields, so every null byte is stripped, not just the
        // trailing ones.
        devInfo.SerialNumber = Encoding.ASCII.GetString(serialNumber).Replace("\0", "");
        devInfo.Description = Encoding.ASCII.GetString(description).Replace("\0", "");

        return devInfo;
    }

    /// <summary>
    /// Retrieves the device description.
    /// </summary>
    /// <returns>string description of the device.</returns>
    public static string GetDeviceDescription(uint devIdx)
    {
        // Passing OpenByDescription together with ListByIndex makes the driver write the
        // description of the device at devIdx into this buffer.
        var buffer = new byte[64];
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            status = FTDIx64.FT_ListDevices(
                devIdx,
                buffer,
                (uint)FT_ListDevice.OpenByDescription | (uint)FT_ListDevice.ListByIndex);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred retrieving device description. '{status}'");
        }

        // Trailing null padding is removed so the result can be compared with other strings
        // directly.
        return Encoding.ASCII.GetString(buffer).Replace("\0", "");
    }

    /// <summary>
    /// Retrieves the device serial number.
    /// </summary>
    /// <returns>string device serial number.</returns>
    public static string GetDeviceSerialNumber(uint devIdx)
    {
        // A 64-byte buffer is used here even though a serial number needs only 16 bytes.
        var buffer = new byte[64];
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            status = FTDIx64.FT_ListDevices(
                devIdx,
                buffer,
                (uint)FT_ListDevice.OpenBySerialNumber | (uint)FT_ListDevice.ListByIndex);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred retrieving device serial number. '{status}'");
        }

        return Encoding.ASCII.GetString(buffer).Replace("\0", "");
    }

    /// <summary>
    /// Retrieves the device physical location ID.
    /// </summary>
    /// <returns>uint device location ID.</returns>
    public static uint GetDeviceLocationID(uint devIdx)
    {
        // For OpenByLocation the driver writes a DWORD instead of a string, so the ref int
        // overload is used.
        var locID = 0;
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            status = FTDIx64.FT_ListDevices(
                devIdx,
                ref locID,
                (uint)FT_ListDevice.OpenByLocation | (uint)FT_ListDevice.ListByIndex);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred retrieving device location ID. '{status}'");
        }

        return (uint)locID;
    }

    /// <summary>
    /// Opens the FTDI device.
    /// </summary>
    /// <param name="devIdx">Device index, retrieved from 'GetDeviceCount'.</param>
    /// <returns>IntPtr handle of the opened device.</returns>
    public static nint OpenDeviceIndex(uint devIdx)
    {
        // devIdx is unsigned, so this comparison is never true and the exception is never thrown.
        if (devIdx < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(devIdx), devIdx, "Device index must be greater/equal than zero.");
        }
        // The handle stays zero unless the driver opens the device; on a non-OK status it is not
        // returned.
        nint pHandle = IntPtr.Zero;
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            status = FTDIx64.FT_Open(devIdx, ref pHandle);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred opening device. '{status}'");
        }
        return pHandle;
    }

    /// <summary>
    /// Opens the FTDI device.
    /// </summary>
    /// <param name="locationID">Retrieved from 'GetDeviceLocationID'.</param>
    /// <returns>IntPtr handle of the opened device.</returns>
    public static nint OpenDeviceLocation(uint locationID)
    {
        nint pHandle = IntPtr.Zero;
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // Opening by location ID avoids relying on the index order, which can change when
            // devices are added or removed.
            status = FTDIx64.FT_OpenEx(locationID, (uint)FT_ListDevice.OpenByLocation, ref pHandle);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred opening device. '{status}'");
        }
        return pHandle;
    }

    /// <summary>
    /// Opens the FTDI device with the serialNumber.
    /// </summary>
    /// <param name="serialNumber">Retrieved from 'GetDeviceSerialNumber'.</param>
    /// <returns>IntPtr handle of the opened device.</returns>
    public static nint OpenDevice(string serialNumber)
    {
        nint pHandle = IntPtr.Zero;
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // Serial numbers are marshalled as ANSI, and a character with no ANSI equivalent
            // throws instead of being best-fit mapped.
            status = FTDIx64.FT_OpenEx(serialNumber, (uint)FT_ListDevice.OpenBySerialNumber, ref pHandle);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred opening device with serial number {serialNumber}. '{status}'");
        }
        return pHandle;
    }

    /// <summary>
    /// Closes the opened device.
    /// </summary>
    /// <param name="pHandle">IntPtr retrieved from open, based on device id or serial number.</param>
    public static void CloseDevice(nint pHandle)
    {
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // After a successful close the handle must not be used again by any of the other
            // methods.
            status = FTDIx64.FT_Close(pHandle);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred closing device. '{status}'");
        }
    }

    /// <summary>
    /// Writes to the FTDI device.
    /// </summary>
    /// <param name="pHandle">IntPtr retrieved from open, based on device id or serial number.</param>
    /// <param name="pBuffer">buffer to write to the device.</param>
    public static void Write(nint pHandle, byte[] pBuffer)
    {
        FT_Status status;
        int written = 0;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // The whole buffer is always sent in a single call; a partial write is treated as a
            // failure below.
            status = FTDIx64.FT_Write(pHandle, pBuffer, pBuffer.Length, ref written);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred writing to the device. '{status}'");
        }
        // A status of OK with fewer bytes written means the write timeout set by SetTimeouts
        // expired.
        if (written != pBuffer.Length)
        {
            throw new InvalidOperationException($"Bytes written count is different than expected. Written: {written} ToWrite: {pBuffer.Length}");
        }
    }

    /// <summary>
    /// Reads from the device.
    /// </summary>
    /// <param name="pHandle">IntPtr retrieved from open, based on device id or serial number.</param>
    /// <param name="bytesToRead">Number of bytes to read from the device</param>
    /// <returns>byte[] containing any data read, length based on bytesRead</returns>
    public static byte[] Read(nint pHandle, uint bytesToRead)
    {
        FT_Status status;
        // The buffer is allocated at the full requested size, so a bytesToRead of zero makes an
        // empty read.
        byte[] buffer = new byte[bytesToRead];
        int bytesRead = 0;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            status = FTDIx64.FT_Read(pHandle, buffer, buffer.Length, ref bytesRead);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred reading from device. '{status}'");
        }
        // An OK status with a short count means the read timeout expired; whatever was read is
        // discarded and a TimeoutException is thrown.
        if (bytesRead != buffer.Length)
        {
            throw new TimeoutException("Timed out waiting for FTDI Read");
        }
        return buffer;
    }

    /// <summary>
    /// Sets the FTDI read/write timeouts.
    /// </summary>
    /// <param name="pHandle">IntPtr retrieved from open, based on device id or serial number.</param>
    /// <param name="readTimeout">Read timeout in milliseconds.</param>
    /// <param name="writeTimeout">Write timeout in milliseconds.</param>
    public static void SetTimeouts(nint pHandle, int readTimeout, int writeTimeout)
    {
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // Timeouts are in milliseconds and govern how long Read and Write block before
            // returning a short count.
            status = FTDIx64.FT_SetTimeouts(pHandle, readTimeout, writeTimeout);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred setting timeout for device. '{status}'");
        }
    }

    /// <summary>
    /// Retrieves the size of read data from buffer queue.
    /// </summary>
    /// <param name="pHandle">IntPtr retrieved from open, based on device id or serial number.</param>
    /// <returns>uint containing number of available bytes read from device</returns>
    public static uint QueueBufferCount(nint pHandle)
    {
        FT_Status status;
        int amount = 0;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // Reports only bytes waiting in the receive queue; use it to size a Read that will not
            // time out.
            status = FTDIx64.FT_GetQueueStatus(pHandle, ref amount);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred getting buffer count from device. '{status}'");
        }
        return (uint)amount;
    }

    /// <summary>
    /// Flushes the device send/receive buffers.
    /// </summary>
    /// <param name="pHandle">IntPtr retrieved from open, based on device id or serial number.</param>
    /// <param name="flags">Which buffer to flush, can be RX, TX or Both</param>
    public static void FlushBuffers(nint pHandle, FT_PurgeBufferFlags flags)
    {
        FT_Status status;
        int amount = 0;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // Flags can be combined, for example PurgeRX | PurgeTX, to clear both buffers.
            status = FTDIx64.FT_Purge(pHandle, flags);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred flushing device. '{status}'");
        }
        // amount is never assigned after being set to zero, so this follow-up Read never runs.
        if (amount > 0)
        {
            Read(pHandle, 64);
        }
    }

    /// <summary>
    /// Gets the device drive version.
    /// </summary>
    /// <param name="pHandle">IntPtr retrieved from open, based on device id or serial number.</param>
    /// <returns>string of version: XX.XX.XX</returns>
    public static string GetDriverVersion(nint pHandle)
    {
        FT_Status status;
        int driverVersion = 0;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            status = FTDIx64.FT_GetDriverVersion(pHandle, ref driverVersion);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred retrieving driver version from device. '{status}'");
        }
        // The version is packed one binary-coded decimal byte per field: for example 0x00021204
        // gives major 2, minor 12, build 04.
        int build = (driverVersion & 0xFF);
        int minor = (driverVersion & 0xFF00) >> 8;
        int major = (driverVersion & 0xFF0000) >> 16;

        return $"{major:X}.{minor:X2}.{build:X2}";
    }

    /// <summary>
    /// Gets the device library version.
    /// </summary>
    /// <returns>string of version: XX.XX.XX</returns>
    public static string GetLibraryVersion()
    {
        FT_Status status;
        int libraryVersion = 0;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            status = FTDIx64.FT_GetLibraryVersion(ref libraryVersion);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred retrieving library version from dll. '{status}'");
        }
        // Same packing as the driver version: for example 0x00030216 gives 3.02.16.
        int build = (libraryVersion & 0xFF);
        int minor = (libraryVersion & 0xFF00) >> 8;
        int major = (libraryVersion & 0xFF0000) >> 16;

        return $"{major:X}.{minor:X2}.{build:X2}";
    }

    /// <summary>
    /// Resets the device.
    /// </summary>
    /// <param name="pHandle">IntPtr retrieved from open, based on device id or serial number.</param>
    public static void ResetDevice(nint pHandle)
    {
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // Resetting the device does not close the handle; CloseDevice is still needed.
            status = FTDIx64.FT_ResetDevice(pHandle);
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred resetting device. '{status}'");
        }
    }

    /// <summary>
    /// Instructs the device to rescan for all devices connected to the system.
    /// </summary>
    public static void RescanHardware()
    {
        FT_Status status;
        // Multi-threaded protection to protect the driver
        lock (Lock)
        {
            // Rescanning can change device indexes, so refresh the count and details afterwards.
            status = FTDIx64.FT_Rescan();
        }
        if (status != FT_Status.OK)
        {
            throw new InvalidOperationException($"Error ocurred rescanning device. '{status}'");
        }
    }

    /// <summary>
    /// Registers the device for change notifications.
    /// </summary>
    /// <param name="pWindowHandle">Pointer to a windows form.</param>
    /// <returns>Notification handle, zero on failure; pass it to UnregisterFTDIEvent.</returns>
    public static nint RegisterFTDIEvent(nint pWindowHandle)
    {
        // The filter selects device-interface notifications for the D2XX interface class, so the
        // window gets arrival and removal messages for those devices.
        NativeMethods.DEV_BROADCAST_DEVICEINTERFACE data = new NativeMethods.DEV_BROADCAST_DEVICEINTERFACE();
        // dbcc_size must hold the marshalled size of the structure, or the registration is
        // rejected.
        data.dbcc_size = Marshal.SizeOf(data);
        data.dbcc_devicetype = NativeMethods.DBT_DEVTYPE_DEVICEINTERFACE;
        data.dbcc_classguid = NativeMethods.FTDI_D2XX_DeviceGuid;
        data.dbcc_name = string.Empty;

        // The structure is copied into unmanaged memory because RegisterDeviceNotification takes a
        // raw pointer.
        nint dataPtr = Marshal.AllocHGlobal(data.dbcc_size);
        Marshal.StructureToPtr(data, dataPtr, false);

        // A zero return means the registration failed; callers should check it before
        // unregistering.
        nint notificationHandle = NativeMethods.RegisterDeviceNotification(pWindowHandle, dataPtr, NativeMethods.DEVICE_NOTIFY_WINDOW_HANDLE);

        Marshal.PtrToStructure(dataPtr, data);
        // The unmanaged copy can be freed right after the call because registration does not keep
        // the pointer.
        Marshal.FreeHGlobal(dataPtr);

        return notificationHandle;
    }

    /// <summary>
    /// Unregisters a previously registered device.
    /// </summary>
    /// <param name="pWindowHandle">Notification handle returned by RegisterFTDIEvent.</param>
    /// <returns>True if the registration was closed.</returns>
    public static bool UnregisterFTDIEvent(nint pWindowHandle)
    {
        // Pass the value returned by RegisterFTDIEvent here, not the window handle itself.
        return NativeMethods.UnregisterDeviceNotification(pWindowHandle);
    }
}
