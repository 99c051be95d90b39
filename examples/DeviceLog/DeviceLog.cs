/*
 * Example of SolreVan as another program uses it: asks the device on a port who it is, prints the
 * answer, then logs the port's traffic for two seconds into a folder, in a file named after the
 * device. Exit code 0 when the device answered, 1 when it did not.
 * Usage: DeviceLog.exe port folder
 */
using System;
using System.Windows.Forms;
using SolreVan;

namespace DeviceLog
{
    class TDeviceLog
    {
        private static int FExitCode = 1;
        private TLogPortManager FManager;
        // Runs on the message loop, as the port's events do
        private Timer FTimer = new Timer();

        [STAThread]
        static int Main(string[] args)
        {
            Form syncForm = new Form();
            // The port raises its events on the thread of this form's handle
            IntPtr handle = syncForm.Handle;
            TDeviceLog example = new TDeviceLog();

            example.FManager = new TLogPortManager(new TComPortDotNet(Convert.ToInt32(args[0]),
                TCommSettings.DefaultBaud, syncForm));
            example.FManager.FilePath = args[1];
            example.FManager.OnLogPortInfoChange += new TOnNotifyDelegate(example.Manager_OnLogPortInfoChange);
            example.FTimer.Tick += new EventHandler(example.Timer_Tick);
            example.FTimer.Interval = 3000;
            example.FTimer.Start();
            example.FManager.QueryAndPopulateFields();
            Application.Run();
            return FExitCode;
        }

        private void Manager_OnLogPortInfoChange(object sender)
        {
            Console.WriteLine("Model: " + FManager.Model);
            Console.WriteLine("FirmwareVersion: " + FManager.FirmwareVersion);
            Console.WriteLine("BootloaderVersion: " + FManager.BootloaderVersion);
            Console.WriteLine("SerialNumber: " + FManager.SerialNumber);
            // Sends the RID, PAR, CCT and AUT queries into the new log
            FManager.BeginLogging();
            FTimer.Stop();
            FTimer.Interval = 2000;
            FTimer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            FTimer.Stop();
            if (FManager.Logging)
            {
                FManager.StopLogging();
                Console.WriteLine("Logged to: " + FManager.FullFileName);
                FExitCode = 0;
            }
            Application.Exit();
        }
    }
}
