/*
 * SolreVan's rules through its real classes, the port over a socat pty with the kernel32
 * stand-in, grouped by class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SolreVan;
using Xunit;

namespace AlberelDownLoader.Tests
{
    /// <summary>
    /// What a library caller hands the port instead of a form: runs each poll on the timer's thread.
    /// </summary>
    public class TDirectInvoke : ISynchronizeInvoke
    {
        /// <summary>
        /// Returning false reports that no marshalling is needed, so a caller that checks this
        /// property can run the delegate on its own thread, here the poll timer's.
        /// </summary>
        public bool InvokeRequired { get { return false; } }
        /// <summary>
        /// Locking this instance serialises handlers invoked from different threads, so the tests'
        /// list appends and counters never run at once. DynamicInvoke passes the arguments through
        /// and wraps any exception a handler throws in TargetInvocationException.
        /// </summary>
        public object Invoke(Delegate method, object[] args) { lock (this) return method.DynamicInvoke(args); }
        /// <summary>
        /// Only synchronous Invoke is offered: BeginInvoke and EndInvoke throw
        /// NotSupportedException, so these tests pass only if the port never calls them.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object[] args) { throw new NotSupportedException(); }
        public object EndInvoke(IAsyncResult result) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Each test drives the port through a TDeviceLine. The port opens the line by its Port number,
    /// while the test reads or writes the line's UnitEnd path to play the device.
    /// </summary>
    public class TComPortDotNetTests
    {
        [Fact]
        public void ReceivedBytesBecomeLines()
        {
            using (TDeviceLine line = new TDeviceLine())
            using (FileStream unit = new FileStream(line.UnitEnd, FileMode.Open, FileAccess.Write))
            {
                TComPortDotNet port = new TComPortDotNet(line.Port, 19200, new TDirectInvoke());
                List<string> lines = new List<string>();
                port.OnRxLineEvent += (sender, s) => lines.Add(s);
                port.Open();
                // The text mixes every line ending (CR, LF, CRLF and LF CR) and stops mid-word.
                // The expected result shows that each ending closes exactly one line, that CRLF
                // and LF CR add no empty line, and that "fi" is held back until more bytes come.
                Write(unit, "one\rtwo\nthree\r\nfour\n\rfi");
                // The pause lets the first chunk be read on its own before the rest is written, so
                // the split word really spans two reads.
                Thread.Sleep(300);
                // The second read ends the split line; tab, DEL and 01 are mapped
                Write(unit, "ve\t\x7f\x01\r\n");
                // Five lines are expected, so the wait condition matches the length of the
                // asserted array.
                TDeviceLine.WaitFor(() => lines.Count >= 5, 5000);
                port.Close();
                // The last entry shows that tab, DEL and 0x01 arrive as ')', '~' and '!', and that
                // the CRLF after them ends "five".
                Assert.Equal(new string[] {"one", "two", "three", "four", "five)~!"}, lines);
            }
        }

        /// <summary>
        /// ISO-8859-1 maps each character from U+0000 to U+00FF to the single byte of the same
        /// value, so escapes such as \x7f and \xFE reach the line unchanged. Flush pushes the bytes
        /// out at once instead of leaving them in FileStream's buffer.
        /// </summary>
        internal static void Write(FileStream unit, string text)
        {
            byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(text);
            unit.Write(bytes, 0, bytes.Length);
            unit.Flush();
        }

        [Fact]
        public void SendDataReachesTheFarEndAndRaisesOnTxData()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                TComPortDotNet port = new TComPortDotNet(line.Port, 19200, new TDirectInvoke());
                // The bytes cover zero, DEL, the top value and CR, so the test expects sending to
                // pass every byte through untranslated.
                byte[] data = new byte[] {0x00, 0x7F, 0xFF, 0x0D};
                byte[] raised = null;
                port.OnTxDataEvent += (sender, d) => raised = d;
                port.Open();
                port.SendData(data);
                port.Close();
                // Assert.Same checks that the event hands out the very array given to SendData,
                // not a copy.
                Assert.Same(data, raised);
                byte[] received = new byte[4];
                // The far end is opened only after Close, so the test expects the sent bytes still
                // waiting on the line. The loop keeps reading because Read may return fewer bytes
                // than asked for.
                using (FileStream unit = new FileStream(line.UnitEnd, FileMode.Open, FileAccess.Read))
                    for (int n = 0; n < 4; )
                        n += unit.Read(received, n, 4 - n);
                Assert.Equal(data, received);
            }
        }

        [Fact]
        public void OpenWithAnotherPortMovesToIt()
        {
            using (TDeviceLine first = new TDeviceLine())
            using (TDeviceLine second = new TDeviceLine())
            {
                TComPortDotNet port = new TComPortDotNet(first.Port, 19200, new TDirectInvoke());
                port.Open();
                // Calling Open with another number and rate while already open is expected to
                // release the first line, which then reads as available, and to set the second to
                // 9600.
                port.Open(second.Port, 9600);
                PortStatus firstStatus = CommUtils.IsPortAvailable(first.Port);
                // stty -F prints the current speed of the named device file. Its trimmed output is
                // compared as text with "9600".
                Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + Path.Combine(TDeviceLine.PortFolder, "COM" + second.Port) + " speed")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                string secondSpeed = stty.StandardOutput.ReadToEnd().Trim();
                port.Close();
                Assert.Equal(PortStatus.available, firstStatus);
                Assert.Equal("9600", secondSpeed);
            }
        }

        [Fact]
        public void ReadFailureClosesAndRaisesOnRxException()
        {
            // No using block here, because the test disposes the line itself while the port is
            // still open.
            TDeviceLine line = new TDeviceLine();
            TComPortDotNet port = new TComPortDotNet(line.Port, 19200, new TDirectInvoke());
            Exception error = null;
            port.OnRxExceptionEvent += (sender, e) => error = e;
            port.Open();
            // The line goes away under the open port
            line.Dispose();
            // The test expects the failed read to surface as CommPortException through
            // OnRxExceptionEvent, with the port left closed afterwards.
            TDeviceLine.WaitFor(() => error != null, 5000);
            Assert.IsType<CommPortException>(error);
            Assert.False(port.IsOpen);
        }
    }

    public class TComPortLoggerTests
    {
        [Fact]
        public void TextModeLogsSentAndReceivedLinesExceptWhilePaused()
        {
            // The unit started here sends back each line it receives, as the waits on echoes show.
            using (TDeviceLine line = new TDeviceLine().StartUnit())
            {
                TComPortDotNet port = new TComPortDotNet(line.Port, 19200, new TDirectInvoke());
                TComPortLogger logger = new TComPortLogger(port);
                List<string> echoes = new List<string>();
                port.OnRxLineEvent += (sender, s) => echoes.Add(s);
                string name = Path.Combine(line.Folder, "traffic.log");
                // An existing traffic.log makes the logger choose a new name, and the next assert
                // expects traffic0.log, leaving the older file untouched.
                File.WriteAllText(name, "an older log");
                port.Open();
                logger.StartLogging(name);
                Assert.Equal(Path.Combine(line.Folder, "traffic0.log"), logger.LogFileName);
                port.SendStringCRLF("Ping");
                TDeviceLine.WaitFor(() => echoes.Contains("Ping"), 5000);
                logger.Pause();
                port.SendStringCRLF("Hidden");
                TDeviceLine.WaitFor(() => echoes.Contains("Hidden"), 5000);
                logger.Resume();
                logger.InsertMessage("Note");
                logger.StopLogging();
                port.Close();
                // "Ping" appears twice, once as sent and once as echoed. "Hidden" is missing both
                // ways because it passed while paused, and "Note" was inserted after Resume.
                Assert.Equal(new string[] {"Ping", "Ping", "Note"}, File.ReadAllLines(logger.LogFileName));
            }
        }

        [Fact]
        public void BinaryModeLogsRawBytes()
        {
            using (TDeviceLine line = new TDeviceLine())
            using (FileStream unit = new FileStream(line.UnitEnd, FileMode.Open, FileAccess.Write))
            {
                TComPortDotNet port = new TComPortDotNet(line.Port, 19200, new TDirectInvoke());
                TComPortLogger logger = new TComPortLogger(port);
                int count = 0;
                // BinaryMode is set before StartLogging, so the whole log is written as raw bytes.
                logger.BinaryMode = true;
                port.OnRxDataEvent += (sender, data) => count += data.Length;
                port.Open();
                logger.StartLogging(Path.Combine(line.Folder, "raw.log"));
                TComPortDotNetTests.Write(unit, "A\0\xFE\r\n");
                // The count from OnRxDataEvent tells the test that all five bytes were received
                // before logging stops.
                TDeviceLine.WaitFor(() => count >= 5, 5000);
                logger.StopLogging();
                port.Close();
                // NUL, 0xFE and the CRLF land in the file byte for byte, with no line handling.
                Assert.Equal(new byte[] {0x41, 0x00, 0xFE, 0x0D, 0x0A}, File.ReadAllBytes(logger.LogFileName));
            }
        }

        [Fact]
        public void PausedOrSwitchedLogKeepsItsLinesOnRestartAndStop()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                // The port is never opened here, so only InsertMessage puts text in the logs.
                TComPortLogger logger = new TComPortLogger(new TComPortDotNet(line.Port, 19200, new TDirectInvoke()));
                string[] names = new string[3];
                for (int i = 0; i < 3; i++)
                    names[i] = Path.Combine(line.Folder, "log" + i + ".log");
                // Started again while paused: the open log goes on
                logger.StartLogging(names[0]);
                logger.InsertMessage("One");
                logger.Pause();
                // StartLogging without a name while paused is expected to keep the open log, and
                // the next assert checks that the file name has not changed.
                logger.StartLogging();
                logger.Resume();
                logger.StopLogging();
                Assert.Equal(names[0], logger.LogFileName);
                // Stopped while paused
                logger.StartLogging(names[1]);
                logger.InsertMessage("Two");
                logger.Pause();
                logger.StopLogging();
                logger.Resume();
                // Stopped after a switch to binary mode
                logger.StartLogging(names[2]);
                logger.InsertMessage("Three");
                logger.BinaryMode = true;
                logger.StopLogging();
                // Each file holds just its own message. This shows that restarting while paused,
                // stopping while paused, and switching to binary mode each keep the lines already
                // written.
                Assert.Equal(new string[] {"One", "Two", "Three"}, Array.ConvertAll(names, name => File.ReadAllText(name).Trim()));
            }
        }
    }

    public class TLogPortManagerTests
    {
        [Fact]
        public void QueryFillsTheFieldsFromTheRidReply()
        {
            // The reply is five comma-separated fields. The asserts show fields 1, 2, 3 and 5
            // ending up in Model, FirmwareVersion, BootloaderVersion and SerialNumber, while the
            // fourth is not checked.
            using (TDeviceLine line = new TDeviceLine().StartUnit("--rid", "Raven,2.1,1.4,ARM7,12345"))
            {
                TComPortDotNet port = new TComPortDotNet(line.Port, 19200, new TDirectInvoke());
                TLogPortManager manager = new TLogPortManager(port);
                int changes = 0;
                manager.OnLogPortInfoChange += sender => changes++;
                manager.QueryAndPopulateFields();
                TDeviceLine.WaitFor(() => changes > 0, 5000);
                port.Close();
                // Exactly one change event is expected for one query.
                Assert.Equal(1, changes);
                Assert.Equal("Raven", manager.Model);
                Assert.Equal("2.1", manager.FirmwareVersion);
                Assert.Equal("1.4", manager.BootloaderVersion);
                Assert.Equal("12345", manager.SerialNumber);
            }
        }

        [Fact]
        public void QueryWithoutDeviceSaysSo()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                TComPortDotNet port = new TComPortDotNet(line.Port, 19200, new TDirectInvoke());
                TLogPortManager manager = new TLogPortManager(port);
                // Console output is captured to catch the no-response message. The finally block
                // restores the real writer even if the wait throws.
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                Console.SetOut(output);
                try
                {
                    manager.QueryAndPopulateFields();
                    TDeviceLine.WaitFor(() => output.ToString().Contains("No response to RID query from device"), 5000);
                }
                finally
                {
                    Console.SetOut(console);
                    port.Close();
                }
                Assert.Contains("No response to RID query from device", output.ToString());
                // With no reply, Model stays null.
                Assert.Null(manager.Model);
            }
        }

        [Fact]
        public void FilePathKeepsTheDriveAndReplacesIllegalCharacters()
        {
            // Port 1 is never opened; only the FilePath setter runs.
            TLogPortManager manager = new TLogPortManager(new TComPortDotNet(1, 19200, new TDirectInvoke()));
            manager.FilePath = "C:logs/a*b?c\"d<e>f|g:h";
            // Worked example: the leading "C:" is kept as a drive, while /, *, ?, ", <, >, | and
            // the later : each become '_'.
            Assert.Equal("C:logs_a_b_c_d_e_f_g_h", manager.FilePath);
            manager.FilePath = "logs\\unit:1";
            // A backslash survives as a separator, but a colon outside the drive position is
            // replaced.
            Assert.Equal("logs\\unit_1", manager.FilePath);
        }

        [Fact]
        public void DeviceLogExampleLogsUnderTheDevicesName()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit("--rid", "Raven,2.1,1.4,ARM7,12345"))
            {
                Directory.CreateDirectory(Path.Combine(line.Folder, "logs"));
                // The arguments are the port number and the log folder, and exit code 0 is
                // expected.
                Assert.Equal(0, line.RunExe("DeviceLog.exe", line.Port + " logs"));
                Assert.Contains("Model: Raven", line.Output);
                Assert.Contains("SerialNumber: 12345", line.Output);
                // The expected name starts with a space, then the model, "sn" plus the serial, "v"
                // plus the firmware and "COM" plus the port, all taken from the reply fields.
                string log = File.ReadAllText(Path.Combine(line.Folder, "logs", " Raven sn12345 v2.1 COM" + line.Port + ".log"));
                // Both the outgoing $PSLIQ,AUT sentence and the full RID reply are expected in the
                // log.
                Assert.Contains("$PSLIQ,AUT", log);
                Assert.Contains("$PSLIR,RID,Raven,2.1,1.4,ARM7,12345", log);
            }
        }
    }

    public class TCommSettingsTests
    {
        [Fact]
        public void XmlKeepsTheValuesAndBadXmlGivesNull()
        {
            TCommSettings settings = new TCommSettings();
            settings.port = 7;
            settings.baudRate = 9600;
            settings.parity = Parity.even;
            settings.stopBits = StopBits.two;
            MemoryStream stream = new MemoryStream();
            settings.SaveAsXML(stream);
            stream.Position = 0;
            TCommSettings loaded = TCommSettings.LoadFromXML(stream);
            Assert.Equal(7, loaded.port);
            Assert.Equal(9600, loaded.baudRate);
            Assert.Equal(Parity.even, loaded.parity);
            Assert.Equal(StopBits.two, loaded.stopBits);
            // Truncated XML is expected to give null rather than throw.
            Assert.Null(TCommSettings.LoadFromXML(new MemoryStream(Encoding.UTF8.GetBytes("<TCommSettings><port>x"))));
        }
    }

    public class TCommUtilsTests
    {
        [Fact]
        public void IsPortAvailableTellsAvailableBusyAndAbsent()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                Assert.Equal(PortStatus.available, CommUtils.IsPortAvailable(line.Port));
                TComPortDotNet port = new TComPortDotNet(line.Port, 19200, new TDirectInvoke());
                port.Open();
                // While this process holds the line, CommUtils reports it unavailable, yet
                // Available() on the owning port still reports available.
                Assert.Equal(PortStatus.unavailable, CommUtils.IsPortAvailable(line.Port));
                Assert.Equal(PortStatus.available, port.Available());
                port.Close();
                // No line exists for number 99, so it reads as absent.
                Assert.Equal(PortStatus.absent, CommUtils.IsPortAvailable(99));
            }
        }
    }
}
