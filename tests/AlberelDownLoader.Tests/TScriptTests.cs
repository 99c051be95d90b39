/*
 * Scripts run as users run them: AlberelDownLoader.exe against the device stand-in over a socat
 * pty, one test a script command, then the runs that must end with -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using TortaDex;
using Xunit;

namespace AlberelDownLoader.Tests
{
    public class TScriptTests
    {
        private const int Failed = 255;     // -1 as the shell sees it

        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void ExampleScriptDownloadsAndVerifies()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit())
            {
                File.Copy(Path.Combine(TDeviceLine.BinFolder, "DownloadScript.txt"), Path.Combine(line.Folder, "DownloadScript.txt"));
                Assert.Equal(0, line.RunProgram("DownloadScript.txt " + line.Port + " 19200"));
                Assert.Contains("Recieved: Hello", line.Output);
                // Compressed frames reach the unit, each extended address record after a flush
                Assert.Equal(6, Count(line.UnitOutput, "< #"));
                Assert.Contains("> [End]", line.UnitOutput);
                Assert.Contains("Download 100% complete", line.Output);
                Assert.Contains("Download verified", line.Output);
            }
        }

        [Fact]
        public void RejectedRunsEndWithMinusOne()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                Assert.Equal(Failed, line.Run("~TestExist missing.hex", "~Message not reached"));
                Assert.Contains("File: missing.hex does not exist", line.Output);
                Assert.DoesNotContain("not reached", line.Output);
                Assert.Equal(Failed, line.RunProgram("script.txt 99 19200"));
                Assert.Contains("Port: 99 not available", line.Output);
                Assert.Equal(Failed, line.RunProgram("nothing.txt " + line.Port));
                Assert.Contains("Script file nothing.txt does not exist", line.Output);
                Assert.Equal(Failed, line.Run());
                Assert.Contains("Script file is empty", line.Output);
                // The whole script is checked before its first line runs
                foreach (string bad in new string[] {"~Bogus", "~WaitForMsg soon OK 2", "~Download a.hex Zip", ""})
                {
                    Assert.Equal(Failed, line.Run("~Message started", bad));
                    Assert.Contains("has invalid syntax", line.Output);
                    Assert.DoesNotContain("started", line.Output);
                }
            }
        }

        [Fact]
        public void DelayPauses()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(0, line.Run("~Delay 3000", "~Message after"));
                Assert.True(watch.ElapsedMilliseconds >= 3000);
                Assert.Contains(" after", line.Output);
            }
        }

        [Fact]
        public void SetBaudReopensAtTheRate()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit())
            {
                Assert.Equal(0, line.Run("~SetBaud 9600", "Ping", "~WaitForMsg 3000 Ping"));
                Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + Path.Combine(TDeviceLine.PortFolder, "COM" + line.Port) + " speed")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.Equal("9600", stty.StandardOutput.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void AutoBaudFindsTheUnit()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit())
            {
                Assert.Equal(0, line.Run("~AutoBaud", "~Message after"));
                Assert.Contains("Autobaud set bit rate to: 19200", line.Output);
                Assert.Contains(" after", line.Output);
            }
        }

        [Fact]
        public void AutoBaudWithoutUnitFallsBackTo19200()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                Assert.Equal(0, line.Run("~AutoBaud", "~Message after"));
                Assert.Contains("Autobaud failed.  Assuming 19200 baud rate", line.Output);
                Assert.Contains(" after", line.Output);
            }
        }

        [Fact]
        public void ResumeOnErrorGoesOnAndCancelOnErrorEnds()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit())
            {
                // A record cut short, as the first line and after an acknowledged one
                File.WriteAllLines(Path.Combine(line.Folder, "Short.hex"), new string[] {":1000000000"});
                File.WriteAllLines(Path.Combine(line.Folder, "Cut.hex"), new string[] {":020000040012E8", ":1000000000", ":00000001FF"});
                Assert.Equal(Failed, line.Run("~ResumeOnError", "~TestExist missing.hex", "~Message resumed",
                    "~Download missing.hex", "hello there", "~WaitForMsg 2000 hello",
                    "~Download Short.hex", "~Download Cut.hex", "hello again", "~WaitForMsg 2000 again",
                    "~CancelOnError", "~TestExist missing.hex", "~Message not reached"));
                Assert.Contains(" resumed", line.Output);
                // A download that could not start or go on leaves the engine hearing the unit
                Assert.Contains("Recieved: hello in hello there", line.Output);
                Assert.Equal(2, Count(line.Output, "Download failed:"));
                Assert.Contains("Recieved: again in hello again", line.Output);
                Assert.DoesNotContain("Timed out", line.Output);
                Assert.DoesNotContain("not reached", line.Output);
            }
        }

        [Fact]
        public void ExpectEchoToleratesTheUnitsEcho()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit("--echo"))
            {
                Assert.Equal(0, line.Run("~ExpectEcho", "~Download Example.hex", "~VerifyChecksum"));
                // No frame was sent twice
                Assert.Equal(6, Count(line.UnitOutput, "< #"));
            }
        }

        [Fact]
        public void RetrySetsTheErrorLimit()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit("--echo"))
            {
                // Without ~ExpectEcho each echo is an error reply; a limit of 0 allows no resend
                Assert.Equal(Failed, line.Run("~Retry 0", "~Download Example.hex", "~Message not reached"));
                Assert.Contains("Download failed:Error Limit Exceeded", line.Output);
                Assert.Equal(1, Count(line.UnitOutput, "< #"));
            }
        }

        [Fact]
        public void DownloadResendsOnTimeOut()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                Assert.Equal(Failed, line.Run("~Retry 1", "~Download Example.hex"));
                Assert.Equal(2, Count(line.Output, "Response timeout"));
                Assert.Contains("Download failed:Error Limit Exceeded", line.Output);
            }
        }

        [Fact]
        public void TwoDownloadsEachSendTheirOwnFile()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit())
            {
                // The same addresses as Example.hex, other bytes
                File.WriteAllLines(Path.Combine(line.Folder, "Second.hex"), new string[] {
                    ":020000040012E8", "",
                    ":18000000606162636465666768696A6B6C6D6E6F7071727374757677D4",
                    ":1800180078797A7B7C7D7E7F808182838485868788898A8B8C8D8E8F7C",
                    ":00000001FF"});
                Assert.Equal(0, line.Run("~Download Example.hex", "~Download Second.hex NoCompression", "~VerifyChecksum"));
                Assert.Contains("< :18000000606162", line.UnitOutput);
                Assert.Equal(2, Count(line.UnitOutput, "> [End]"));
            }
        }

        [Fact]
        public void WaitForMsgResendsThenFails()
        {
            using (TDeviceLine line = new TDeviceLine().StartUnit())
            {
                Assert.Equal(Failed, line.Run("Ping", "~WaitForMsg 500 Pong 2", "~Message not reached"));
                Assert.Equal(3, Count(line.Output, "Timed out waiting for: Pong"));
                Assert.Equal(3, Count(line.UnitOutput, "< Ping"));
                Assert.DoesNotContain("not reached", line.Output);
            }
        }

        [Fact]
        public void VerifyChecksumFailsOnAnotherImage()
        {
            // The unit keeps the image at another base, so its checksum differs
            using (TDeviceLine line = new TDeviceLine().StartUnit("--base", "100000"))
            {
                Assert.Equal(Failed, line.Run("~Download Example.hex", "~VerifyChecksum", "~Message not reached"));
                Assert.Contains(" != 7E858C93", line.Output);
                Assert.DoesNotContain("not reached", line.Output);
                // The run ends once, though the checksum's time-out passes after it
                Assert.Equal(1, RunEngine(line, 6000, null, "~Download Example.hex", "~VerifyChecksum"));
            }
        }

        /// <summary>
        /// The message loop that in-process runs share, as Mono ends only the first loop thread.
        /// </summary>
        private static readonly Form FLoopForm = StartLoop();

        private static Form StartLoop()
        {
            Form loopForm = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread loop = new Thread(() =>
            {
                loopForm = new Form();
                IntPtr handle = loopForm.Handle;
                ready.Set();
                Application.Run();
            });
            loop.IsBackground = true;
            loop.SetApartmentState(ApartmentState.STA);
            loop.Start();
            ready.WaitOne();
            return loopForm;
        }

        /// <summary>
        /// Runs the engine in this process on a message loop, as the program does, until linger ms
        /// after its first OnFinished; started sees the engine after its first command. Returns how
        /// often OnFinished was raised by then.
        /// </summary>
        private static int RunEngine(TDeviceLine line, int linger, Action<TScriptEngine> started, params string[] script)
        {
            string file = Path.Combine(line.Folder, "script.txt");
            File.WriteAllLines(file, script);
            int count = 0;
            FLoopForm.Invoke(new MethodInvoker(() =>
            {
                TScriptEngine engine = new TScriptEngine(file, line.Port);
                engine.OnFinished += () => count++;
                engine.DoNextCommand();
                if (started != null)
                    started(engine);
            }));
            TDeviceLine.WaitFor(() => count > 0, 30000);
            Assert.True(count > 0, "The run did not finish");
            Thread.Sleep(linger);
            return count;
        }

        [Fact]
        public void DlconGoesOnAfterItsWait()
        {
            using (TDeviceLine line = new TDeviceLine())
            {
                double interval = 0;
                TScriptEngine engine = null;
                RunEngine(line, 1, started =>
                {
                    engine = started;
                    // The 300 s wait, cut short: a new interval restarts the running timer
                    System.Timers.Timer timer = (System.Timers.Timer)typeof(TScriptEngine)
                        .GetField("FTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(started);
                    interval = timer.Interval;
                    timer.Interval = 200;
                }, "~Dlcon x", "~Message after");
                Assert.Equal(300000, interval);
                Assert.True(engine.Success);
            }
        }
    }
}
