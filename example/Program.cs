using System.Text;

namespace IDEA.Comm.Usb.FTDI.FTD2XX.Example;

/// <summary>
/// Lists the FTDI devices, then echoes a text through the first one.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Prints the library version and every device, then writes the text given as the first
    /// argument to the first device and prints what it reads back.
    /// </summary>
    /// <param name="args">Optional text to write.</param>
    /// <returns>0, or 1 where no device is listed.</returns>
    private static int Main(string[] args)
    {
        Console.WriteLine($"Library version: {FT_Wrapper.GetLibraryVersion()}");
        var count = FT_Wrapper.GetDeviceCount();
        if (count == 0)
        {
            Console.WriteLine("No FTDI device is listed.");
            return 1;
        }
        for (uint devIdx = 0; devIdx < count; devIdx++)
        {
            var info = FT_Wrapper.GetDeviceInfoDetails(devIdx);
            Console.WriteLine($"{devIdx}: {info.SerialNumber} '{info.Description}' {info.Type} location 0x{info.LocationID:X}" +
                $" open: {(info.Flags & 1) != 0} high speed: {(info.Flags & 2) != 0}");
        }

        var serialNumber = FT_Wrapper.GetDeviceSerialNumber(0);
        var pHandle = FT_Wrapper.OpenDevice(serialNumber);
        Console.WriteLine($"Opened {serialNumber}, driver version: {FT_Wrapper.GetDriverVersion(pHandle)}");
        FT_Wrapper.SetTimeouts(pHandle, 500, 500);
        FT_Wrapper.Write(pHandle, Encoding.ASCII.GetBytes(args.Length > 0 ? args[0] : "Hello, FTDI!"));
        var echo = FT_Wrapper.Read(pHandle, FT_Wrapper.QueueBufferCount(pHandle));
        Console.WriteLine($"Read back: {Encoding.ASCII.GetString(echo)}");
        FT_Wrapper.CloseDevice(pHandle);
        return 0;
    }
}
