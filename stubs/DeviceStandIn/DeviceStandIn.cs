/*
 * Device stand-in: plays the unit being programmed, on the far end of a serial line, where no unit
 * is attached. It is not the unit's firmware, only enough of its monitor and loader for the
 * program to run against. It opens one end of a socat pty pair with a FileStream (Mono's
 * SerialPort refuses a pty), reads lines ended by CR or LF, and answers each with CR LF:
 *   $PSLIQ,RID      $PSLIR,RID,<model>,<firmware>,<bootloader>,<cpu>,<serial>*<hh>
 *   #... or :...    a hex frame, checked and kept by THexUtils: [Ok], [End] for the end record,
 *                   or [Err] and the error
 *   <AppChecksum>   AppChecksum <HEX>, the checksum of the image it received
 *   anything else   echoed back, as the unit's monitor does
 * Usage: DeviceStandIn.exe port-path [--echo] [--base hex] [--rid model,firmware,bootloader,cpu,serial]
 * --echo echoes every line, frames included, before its answer; --base is the ApplicationBase
 * (default 120000). It prints when it listens, and each line received (<) and sent (>).
 */
using System;
using System.IO;
using System.Text;
using TortaDex;

namespace DeviceStandIn
{
    class TDeviceStandIn
    {
        private THexUtils FImage = new THexUtils();
        private string[] FRid = new string[] {"StandIn", "1.0", "1.0", "CPU", "0001"};
        private bool FEcho = false;
        private FileStream FOutput;

        static int Main(string[] args)
        {
            TDeviceStandIn unit = new TDeviceStandIn();
            unit.FImage.ApplicationBase = 0x120000;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--echo") unit.FEcho = true;
                else if (args[i] == "--base") unit.FImage.ApplicationBase = Convert.ToUInt32(args[++i], 16);
                else if (args[i] == "--rid") unit.FRid = args[++i].Split(',');
            }
            try
            {
                unit.Run(args[0]);
            }
            catch (IOException e)
            {
                // The pty pair is gone
                Console.WriteLine(e.Message);
            }
            return 0;
        }

        private void Run(string PortPath)
        {
            FileStream input = new FileStream(PortPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            FOutput = new FileStream(PortPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            StringBuilder line = new StringBuilder();
            int b;

            Console.WriteLine("Listening on " + PortPath);

            while ((b = input.ReadByte()) >= 0)
            {
                if (b != '\r' && b != '\n')
                    line.Append((char)b);
                else if (line.Length > 0)
                {
                    string msg = line.ToString();
                    line.Length = 0;
                    Console.WriteLine("< " + msg);
                    string answer = Answer(msg);
                    // A plain line's answer is its echo already
                    if (FEcho && answer != msg)
                        Send(msg);
                    Send(answer);
                }
            }
        }

        private string Answer(string msg)
        {
            if (msg == "$PSLIQ,RID")
            {
                string body = "PSLIR,RID," + string.Join(",", FRid);
                byte sum = 0;
                foreach (char c in body)
                    sum ^= (byte)c;
                return "$" + body + "*" + sum.ToString("X2");
            }
            if (msg == "<AppChecksum>")
                return "AppChecksum " + FImage.ChecksumOnesCompliment32OnImage().ToString("X");
            if (msg[0] != '#' && msg[0] != ':')
                return msg;
            try
            {
                THexUtils.HexRecordType recordType =
                    FImage.ProcessHexLine(msg[0] == '#' ? FImage.Uncompress64bitEncLine(msg) : msg);
                if (FImage.status == THexUtils.HexStatus.HEX_OK)
                    return "[Ok]";
                // ProcessHexLine keeps no end record, but it reads its type
                if (recordType == THexUtils.HexRecordType.HEX_END_RECORD)
                    return "[End]";
                return "[Err] " + FImage.status;
            }
            catch (Exception)
            {
                // A frame shorter than its length field says, or a cut compressed one
                return "[Err] " + THexUtils.HexStatus.HEX_RECORD_FORMAT_ERROR;
            }
        }

        private void Send(string msg)
        {
            Console.WriteLine("> " + msg);
            byte[] bytes = Encoding.ASCII.GetBytes(msg + "\r\n");
            FOutput.Write(bytes, 0, bytes.Length);
            FOutput.Flush();
        }
    }
}
