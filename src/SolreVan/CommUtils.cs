/*
 * Probes whether a numbered serial port can be opened, and builds the two Windows device names for
 * it. IsPortAvailable tries the plain name first and then the device-namespace form, and sorts the
 * result into available, unavailable or absent. It keeps no state and always closes any probe
 * handle it opened.
 */
using System;

namespace SolreVan
{
    /// <summary>
    /// Provides functions utilities for COM port initialization.
    /// </summary>
    public class CommUtils
    {
        /// <summary>
        /// Create a standard Windows COM port name from port number.
        /// </summary>
        /// <param name="Port">The port number.</param>
        /// <returns>Ex.: "COM4"</returns>
        public static string PortName(int Port)
        {
            // For Port 4 this yields "COM4". No range check is made, so 0 or a negative number
            // produces a name that Windows will not open.
            return "COM" + Port.ToString();
        }

        /// <summary>
        /// Create the alternate Windows COM port name from port number (comx, x >= 10).
        /// </summary>
        /// <param name="Port">The port number.</param>
        /// <returns>Ex.: "\\.COM12"</returns>
        public static string AltPortName(int Port)
        {
            // The escaped literal is the four characters backslash, backslash, dot, backslash, so
            // Port 12 yields \\.\COM12. Windows needs this device-namespace form for ports
            // numbered 10 and above.
            return "\\\\.\\COM" + Port.ToString();
        }

        /// <summary>
        /// Checks if a port is available. Ports that are busy,
        /// and ports that the OS does't recognize as available,
        /// are all deemed unavailable. Ports that are absent,
        /// (not connected) shall also be reported as unavailable.
        /// </summary>
        /// <param name="Port">The port whose status to query.</param>
        public static PortStatus IsPortAvailable(int Port)
        {
            // The port is opened with share mode 0, which is exclusive, so this fails whenever
            // another handle already holds the port.
            IntPtr h = Win32Com.CreateFile(PortName(Port),
                                           Win32Com.GENERIC_READ | Win32Com.GENERIC_WRITE,
                                           0, IntPtr.Zero,
                                           Win32Com.OPEN_EXISTING,
                                           0x40000000, // FILE_FLAG_OVERLAPPED
                                           IntPtr.Zero);
            if (h == (IntPtr)Win32Com.INVALID_HANDLE_VALUE)
            {
                // Access denied means the port exists but is held elsewhere, so it is reported
                // busy without trying the alternate name.
                if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == Win32Com.ERROR_ACCESS_DENIED)
                    return PortStatus.unavailable;

                h = Win32Com.CreateFile(AltPortName(Port),
                                           Win32Com.GENERIC_READ | Win32Com.GENERIC_WRITE,
                                           0, IntPtr.Zero,
                                           Win32Com.OPEN_EXISTING,
                                           0x40000000, // FILE_FLAG_OVERLAPPED
                                           IntPtr.Zero);
                if (h == (IntPtr)Win32Com.INVALID_HANDLE_VALUE)
                {
                    if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == Win32Com.ERROR_ACCESS_DENIED)
                        return PortStatus.unavailable;

                    // Any other failure on both names is treated as no such device.
                    return PortStatus.absent;
                }
            }

            // The probe handle is closed at once so that it cannot block the real open that
            // follows.
            Win32Com.CloseHandle(h);
            return PortStatus.available;
        }
    }

}
