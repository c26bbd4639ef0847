using System.Runtime.InteropServices;

namespace IDEA.Comm.Usb.FTDI.FTD2XX;

/// <summary>
/// Windows (user32) bindings for device-change notifications.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Device type of a device interface notification filter.
    /// </summary>
    internal const int DBT_DEVTYPE_DEVICEINTERFACE = 5;

    /// <summary>
    /// The recipient of RegisterDeviceNotification is a window handle.
    /// </summary>
    internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

    /// <summary>
    /// Device interface class GUID of the D2XX driver.
    /// </summary>
    internal static readonly Guid FTDI_D2XX_DeviceGuid = new("219D0508-57A8-4FF5-97A1-BD86587C6C7E");

    /// <summary>
    /// Notification filter for a device interface class; a class, so Marshal.PtrToStructure can
    /// fill an existing instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal class DEV_BROADCAST_DEVICEINTERFACE
    {
        /// <summary>
        /// Size of the structure in bytes.
        /// </summary>
        public int dbcc_size;

        /// <summary>
        /// DBT_DEVTYPE_DEVICEINTERFACE.
        /// </summary>
        public int dbcc_devicetype;

        /// <summary>
        /// Reserved, must be zero.
        /// </summary>
        public int dbcc_reserved;

        /// <summary>
        /// Interface class GUID of the devices to be notified of.
        /// </summary>
        public Guid dbcc_classguid;

        /// <summary>
        /// Device name, unused in a filter.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string dbcc_name;
    }

    /// <summary>
    /// Registers a window to receive device-change notifications.
    /// </summary>
    /// <param name="recipient">[in] Window handle.</param>
    /// <param name="filter">[in] Pointer to a DEV_BROADCAST_DEVICEINTERFACE.</param>
    /// <param name="flags">[in] DEVICE_NOTIFY_WINDOW_HANDLE.</param>
    /// <returns>Notification handle, zero on failure.</returns>
    [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotificationW", SetLastError = true)]
    internal static extern nint RegisterDeviceNotification(nint recipient, nint filter, int flags);

    /// <summary>
    /// Closes a notification handle returned by RegisterDeviceNotification.
    /// </summary>
    /// <param name="handle">[in] Notification handle.</param>
    /// <returns>True on success.</returns>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterDeviceNotification(nint handle);
}
