/*
 * Writes the traffic of one serial port to a log file. It subscribes to the port's transmit-line
 * event and to either its received-line or its received-data event. The Logging property is the
 * switch: turning it on picks a free file name and opens a text or binary writer, and turning it
 * off flushes and closes them. The pause flag mutes writing without closing the file. The handlers
 * and InsertMessage all write to the open writer, and any write error stops logging and shows a
 * message box.
 */
using System;

using System.IO;
using IO = System.IO;
using System.Windows.Forms;

namespace SolreVan
{
    /// <summary>
    /// TComPortLogger logs all transmitted and received strings from/to a COM port.
    /// </summary>
    public class TComPortLogger
    {
        private ICommPort FCommPort = null;
        private string FLogFileName = null;
        private bool FLogging = false;
        private FileStream FLogFile = null;
        private StreamWriter FLogFileWriter = null;
        private bool FBinaryMode = false;
        private BinaryWriter FBinaryFileWriter = null;
        /// <summary>
        /// While paused, the Logging getter reports false. Both InsertMessage and the data handler
        /// check that getter before writing.
        /// </summary>
        private bool FPaused = false;
 
       /// <summary>
        /// Constructs a new object of a TComPortLogger object, using a particular com port object.
        /// </summary>
        /// <param name="ACommPort">The com port object to log</param>
        public TComPortLogger(ICommPort ACommPort)
        {
            CommPort = ACommPort;
        }

        ~TComPortLogger()
        {
            // Detaching from the port also turns logging off, because the setter stops logging
            // whenever the port changes.
            CommPort = null;
            Logging = false;
        }

        /// <summary>
        /// Setting a different com port stops the logging and attaches the logger
        /// to the events of the new port.
        /// </summary>
        public ICommPort CommPort
        {
            get { return FCommPort; }
            set {
                // This runs before the handlers are moved, so the file is closed while still
                // attached to the old port.
                if (FCommPort != value) Logging = false;
                if (FCommPort != null)
                {
                    // Removing with a new delegate instance works because delegates compare equal
                    // when they share the same target and method.
                    FCommPort.OnTxLineEvent -= new TOnTxLineDelegate(this.CommPort_OnRxTxLine);
                    // The current mode decides which receive event was subscribed, so the same
                    // choice is used to detach.
                    if (BinaryMode)
                        FCommPort.OnRxDataEvent -= new TOnRxDataDelegate(this.CommPort_OnRxDataEvent);
                    else
                        FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.CommPort_OnRxTxLine);
                }
                FCommPort = value;
                if (FCommPort != null)
                {
                    // Transmit lines are always logged; only the receive side depends on the mode.
                    FCommPort.OnTxLineEvent += new TOnTxLineDelegate(this.CommPort_OnRxTxLine);
                    if (BinaryMode)
                        FCommPort.OnRxDataEvent += new TOnRxDataDelegate(this.CommPort_OnRxDataEvent);
                    else
                        FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.CommPort_OnRxTxLine);
                }
            }
        }

        public bool BinaryMode
        {
            get { return FBinaryMode; }
            set
            {
                FBinaryMode = value;
                // With no port attached, the CommPort setter subscribes by this mode later.
                if (FCommPort == null) return;
                // Both receive handlers are removed first, whichever was attached, so switching
                // modes never leaves both subscribed.
                FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(this.CommPort_OnRxTxLine);
                FCommPort.OnRxDataEvent -= new TOnRxDataDelegate(this.CommPort_OnRxDataEvent);
                if (FBinaryMode)
                    FCommPort.OnRxDataEvent += new TOnRxDataDelegate(this.CommPort_OnRxDataEvent);
                else
                    FCommPort.OnRxLineEvent += new TOnRxLineDelegate(this.CommPort_OnRxTxLine);
            }
        }

        /// <summary>
        /// Inserts an arbitrary message in the log file.
        /// </summary>
        /// <param name="msg">The message to insert</param>
        public void InsertMessage(string msg)
        {
            if (Logging)
            {
                try
                {
                    if (BinaryMode)
                    {
                        // BinaryWriter.Write(char[]) encodes the characters with the writer's
                        // encoding. The CR and LF follow as separate chars, so messages are
                        // separated like text lines.
                        this.FBinaryFileWriter.Write(msg.ToCharArray());
                        FBinaryFileWriter.Write('\r');
                        FBinaryFileWriter.Write('\n');
                    }
                    else
                        this.FLogFileWriter.WriteLine(msg);
                }
                catch (Exception e)
                {
                    // Turning logging off closes the file before the message box appears, so later
                    // writes are skipped and repeated failures do not show repeated boxes.
                    Logging = false;
                    MessageBox.Show(e.Message + "\r" + e.StackTrace, "Logging exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        public void StartLogging()
        {
            Logging = true;
        }

        public void StartLogging(string ALogFileName)
        {
            LogFileName = ALogFileName;
            Logging = true;
        }

        public void StopLogging()
        {
            Logging = false;
        }

        public void Pause()
        {
            FPaused = true;
        }

        public void Resume()
        {
            FPaused = false;
        }

        /// <summary>
        /// Returns true if currently logging
        /// </summary>
        public bool Logging
        {
            // True only while a log is open and not paused.
            get { return FLogging && !FPaused; }
            set
            {
                if (value)
                {
                    // Internal_StartLogging runs before FLogging is set, so its own FLogging check
                    // sees the previous state and returns early when a log is already open, paused
                    // or not.
                    Internal_StartLogging();

                    FLogging = true;
                }
                else
                {
                    Internal_StopLogging();

                    FLogging = false;
                }
            }
        }

        /// <summary>
        /// The currently used log file name. If not yet specified the log filename is derived
        /// from the current date and the used com port (and a sequence number if a file with this name exists already).
        /// </summary>
        public string LogFileName
        {
            get { return FLogFileName; }
            set
            {
                FLogFileName = value;
                if (FLogging)
                {
                    StopLogging();
                    // Restarting closes the current file and reopens the log under the new name.
                    StartLogging();
                }
            }
        }

        private void Internal_StartLogging()
        {
            if (FLogging) return;

            // Fills in LogFileName if it is unset, and moves it to a free name before the file is
            // created.
            CreateUniqueFileName();
            // CreateNew fails if the file exists, so an existing log is never overwritten.
            FLogFile = new IO.FileStream(LogFileName, IO.FileMode.CreateNew);

            // The writer type is fixed by the mode at the moment logging starts.
            if (BinaryMode)
                FBinaryFileWriter = new System.IO.BinaryWriter(FLogFile);
            else
                FLogFileWriter = new IO.StreamWriter(FLogFile);
        }

        private void Internal_StopLogging()
        {
            // A paused log is open too, and is closed as well.
            if (!FLogging) return;

            // The writer that is open is closed, whatever the mode has been switched to since.
            if (FBinaryFileWriter != null)
            {
                try
                {
                    // Closing the writer also closes the underlying FileStream. Errors here are
                    // ignored so that the stream check below still runs.
                    FBinaryFileWriter.Flush();
                    FBinaryFileWriter.Close();
                }
                catch { };
                FBinaryFileWriter = null;
            }
            else
            {
                try
                {
                    FLogFileWriter.Flush();
                    FLogFileWriter.Close();
                }
                catch { };
                FLogFileWriter = null;
            }

            // CanWrite is false once the stream is closed, so after a successful writer close this
            // block is skipped.
            if (FLogFile.CanWrite)
            {
                FLogFile.Flush();
                FLogFile.Close();
            }

            FLogFile = null;
        }

        private void CommPort_OnRxTxLine(object sender, string msg)
        {
            InsertMessage(msg);
        }

        /// <summary>
        /// Attempts to create a unique filename from the LogFileName property.
        /// Adds a sequence number if needed to ensure uniqueness.
        /// </summary>
        private void CreateUniqueFileName()
        {
            string FileName;
            int n = 0;

            // The default name combines the current local time, in an invariant,
            // culture-independent format, with the port name such as "COM3" and a .log extension.
            if (LogFileName == null) LogFileName = DateTime.Now.ToString("yyyy_MMMM_dd HH_mm_ss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + " " + CommPort.ToString() + ".log";

            // Drops the last four characters, taken to be ".log". The sequence number goes between
            // this stem and a new ".log".
            FileName = LogFileName.Substring(0, LogFileName.Length - 4);
            // For a stem "a" with a.log and a0.log present, this tries a0.log and then a1.log,
            // stopping at the first free name. At most 10000 numbered names are tried.
            while ((n < 10000) && (IO.File.Exists(LogFileName)))
                LogFileName = FileName + n++.ToString() + ".log";

            // If the name is still taken, no free numbered name was found.
            if (IO.File.Exists(LogFileName))
                throw new Exception("Unable to create unique filename");
        }

        private void CommPort_OnRxDataEvent(object sender, byte[] data)
        {
            if (Logging)
            {
                try
                {
                    // Raw bytes are written unframed, with no timestamps or separators.
                    FBinaryFileWriter.Write(data); // Just dump binary data
                }
                catch (Exception e)
                {
                    Logging = false;
                    MessageBox.Show(e.Message + "\r" + e.StackTrace, "Logging exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

    }

}
