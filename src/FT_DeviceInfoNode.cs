namespace IDEA.Comm.Usb.FTDI.FTD2XX;

/// <summary>
/// One entry of the driver's device information list, as filled by FT_GetDeviceInfoDetail.
/// </summary>
public struct FT_DeviceInfoNode
{
    /// <summary>
    /// FT_Flags bits: Opened (1) and HiSpeed (2).
    /// </summary>
    public uint Flags;

    /// <summary>
    /// Device type.
    /// </summary>
    public FT_DeviceType Type;

    /// <summary>
    /// VID/PID combination, i.e. '0x04036001'.
    /// </summary>
    public uint ID;

    /// <summary>
    /// Physical location ID.
    /// </summary>
    public uint LocationID;

    /// <summary>
    /// Serial number of the device.
    /// </summary>
    public string SerialNumber;

    /// <summary>
    /// Description of the device.
    /// </summary>
    public string Description;

    /// <summary>
    /// Handle of the device while it is open, else zero.
    /// </summary>
    public nint Reserved;
}
