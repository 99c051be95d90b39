/*
 * Drives a Windows serial port through Win32 handle calls and turns its traffic into events. The
 * constructor fixes the settings and creates a polling timer. Open creates the handle, applies the
 * line settings and timeouts, sizes and purges the driver queues, and starts the timer. Each tick
 * runs PollForData on the thread of the supplied ISynchronizeInvoke; it does a non-blocking read,
 * raises the raw-byte event, and splits the bytes at CR or LF for the line event, keeping any
 * partial line in a StringBuilder between ticks. Sends write directly and raise a transmit event,
 * and Close stops the timer before releasing the handle.
 */
using System;
using System.Collections.Generic;
using System.Text;

using IO = System.IO;
using Threading = System.Threading;
using System.ComponentModel;

namespace SolreVan
{
    /// <summary>
    /// Summary description for CommPortException.
    /// </summary>
    public class CommPortException : System.ApplicationException
    {
        public CommPortException(string desc) : base(desc)
        {
        }

        /// <summary>
        /// Wraps an inner exception under a fixed message, for failures raised while receiving.
        /// </summary>
        public CommPortException(Exception e) : base("Receive Thread Exception", e)
        {
        }
    }

}
namespace SolreVan
{
    /// <summary>
    /// Implements the ICommPort interface for a .NET version of the legacy Windows TComPort object.
    /// </summary>
    public class TComPortDotNet : ICommPort
    {
        // Constants
        const int FInBufSize = 24 * 1024;   // 24 k In Buffer
        /// <summary>
        /// These sizes set both the managed buffers and the driver queue sizes requested in Open.
        /// </summary>
        const int FOutBufSize = 8 * 1024;    // 8 k Out Buffer
        // Variables
        private byte[] FInBuf;          // InBuffer For Holding Received Data
        private byte[] FOutBuf;         // OutBuffer For Holding Transmitted Data	
        private TCommSettings FCommSettings;    // Port settings (1 = COM1, 2 = COM2, ...)
        private System.Timers.Timer FReadTimer;         // Timer For Polling the Com Port
        /// <summary>
        /// Holds the characters of the line in progress. It outlives a single poll, so a line split
        /// across two reads is joined before the line event fires.
        /// </summary>
        private StringBuilder FRXStringQueue;   // Will Split the input into Rx lines. This queue collects data beewteen the carriage returns.
        /// <summary>
        /// Set on the first subscription to the raw-data event and never cleared, even after all
        /// handlers are removed.
        /// </summary>
        private bool BinaryMode = false; // In binary mode we fire the binary data event

        private TOnRxDataDelegate FOnRxDataDelegate = null;

        /// <summary>
        /// Event to signal that the serial port has reveiced some data
        /// </summary>
        public event TOnRxDataDelegate OnRxDataEvent
        {
            add
            {
                FOnRxDataDelegate += value;
                if (!BinaryMode)
                {
                    BinaryMode = true;
                    SetUpBinaryAccess();
                }
            }
            remove
            {
                FOnRxDataDelegate -= value;
            }
        }

        /// <summary>
        /// Must be non-null before the port is opened, because every timer tick calls Invoke on it.
        /// PollForData and the events it raises then run on that object's thread.
        /// </summary>
        private ISynchronizeInvoke FAsyncInvokeObject = null;   // We need a control, which derive from ISynchronizeInvoke to guarantee that the RxLine event occurs synchronous with the mainthreads.
        /// <summary>
        /// IntPtr.Zero also serves as the closed marker that IsOpen tests.
        /// </summary>
        private IntPtr FHandle;         // Handle to the com port

        private TOnRxLineDelegate OnRxLineDelegate = null;
        /// <summary>
        /// Event to signal that the serial port has received a ASCII line. A line ends with a Carriage Return and Linefeed
        /// </summary>
        public event TOnRxLineDelegate OnRxLineEvent
        {
            add
            {
                // Locking on the instance guards the combine, so concurrent subscribers do not
                // lose each other's handlers.
                lock (this) { OnRxLineDelegate += value; }
            }
            remove
            {
                lock (this) { OnRxLineDelegate -= value; }
            }
        }

        private TOnRxExceptionDelegate OnRxExceptionDelegate = null;
        /// <summary>
        /// Event to signal that the receive thread has been aborted due to an exception.
        /// Clients that want to resume receiving must re-initiaite the port.
        /// </summary>
        public event TOnRxExceptionDelegate OnRxExceptionEvent
        {
            add
            {
                lock (this) { OnRxExceptionDelegate += value; }
            }
            remove
            {
                lock (this) { OnRxExceptionDelegate -= value; }
            }
        }

        private TOnTxLineDelegate OnTxLineDelegate = null;
        /// <summary>
        /// Event to signal that the serial port has been used for transmitting a ASCII line. A line ends with a Carriage Return CR
        /// </summary>
        public event TOnTxLineDelegate OnTxLineEvent
        {
            add
            {
                lock (this) { OnTxLineDelegate += value; }
            }
            remove
            {
                lock (this) { OnTxLineDelegate -= value; }
            }
        }

        private TOnTxDataDelegate OnTxDataDelegate = null;
        /// <summary>
        /// Event to signal that the serial port has been used for transmitting a number of bytes.
        /// </summary>
        public event TOnTxDataDelegate OnTxDataEvent
        {
            add
            {
                lock (this) { OnTxDataDelegate += value; }
            }
            remove
            {
                lock (this) { OnTxDataDelegate -= value; }
            }
        }

        public TComPortDotNet(int Port, int Baud, ISynchronizeInvoke AsyncInvokeObject)
        {
            FCommSettings = new TCommSettings();
            FCommSettings.SetStandard(Port, Baud);
            FRXStringQueue = new StringBuilder();
            FAsyncInvokeObject = AsyncInvokeObject;

            FInBuf = new byte[FInBufSize];
            FOutBuf = new byte[FOutBufSize];

            // The 50 ms interval is provisional; SetupCommState recomputes it from the baud rate
            // on each open.
            FReadTimer = new System.Timers.Timer(50);
            FReadTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.FReadTimer_Elapsed);

            // Zero marks the port as closed until Open succeeds.
            FHandle = IntPtr.Zero;
        }

        ~TComPortDotNet()
        {
            // Releases the OS handle when the object is collected without an explicit Close.
            Close();
            FInBuf = null;
            FOutBuf = null;
        }



        private void SetupCommState()
        {
            // Always true here, so the non-blocking read timeouts and the timer interval are
            // always set.
            bool bDefaultTO = true; // set false to use user set timeouts
            Win32Com.DCB portDcb = new Win32Com.DCB(); // dcb structure for port properties
            Win32Com.COMMTIMEOUTS pTimeouts = new Win32Com.COMMTIMEOUTS(); // structure for timeout properties

            if (FHandle == IntPtr.Zero) return; // port not open

            // Starting from the driver's current DCB keeps any field not set below at its present
            // value.
            if (Win32Com.GetCommState(FHandle, ref portDcb)) // retrieve current settings
            {
                // The first argument turns parity checking on only for odd or even parity; the
                // remaining flags are passed as fixed values.
                portDcb.init((FCommSettings.parity == Parity.odd || FCommSettings.parity == Parity.even),
                             false, false, 0,false, true, false, false, 0);	// initialize and set for parity
                portDcb.BaudRate = FCommSettings.baudRate;
                portDcb.ByteSize = (byte)FCommSettings.dataBits;
                portDcb.Parity = (byte)FCommSettings.parity;
                portDcb.StopBits = (byte)FCommSettings.stopBits;

                if (!Win32Com.SetCommState(FHandle, ref portDcb)) // configure port
                {
                    throw new Exception("SetCommState failed. Errno: " +
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + ": " +
                        new Win32Exception().Message);
                }

                if (bDefaultTO) // default timeout settings, non blocking
                {
                    if (Win32Com.GetCommTimeouts(FHandle, out pTimeouts))
                    {

                        // With ReadIntervalTimeout at its maximum and both total read timeouts at
                        // zero, ReadFile returns at once with whatever bytes are already queued,
                        // possibly none. This is what lets a timer poll the port without blocking.
                        pTimeouts.ReadIntervalTimeout = uint.MaxValue; // timeout between characters, any inter character delay will abort the read
                        pTimeouts.ReadTotalTimeoutConstant = 0; // 0 ms
                        pTimeouts.ReadTotalTimeoutMultiplier = 0; // 0 ms
                        // This is ten bit times per character in milliseconds, plus one. At 19200
                        // baud, 10000/19200 is about 0.52, plus 1 gives 1.52, floored to 1 ms per
                        // byte, on top of the 10 ms constant below.
                        pTimeouts.WriteTotalTimeoutMultiplier = (uint)System.Math.Floor((1.0 / FCommSettings.baudRate) * 10 * 1000 + 1); // Time for 1 char in ms + 1 to avoid 0
                        pTimeouts.WriteTotalTimeoutConstant = 10; // 10 ms

                        if (!Win32Com.SetCommTimeouts(FHandle, ref pTimeouts)) // set timeouts
                            throw new Exception("SetCommTimeouts failed. Errno: " +
                                System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + ": " +
                                new Win32Exception().Message);

                        // At 19200 baud this gives about 52.08, at 9600 about 104.17, and at
                        // 115200 about 8.68.
                        double period = (1.0 / (FCommSettings.baudRate)) * 10.0 * 1000.0 * 100.0; // Number of 100ns for 1 char
                        // Values under 20 become 20; other values have 1 added and are then
                        // floored. So 52.08 becomes 53 and 8.68 becomes 20.
                        FReadTimer.Interval = (period >= 20.0) ? System.Math.Floor(period + 1) : 20.0; // Set the read time to at less 20 ms because there is no event in win* to signal a received character
                        // The interval is capped at 50, so 53 becomes 50. It always ends up
                        // between 20 and 50 ms.
                        FReadTimer.Interval = (FReadTimer.Interval>50) ? 50 : FReadTimer.Interval; // Must be smaller than 50 ms else the UI Feels clunky
                    }
                    else
                        throw new Exception("GetCommTimeouts failed. Errno: " +
                            System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + ": " +
                            new Win32Exception().Message);
                }
            }
            else
                throw new Exception("GetCommState failed. Errno: " +
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + ": " +
                    new Win32Exception().Message);
        }

        private void SetUpBinaryAccess()
        {
        }

        /// <summary>
        /// Read in what data that is pending and fire event(s) as appropriate.
        /// </summary>
        private void PollForData()
        {
            char c;
            byte[] tmpCharBuf;
            uint dwBytesRead = 0;
            int i = 0;

            // A tick that lands after Close does nothing.
            if (!IsOpen) return;

            // Reads at most one byte less than the 24 KB buffer. With the timeouts set above, this
            // returns immediately.
            if (!Win32Com.ReadFile(FHandle, FInBuf, (uint)(FInBuf.Length-1), out dwBytesRead, IntPtr.Zero))
            {
                // Closing first stops the timer, so a failing port is not polled again while the
                // exception propagates. The timer thread drops what is thrown, so clients hear of
                // it through the receive-exception event.
                this.Close();
                Exception error = new Exception("Read error: " + ToString()); // well its better than just sitting there
                if (OnRxExceptionDelegate != null)
                    OnRxExceptionDelegate.Invoke(this, new CommPortException(error));
                throw error;
            }

            // Copies only the bytes read, so handlers get an array of exactly dwBytesRead bytes,
            // which may be empty.
            tmpCharBuf = new byte[dwBytesRead];
            for (i = 0; i < dwBytesRead; i++)
                tmpCharBuf[i] = FInBuf[i];

            if (FOnRxDataDelegate != null)
            {
                try
                {
                    // The raw-data handler receives null as the sender. It is called on every
                    // poll, even when zero bytes were read.
                    FOnRxDataDelegate.Invoke(null, tmpCharBuf);
                }
                catch (Exception e)
                {
                    // Handler exceptions are written to the console and swallowed, so one faulty
                    // subscriber cannot stop the line splitting below.
                    Console.WriteLine(e.Message + "\r" + e.StackTrace);
                }
            }

            // Code below fires the OnRxLine event
            if (OnRxLineDelegate != null)
            {
                i = 0;
                while (i < dwBytesRead)
                {
                    c = (char)tmpCharBuf[i++];
                    // Either CR or LF ends a line.
                    if ((c == '\r') || (c == '\n'))  // cr or lf
                    {
                        // A CR LF or LF CR pair within the same read counts as one terminator. For
                        // the bytes A B CR LF C, the pair is consumed together, "AB" is raised,
                        // and "C" waits in the queue for the next read.
                        if (i < dwBytesRead)  // Handle LF right after CR or CR right after LF
                        {
                            c = (char)tmpCharBuf[i];
                            if ((c == '\r') || (c == '\n'))
                                i++; // Ignore LF
                        }

                        // Empty lines are never raised. This also means a terminator whose partner
                        // arrives at the start of the next read does not produce an extra empty
                        // line.
                        if (FRXStringQueue.Length > 0)
                        {
                            try
                            {
                                OnRxLineDelegate.Invoke(this, FRXStringQueue.ToString());
                            }
                            catch(Exception e) {
                                Console.WriteLine(e.Message + "\r" + e.StackTrace);
                            }
                            // The queue is cleared even when the handler threw, so the next line
                            // starts fresh.
                            FRXStringQueue.Remove(0, FRXStringQueue.Length);  // Clear FRXStringQueue
                        }
                    }
                    else
                    {
                        // Control characters are shifted into the printable range rather than
                        // dropped, so a tab (9) becomes ')' (41), and DEL (127) becomes '~'. Bytes
                        // above 127 are appended unchanged.
                        if (c == 127) c = '~'; // del, Stop(del) response from device
                        else if (c < 32) c = (char)(c + 32);

                        FRXStringQueue.Append(c); // Now we got a ASCII char which is not CR or LF append this to the out coming FRXStringQueue
                    }
                }
            }
        }

        private void FReadTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread. Invoke blocks that thread until PollForData
            // has run on the synchronizing object's thread, so event handlers can touch UI objects
            // directly.
            FAsyncInvokeObject.Invoke(new TParamlessDelegate(PollForData), null); // Invoke the Polling on the windows thread
        }

        /// <summary>
        /// Returns true if the port is open.
        /// </summary>
        public bool IsOpen { get { return (FHandle != IntPtr.Zero); } }
        public void Open()
        {
            string PortName;
            int port;

            // Stopping the timer first keeps a poll from running while the handle is being created
            // or reconfigured.
            FReadTimer.Enabled = false;

            port = FCommSettings.port;

            if (!IsOpen)
            {
                // The probe also opens and closes the port, so this check fails if another program
                // holds it.
                if (CommUtils.IsPortAvailable(FCommSettings.port) != PortStatus.available)
                    throw new CommPortException("Port: " + FCommSettings.port.ToString() + " not available"); // well its better than just sitting there

                // The test is port < 9, so ports 9 and higher use the \\.\COMn form and ports 1 to
                // 8 use the plain name.
                PortName = port < 9 ? CommUtils.PortName(port) : CommUtils.AltPortName(port); // ports below 9 dont need the alt prefix
                FHandle = Win32Com.CreateFile(PortName,
                    Win32Com.GENERIC_READ | Win32Com.GENERIC_WRITE, 0, IntPtr.Zero, Win32Com.OPEN_EXISTING,
                    Win32Com.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                // A failed create, e.g. another program took the port after the probe, leaves
                // the port closed.
                if (FHandle == (IntPtr)Win32Com.INVALID_HANDLE_VALUE)
                {
                    FHandle = IntPtr.Zero;
                    throw new CommPortException("Port: " + port.ToString() + " not available");
                }

                try
                {
                    // Must follow CreateFile, because SetupCommState does nothing while the handle is
                    // zero.
                    SetupCommState();
                    Threading.Thread.Sleep(50);
                    // Asks the driver for queues that match the managed buffer sizes: 24 KB in and 8
                    // KB out.
                    if (!Win32Com.SetupComm(FHandle, (uint)FInBufSize, (uint)FOutBufSize)) // setup internal buffers to match sizes
                    {
                        throw new Exception("Bad queue settings");
                    }
                    // Discards any bytes left over from before opening, so the first poll sees only
                    // new traffic.
                    Win32Com.PurgeComm(FHandle, Win32Com.PURGE_RXCLEAR | Win32Com.PURGE_TXCLEAR | Win32Com.PURGE_RXABORT | Win32Com.PURGE_TXABORT); // Clear all buffers and aborts
                }
                catch
                {
                    // A port that could not be set up is released, so the next Open starts afresh.
                    Close();
                    throw;
                }
            }
            else
                SetupCommState();

            // The timer restarts only when a handle exists, so a failed open leaves polling off.
            if (IsOpen) FReadTimer.Enabled = true;
        }

        /// <summary>
        /// Overloaded method for Open() above. 
        /// </summary>
        /// <param name="Port">The com port number 1,2,3,10,11, etc Other com port numbers not 
        /// recognized by Windows, such as 0 will cause the code to behave unpredictably.</param>
        /// <param name="Baud"> The baudrate, expressed as bits pr second.
        /// Possible values include, but not limited to 110, 300, 1200, 2400, 4800, 9600, 14400, 16300, 19200
        /// and so on</param>
        public void Open(int Port, int Baud)
        {
            // These changes go into the stored settings, so a later Open() without arguments
            // reuses them. If the same port is already open, Open applies them to the live
            // handle; another port number first closes the one that is open.
            if (IsOpen && FCommSettings.port != Port)
                Close();
            FCommSettings.port = Port;
            FCommSettings.baudRate = Baud;
            Open();
        }


        /// <summary>
        /// Closes the port.
        /// </summary>
        public void Close()
        {
            FReadTimer.Enabled = false;
            if (FHandle != IntPtr.Zero)
                if (!Win32Com.CloseHandle(FHandle)) // It is very (too) important that this method kills the port else all hell breaks loose
                {
                    Console.WriteLine("CloseHandle failed. Errno: " +
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + ": " + new Win32Exception().Message);
                    // Retries up to five more times, stopping at the first success.
                    for (int n = 0; n < 5; n++) // Try 5 times
                        if (Win32Com.CloseHandle(FHandle))
                            break;
                }
            // The handle is cleared whether or not CloseHandle succeeded, so IsOpen reports false
            // afterwards in every case.
            FHandle = IntPtr.Zero;
            // The 150 ms pause runs on every call, including when the port was already closed.
            Threading.Thread.Sleep(150);
        }

        /// <summary>
        /// Sends a string to the com port.
        /// </summary>
        /// <param name="s">The string to write.</param>
        public void SendString(string s)
        {
            if (IsOpen)
            {
                uint BytesWritten;
                // Each character is cast to a byte, keeping only its low 8 bits, so text is sent
                // one byte per char with no encoding step.
                byte[] buf = new byte[s.Length];
                for (int i = 0; i < s.Length; i++) buf[i] = (byte)s[i];
                Win32Com.WriteFile(FHandle, buf, (uint)(s.Length), out BytesWritten, IntPtr.Zero);

                if (OnTxLineDelegate != null)
                {
                    try
                    {
                        // Trim removes the trailing CR LF added by SendStringCRLF, so
                        // transmit-line listeners see only the text. Their exceptions are
                        // swallowed.
                        OnTxLineDelegate.Invoke(this, s.Trim());
                    }
                    catch { };
                }
            }
        }

        /// <summary>
        /// Sends a string to the com port, followed by CR/LF.
        /// </summary>
        /// <param name="s"></param>
        public void SendStringCRLF(string s)
        {
            if (IsOpen)
                SendString(s + "\r\n");
        }

        /// <summary>
        /// Sends raw bytes to the com port.
        /// </summary>
        /// <param name="data">The bytes to write.</param>
        public void SendData(byte[] data)
        {
            if (IsOpen)
            {
                uint BytesWritten;
                Win32Com.WriteFile(FHandle, data, (uint)(data.Length), out BytesWritten, IntPtr.Zero);

                if (OnTxDataDelegate != null)
                {
                    try
                    {
                        OnTxDataDelegate.Invoke(this, data);
                    }
                    catch { };
                }
            }
        }

        /// <summary>
        /// Gets or sets the settings property. These must contain a valid value before the port is opened.
        /// Setting them after the port is opened has no effect til the port is opened once more.
        /// </summary>
        public ICommSettings Settings
        {
            get { return FCommSettings; }
            set
            {
                // A null value is ignored and the current settings are kept.
                if (value != null)
                    FCommSettings = value as TCommSettings; // typecasting is a slow way to check type, but its OK here
            }
        }

        public PortStatus Available()
        {
            // An open port is reported available without probing, because the probe's exclusive
            // open would be refused while this object holds the handle.
            if (FHandle == IntPtr.Zero)
                return CommUtils.IsPortAvailable(FCommSettings.port);
            else
                return PortStatus.available;
        }

        override public string ToString()
        {
            // Always uses the plain name, for example "COM12", even for ports opened by the
            // alternate name.
            return CommUtils.PortName(FCommSettings.port);
        }
    }
}
