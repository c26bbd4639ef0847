using System.Runtime.InteropServices;

namespace IDEA.Comm.Usb.FTDI.FTD2XX;

#region ENUM's

/// <summary>
/// FTDI status codes returned by the driver.
/// </summary>
internal enum FT_Status
{
    /// <summary>
    /// Every value other than OK is turned into an InvalidOperationException by the wrapper, with
    /// the name in the message.
    /// </summary>
    OK                          = 0,
    InvalidHandle               = 1,
    DeviceNotFound              = 2,
    DeviceNotOpened             = 3,
    IOError                     = 4,
    InsufficientResources       = 5,
    InvalidParameter            = 6,
    InvalidBaudrate             = 7,
    DeviceNotOpenedForErase     = 8,
    DeviceNotOpenedForWrite     = 9,
    FailedToWriteDevice         = 10,
    EEPROMReadFailed            = 11,
    EEPROMWriteFailed           = 12,
    EEPROMEraseFailed           = 13,
    EEPROMNotPresent            = 14,
    EEPROMNotProgrammed         = 15,
    InvalidArgs                 = 16,
    NotSupported                = 17,
    OtherError                  = 18
}

/// <summary>
/// The FTDI flags, if the device has been opened or is capable of high speed
/// </summary>
[Flags]
internal enum FT_Flags
{
    /// <summary>
    /// Bit values as reported in FT_DeviceInfoNode.Flags; test them with bitwise AND, since both
    /// can be set.
    /// </summary>
    Opened = 0x00000001,
    HiSpeed = 0x00000002
}

/// <summary>
/// FTDI list choices.
/// </summary>
[Flags]
internal enum FT_ListDevice : uint
{
    /// <summary>
    /// The low bits select which field is returned or matched; combine one with ListByIndex to
    /// query a single device.
    /// </summary>
    OpenBySerialNumber  = 1,
    OpenByDescription   = 2,
    OpenByLocation      = 4,
    /// <summary>
    /// The List values occupy the high bits, so they can be ORed with the Open values without
    /// overlap.
    /// </summary>
    ListAll             = 0x20000000,
    ListByIndex         = 0x40000000,
    ListNumberOnly      = 0x80000000
}

/// <summary>
/// Passed to FlushBuffers, clears the TX, RX or both.
/// </summary>
[Flags]
public enum FT_PurgeBufferFlags
{
    /// <summary>
    /// The two bits are independent, so OR them to purge both the receive and the transmit buffer.
    /// </summary>
    PurgeRX = 1,
    PurgeTX = 2
}

/// <summary>
/// FTDI device types.
/// </summary>
public enum FT_DeviceType : uint
{
    /// <summary>
    /// Values are the driver's type codes, filled directly by FT_GetDeviceInfoDetail, so the
    /// numbers must not be changed.
    /// </summary>
    DevBM       = 0,
    DevAM       = 1,
    Dev100AX    = 2, 
    DevUnknown  = 3,      
    Dev2232     = 4,
    Dev232R     = 5,
    Dev2232H    = 6,
    Dev4232H    = 7,
    Dev232H     = 8,
}
#endregion

/// <summary>
/// Bindings for the 64-bit D2XX library; every call must be made under FT_Wrapper's lock, which
/// serializes access to the driver.
/// </summary>
internal static class FTDIx64
{
    /// <summary>
    /// Driver's dll name.
    /// </summary>
    internal const string ModuleName = "ftd2xx64.dll";
    
    /// <summary>
    /// Lists the device information by index. The parameter flags determines how
    /// the devices are listed and what information is stored in the output
    /// parameter pBuffer.
    /// </summary>
    /// <param name="devIdx">[in] Index of the device to return information on.</param>
    /// <param name="pBuffer">OUT] Pointer to the specied data.
    ///                     if FT_ListDevice::OpenBySerialNumber     char where 16 is size of serial number.
    ///                                ::OpenByDescription           char where 64 is size of description.
    ///                                ::OpenByLocation              DWord where location id.
    /// </param>
    /// <param name="flags">[in] Determines how the output is returned: FT_LIST_DEVICE</param>
    /// <returns>return, FT_Status </returns>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_ListDevices(
        UInt32 devIdx,
        [Out] byte[] pBuffer,
        UInt32 flags);

    /// <summary>
    /// Lists the device information by index. The parameter flags determines how
    /// the devices are listed and what information is stored in the output
    /// parameter devId.
    /// </summary>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_ListDevices(
        UInt32 devIdx,
        ref int devId,
        UInt32 flags);

    /// <summary>
    /// Creates a device info list and optionally returns the number of device in the list.
    /// </summary>
    /// <param name="numDevices">[out] number of devices in the list.</param>
    /// <returns>return, FT_Status</returns>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_CreateDeviceInfoList(
        ref int numDevices);

    /// <summary>
    /// Returns an entry from the internal device information list.
    /// </summary>
    /// <param name="devIdx">[in] Index of the device in the internal device information list.</param>
    /// <param name="flags">[out] FT_FLAGS</param>
    /// <param name="deviceType">[out] FT_Device</param>
    /// <param name="id">[out] VideoPID combiation, i.e. '0x04036001'</param>
    /// <param name="locId">[out] Physical Location ID (0x01120000 is at the PCI location)</param>
    /// <param name="serialNumber">[out] Char Pointer to the Serial number of the device. Buffer size requirement: 16bytes</param>
    /// <param name="description">[out] Char Pointer to the human readable serial number describing the device. Buffer size requirement: 64 bytes</param>
    /// <param name="pHandle">[out] FT_HANDLE, Pointer to a buffer to handle.</param>
    /// <returns>FT_Status</returns>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_GetDeviceInfoDetail(
        UInt32 devIdx,
        ref uint flags,
        ref FT_DeviceType deviceType,
        ref uint id,
        ref uint locId,
        byte[] serialNumber,
        byte[] description,
        ref IntPtr pHandle);

    /// <summary>
    /// Opens the device at the index location and returns the handle.
    /// </summary>
    /// <param name="devIdx">[in] Index of the device.</param>
    /// <param name="pHandle">[out] FT_HANDLE, pointer to a buffer to handle.</param>
    /// <returns>FT_Status</returns>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_Open(
        UInt32 devIdx,
        ref IntPtr pHandle);

    /// <summary>
    /// Opens the device with the location, this saves calling the ListDevice at least
    /// one time each operation.
    /// </summary>
    /// <param name="location">[in] uint device location ID.</param>
    /// <param name="flags">[in] Flags </param>
    /// <param name="pHandle">[out] FT_HANDLE, pointer to a buffer to handle.</param>
    /// <returns>FT_Status</returns>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_OpenEx(
        UInt32 location,
        UInt32 flags,
        ref IntPtr pHandle);

    /// <summary>
    /// Opens the device based on serial number, returning an handle.
    /// </summary>
    /// <param name="serialNumber">[in] string serial number of the device.</param>
    /// <param name="flags">[in] int flags</param>
    /// <param name="pHandle">[out] FT_HANDLE a pointer to the handle.</param>
    /// <returns>FT_Status</returns>
    [DllImport(ModuleName, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    internal static extern FT_Status FT_OpenEx(
        string serialNumber,
        UInt32 flags,
        ref IntPtr pHandle);

    /// <summary>
    /// Closes the opened device.
    /// </summary>
    /// <param name="pHandle">[in] FT_HANDLE, the device handle to close.</param>
    /// <returns>FT_Status</returns>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_Close(
        IntPtr pHandle);

    /// <summary>
    /// Writes the specified number of bytes from the supplied buffer to the device.
    /// </summary>
    /// <param name="pHandle">[in] FT_HANDLE, handle to the device.</param>
    /// <param name="pBuffer">[in] byte[], pointer to the data to write to the device.</param>
    /// <param name="bytesToWrite">[in] Int32, number of bytes to write.</param>
    /// <param name="bytesWritten">[out] Int32, pointer to a count of the number of bytes actually written to the device.</param>
    /// <returns>FT_Status</returns>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_Write(
        IntPtr pHandle,
        byte[] pBuffer,
        int bytesToWrite,
        ref int bytesWritten);

    /// <summary>
    /// Reads the specified number of bytes from the device into the supplied buffer.
    /// </summary>
    [DllImport(ModuleName)]
    internal static extern FT_Status FT_Read(
        IntPtr pHandle,
        [Out] byte[] pBuffer,
        int bytesToRead,
        ref int bytesReturned);

    /// <summary>
    /// Sets the FTDI timeout period.
    /// </summary>
    /// <param name="pHandle">[in] IntPtr to the ftdi device handle</param>
    /// <param name="readTimeout">[in] Time in ms to wait to read time out in ms</param>
    /// <param name="writeTimeout">[in] Time in ms to wait to write time out in ms</param>
    /// <returns>FT_Status</returns>
    [DllImport(FTDIx64.ModuleName)]
    internal static extern FT_Status FT_SetTimeouts(
        IntPtr pHandle,
        int readTimeout,
        int writeTimeout);

    /// <summary>
    /// Requests the number of bytes currently in the FTDI driver buffers.
    /// </summary>
    /// <param name="pHandle">IntPtr handle to the device.</param>
    /// <param name="amountInRxQueue">Int reference, the number of bytes in the buffer waiting to be read.</param>
    /// <returns>FT_Status</returns>
    [DllImport(FTDIx64.ModuleName)]
    internal static extern FT_Status FT_GetQueueStatus(
        IntPtr pHandle,
        ref int amountInRxQueue);

    /// <summary>
    /// Retrieves the device driver version.
    /// </summary>
    /// <param name="pHandle">IntPtr handle to device.</param>
    /// <param name="driverVersion">Int reference, will be mashalled to device driver version (Buid, Minor, Major on H, M, L)</param>
    /// <returns>FT_Status</returns>
    [DllImport(FTDIx64.ModuleName)]
    internal static extern FT_Status FT_GetDriverVersion(
        IntPtr pHandle,
        ref int driverVersion);

    /// <summary>
    /// Retrieves the library version.
    /// </summary>
    /// <param name="libraryVersion">Int reference, will be mashalled to the library version (Buid, Minor, Major on H, M, L)</param>
    /// <returns>FT_Status</returns>
    [DllImport(FTDIx64.ModuleName)]
    internal static extern FT_Status FT_GetLibraryVersion(
        ref int libraryVersion);

    /// <summary>
    /// Clears the device buffers, will obviously clear any data it holds.
    /// </summary>
    /// <param name="pHandle">IntPtr to the device handle.</param>
    /// <param name="flags">FT_PURGE_BUFFER_FLAG, which buffer to flush.(RX, TX or BOTH)</param>
    /// <returns>FT_Status</returns>
    [DllImport(FTDIx64.ModuleName)]
    internal static extern FT_Status FT_Purge(
         IntPtr pHandle,
         FT_PurgeBufferFlags flags);

    /// <summary>
    /// Resets the device.
    /// </summary>
    /// <param name="pHandle">IntPtr handle to the device.</param>
    /// <returns>FT_Status</returns>
    [DllImport(FTDIx64.ModuleName)]
    internal static extern FT_Status FT_ResetDevice(IntPtr pHandle);

    /// <summary>
    /// Re-searches the USB bus for FTDI devices, useful if devices were unplugged or plugged.
    /// </summary>
    [DllImport(FTDIx64.ModuleName)]
    internal static extern FT_Status FT_Rescan();
}
