/*
 * Test helper: one serial line for one test, as a user sets it up. A socat pty pair in a folder
 * shared by the whole run (the kernel32 stand-in reads it from COMPORTS), COMn for the program
 * and COMn.unit for the far end, with the device stand-in there when started. Run starts
 * AlberelDownLoader.exe on a script against the line, in the test's own folder, as README does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace AlberelDownLoader.Tests
{
    public class TDeviceLine : IDisposable
    {
        public static readonly string BinFolder = Path.GetDirectoryName(typeof(TDeviceLine).Assembly.Location);
        public static readonly string PortFolder = MakePortFolder();
        private static int FNextPort = 10;

        public readonly int Port = Interlocked.Increment(ref FNextPort);
        public readonly string Folder = Path.Combine(PortFolder, "test" + Guid.NewGuid().ToString("N"));
        public string Output;
        private StringBuilder FUnitOutput = new StringBuilder();
        private Process FSocat;
        private Process FUnit;

        private static string MakePortFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "comports" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("COMPORTS", folder);
            return folder;
        }

        public TDeviceLine()
        {
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(BinFolder, "Example.hex"), Path.Combine(Folder, "Example.hex"));
            FSocat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={0}.unit",
                Path.Combine(PortFolder, "COM" + Port)));
            WaitFor(() => File.Exists(UnitEnd), 5000);
        }

        public string UnitEnd { get { return Path.Combine(PortFolder, "COM" + Port + ".unit"); } }

        public string UnitOutput { get { lock (FUnitOutput) return FUnitOutput.ToString(); } }

        /// <summary>
        /// Starts the device stand-in on the far end and waits until it listens.
        /// </summary>
        public TDeviceLine StartUnit(params string[] options)
        {
            FUnit = Start("DeviceStandIn.exe", "\"" + UnitEnd + "\" " + string.Join(" ", options), FUnitOutput);
            WaitFor(() => UnitOutput.Contains("Listening"), 10000);
            return this;
        }

        /// <summary>
        /// Runs the program on a script of these lines against this line; returns its exit code.
        /// </summary>
        public int Run(params string[] scriptLines)
        {
            File.WriteAllLines(Path.Combine(Folder, "script.txt"), scriptLines);
            return RunProgram("script.txt " + Port + " 19200");
        }

        public int RunProgram(string arguments)
        {
            return RunExe("AlberelDownLoader.exe", arguments);
        }

        public int RunExe(string exe, string arguments)
        {
            StringBuilder output = new StringBuilder();
            Process program = Start(exe, arguments, output);
            bool exited = program.WaitForExit(120000);
            if (!exited)
                program.Kill();
            program.WaitForExit();
            Output = output.ToString();
            Xunit.Assert.True(exited, "The program did not finish: " + Output);
            return program.ExitCode;
        }

        private Process Start(string exe, string arguments, StringBuilder output)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinFolder, exe) + "\" " + arguments);
            info.WorkingDirectory = Folder;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process p = Process.Start(info);
            p.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(20);
        }

        public void Dispose()
        {
            foreach (Process p in new Process[] {FUnit, FSocat})
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            Directory.Delete(Folder, true);
            // A killed socat leaves its links behind
            File.Delete(UnitEnd);
            File.Delete(Path.Combine(PortFolder, "COM" + Port));
        }
    }
}
