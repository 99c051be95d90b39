/*
 * Runs a download script against a serial port and reports the script's outcome as the process
 * exit code: 0 for success and -1 for failure. The constructor starts the script engine, and the
 * engine's finished event ends the message loop that Main runs.
 */
using System;
using System.Windows.Forms;
using SolreVan;

namespace TortaDex
{
    public class AlberelDownLoaderMain
    {

        private string[] FConsoleArgs;
        private static int FExitCode = 0;
        /// <summary>
        /// Set once the run has ended, so that Main starts no loop that no Exit would end.
        /// </summary>
        private static bool FFinished = false;
        private TScriptEngine FScriptEngine;

        public AlberelDownLoaderMain(string[] args)
        {
            int port = 3;
            int baud = TCommSettings.DefaultBaud;
            string scriptFileName = "DownloadScript.txt";

            FConsoleArgs = args;

            if (args.Length > 0) scriptFileName = args[0]; // Script file name
            // The port and baud rate are parsed outside the try, so a non-numeric value throws
            // from the constructor rather than setting the failure code.
            if (args.Length > 1) port = Convert.ToInt32(args[1]);  // Port Number
            if (args.Length > 2) baud = Convert.ToInt32(args[2]);  // The Baud rate
            try
            {
                FScriptEngine = new TScriptEngine(scriptFileName, port, baud);
                FScriptEngine.OnFinished += new ParamLessDelegate(FScriptEngine_OnFinished);
                // Only the first command is issued here; the loop in Main keeps the process alive
                // until the engine raises OnFinished.
                FScriptEngine.DoNextCommand();
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                FExitCode = -1;
            }
            // Reached only when starting the engine threw.
            FFinished = true;
            Application.Exit();
        }

        void FScriptEngine_OnFinished()
        {
            if (FScriptEngine.Success) FExitCode = 0;
            else FExitCode = -1;
            FFinished = true;
            Application.Exit();
        }


        [STAThread]
        static int Main(string[] args)
        {
            Console.WriteLine("Hello");
            
            AlberelDownLoaderMain loader = new AlberelDownLoaderMain(args);
            // Runs a message loop with no form, which keeps the process alive until
            // Application.Exit is called; an Exit called before the loop starts would be lost.
            if (!FFinished)
                Application.Run();
            // FExitCode is static, so Main can read the result set by the instance after the loop
            // ends.
            return FExitCode;
        }
    }
}
