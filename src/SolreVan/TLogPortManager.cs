/*
 * Wraps one device's serial port and a log file, and keeps the device's identity in fields. A
 * one-second timer and the FState field drive two exchanges with the device. The identity query
 * fills model, firmware, bootloader and serial number from a RID reply. The auto-baud search steps
 * through a list of rates until a reply is recognised. Received lines and timer ticks both branch
 * on FState, and field changes and auto-baud results raise OnLogPortInfoChange.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Text;
using System.Threading;
using System.Timers;

namespace SolreVan
{
	public class TLogPortManager
	{
		/// <summary>
		/// While a query or auto-baud search is pending, each one-second tick counts as a missed
		/// reply.
		/// </summary>
		private System.Timers.Timer FTimer;
		private TComPortLogger FLogger;
		private ICommPort FCommPort;
		private string FModel;
		private string FFirmwareVersion;
		private string FSerialNumber;
		private string FBootloaderVersion;
		private string FDescription;
		private string FFilePath;
		public TLogPortManager(ICommPort ACommPort) 
		{
			if (ACommPort == null)
				throw (new Exception("Comm Port cannot be null"));
			
			FCommPort = ACommPort;
			FLogger = new TComPortLogger(FCommPort);
			// A new System.Timers.Timer starts disabled, so it only runs once
			// QueryAndPopulateFields or AutoBaud enables it.
			FTimer = new System.Timers.Timer(1000.0);
			FTimer.Elapsed += new ElapsedEventHandler(Timer_ElapsedEventHandler);
		}

		/// <summary>
		/// Any exception during teardown is swallowed, so finalization itself never throws.
		/// </summary>
		~TLogPortManager() 
		{
			if (FCommPort != null)
				try 
				{
					FCommPort.Close();
					FLogger.StopLogging();
					FLogger = null;
					FTimer.Enabled = false;
					FTimer = null;
				}
				catch 
				{
				}
			FCommPort = null;
		}

		public ICommPort CommPort 
		{
			get 
			{
				return(FCommPort);
			}
		}

		/// <summary>
		///  Indicates the two main modes of data logging, binary or ascii.  
		///  Logging messages are ascii regardless.
		/// </summary>
		public bool BinaryMode 
		{
			set
			{
				FLogger.BinaryMode = value;
			}
			get 
			{
				return(FLogger.BinaryMode);
			}
		}

		/// <summary>
		///  This method will query the device for a RID and populate
		///  this TLogPortManager with the response
		///  model	
		///	 serialNumber	
		///	 firmWareVersion	
		///	 bootloaderVersion
		/// </summary>
		public void QueryAndPopulateFields()
		{
			// Removed first, so a handler still attached from an earlier query is not added twice
			FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(CommPort_OnRxLine);
			FCommPort.OnRxLineEvent += new TOnRxLineDelegate(CommPort_OnRxLine);
			// The state must be set before the query goes out, so the reply is handled by the
			// psQueryID branch of CommPort_OnRxLine.
			FState = ProcessState.psQueryID;
			FTimer.Enabled = true;
			SendPSLIQRID();
			
		}

		private void SendPSLIQRID() 
		{
			// The port is opened on demand, so a query works before logging has begun.
			if (!FCommPort.IsOpen)
				FCommPort.Open();
			FCommPort.SendStringCRLF("$PSLIQ,RID");
		}

		public void AutoBaud() 
		{
			// Only one exchange runs at a time; a query or search still in progress makes this
			// throw.
			if (FState != ProcessState.psNone)
				throw(new Exception("Port Manager is Busy: " + FState.ToString()));
			ProcessAutoBaudEvent(AutoBaudEvent.abEventStart);
		}
		
		public bool AutoBaudSuccess 
		{
			get 
			{
				return(FAutoBaudSuccess);
			}
		}
		/// <summary>
		/// Perform the actions associated with starting the comport logging facility
		/// includes adding spies, etc.
		/// </summary>
		public void BeginLogging() 
		{
			// The name is set before the stop/start pair, so the restarted log is opened under the
			// current model, serial number and firmware.
			FLogger.LogFileName = GetFullFileName();
			FLogger.StopLogging();
			FLogger.StartLogging();
			FLogger.InsertMessage("$PSLIR,DBG,LOGDESC," + Description);

			FCommPort.Open();
			if (FCommPort.IsOpen) 
			{
				// These commands are also issued for each connect button press, but it doesn't hurt
				SendPSLIQRID();
				FCommPort.SendStringCRLF("$PSLIQ,PAR");
				FCommPort.SendStringCRLF("$PSLIQ,CCT");
				FCommPort.SendStringCRLF("$PSLIQ,AUT");
			}
			else 
			{
				// If the port would not open, logging is stopped again before the failure is
				// thrown.
				StopLogging();
				throw(new Exception("Unable to open " + FCommPort.ToString()));
			}
		}
		/// <summary>
		/// Perform the actions associated with stopping the comport logging facility,
		/// such as disconnecting spies
		/// </summary>
		public void StopLogging() 
		{
			FLogger.StopLogging();
			FCommPort.Close();
		}

		public bool Logging 
		{
			get 
			{
				return(FLogger.Logging);
			}
		}

		public void Pause() 
		{
			FLogger.Pause();
		}

		public void Resume() 
		{
			FLogger.Resume();
		}

		public int BaudRate 
		{
			set 
			{
				(FCommPort.Settings as TCommSettings).baudRate = value;
			}
			get 
			{
				// This assumes Settings is a TCommSettings; any other type makes the cast yield
				// null, and the access throws NullReferenceException.
				return((FCommPort.Settings as TCommSettings).baudRate);
			}
		}

		public string FilePath 
		{
			get 
			{
				return(FFilePath);
			}
			set 
			{
				// Setters only notify on a real change, so assigning the same value raises no
				// event.
				if (FFilePath != value)
				{
					// Remove backslashes
					FFilePath = TUtilities.CleanupStringForIoAccess(value);
					NotifyOfChange();
				}
			}
		}

		public string FullFileName 
		{
			get 
			{
				return(GetFullFileName());
			}
		}

		public string Model 
		{
			get
			{
				return(FModel);
			}
			set
			{
				if (FModel != value)
				{
					FModel = value;
					NotifyOfChange();
				}
			}
		}

		public string FirmwareVersion 
		{
			get
			{
				return(FFirmwareVersion);
			}
			set
			{
				if (FFirmwareVersion != value)
				{
					FFirmwareVersion = value;
					NotifyOfChange();
				}
			}
		}

		public string SerialNumber 
		{
			get
			{
				return(FSerialNumber);
			}
			set
			{
				if (FSerialNumber != value)
				{
					FSerialNumber = value;
					NotifyOfChange();
				}
			}
		}

		public string BootloaderVersion 
		{
			get
			{
				return(FBootloaderVersion);
			}
			set
			{
				if (FBootloaderVersion != value)
				{
					FBootloaderVersion = value;
					NotifyOfChange();
				}
			}
		}


		public string Description 
		{
			get
			{
				return(FDescription);
			}
			set
			{
				if (FDescription != value)
				{
					FDescription = value;
					NotifyOfChange();
				}
			}
		}

		public bool ManualFieldUpdate 
		{
			get 
			{
				return(FManualFieldUpdate);
			}
			set 
			{
				FManualFieldUpdate = value;
			}
		}

		/// <summary>
		/// With FilePath "logs", Model "M1", SerialNumber "42" and FirmwareVersion "1.0", this
		/// gives "logs\ M1 sn42 v1.0 &lt;port&gt;.log". The format string adds a leading space to
		/// the file name.
		/// </summary>
		private string GetFullFileName() 
		{
			StringBuilder sb = new StringBuilder(100);
			sb.Append(FilePath);
			sb.Append("\\");
			sb.Append(GetFileName());
			return(sb.ToString());
		}

		private string GetFileName() 
		{
			StringBuilder sb = new StringBuilder(100);
			sb.Append(string.Format(" {0} sn{1} v{2} {3}.log",Model, SerialNumber, FirmwareVersion, FCommPort.ToString()));
			return(sb.ToString());
		}

        /// <summary>
        /// Default notify has no arguments.
        /// </summary>
		public event TOnNotifyDelegate OnLogPortInfoChange;

		private void NotifyOfChange() 
		{
			// A subscriber's exception is shown in a message box instead of propagating, so a
			// setter or receive handler is not aborted by it.
			if (OnLogPortInfoChange != null)
				try 
				{
					OnLogPortInfoChange(this);
				}
				catch (Exception e) 
				{
					MessageBox.Show(e.Message + "\r" + e.StackTrace, "NotifyOfChange exception",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
		}
		
		/// <summary>
		/// Auto-baud tries these rates in this order, but only after first retrying at the port's
		/// current rate.
		/// </summary>
		private int[] FBaudRates = new int[] {19200, 9600, 4800, 38400, 115200, 2400, 57600};
		private int FBaudRateIndex = 0;
		private enum ProcessState {psNone = -1,psQueryID = 0, psAutoBaud = 1};
		private ProcessState FState = ProcessState.psNone;
		private enum AutoBaudEvent {abEventNone, abEventStart, abEventPass, abEventFail};
		private bool FAutoBaudSuccess = true;
		private bool FManualFieldUpdate = false;
		private int FRetry = 0;

		/// <summary>
		/// The port gets two attempts per rate. Start sets index -1 and sends at the current rate.
		/// The first failure resends (FRetry becomes 1), and the second moves to index 0 (19200)
		/// with FRetry reset. After the second failure at 57600, the index reaches 7, the search
		/// ends, and AutoBaudSuccess becomes false. The timer is disabled on entry so no tick lands
		/// mid-transition.
		/// </summary>
		private void ProcessAutoBaudEvent(AutoBaudEvent AEvent) 
		{
			FTimer.Enabled = false;
			switch (AEvent) 
			{
				case AutoBaudEvent.abEventStart :
					FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(CommPort_OnRxLine);
					FCommPort.OnRxLineEvent += new TOnRxLineDelegate(CommPort_OnRxLine);
					FState = ProcessState.psAutoBaud;
					FBaudRateIndex = -1;
					FRetry = 0;
					FTimer.Enabled = true;
					SendPSLIQRID();
					break;
				case AutoBaudEvent.abEventFail :
					if (FRetry == 0) 
					{
						// Try a second time...
						FRetry++;
						SendPSLIQRID();
						FTimer.Enabled = true;
					}
					else if ((++FBaudRateIndex) < FBaudRates.Length) 
					{
						// Try again at next baudrate
						BaudRate = FBaudRates[FBaudRateIndex];
						FCommPort.Open();
						SendPSLIQRID();
						FTimer.Enabled = true;
						FRetry = 0;
					}
					else 
					{
						System.Console.WriteLine("Autobaud failure");
						FState = ProcessState.psNone;
						FAutoBaudSuccess = false;
						NotifyOfChange();
					}
					break;
				case AutoBaudEvent.abEventNone :
				case AutoBaudEvent.abEventPass :
					FAutoBaudSuccess = true;
					FState = ProcessState.psNone;
					NotifyOfChange();
					break;
			}
		}

		private void Timer_ElapsedEventHandler(object sender, ElapsedEventArgs eventArgs) 
		{
			// A tick means different things by state: one more auto-baud failure, a query given
			// up, or a stray tick that just stops the timer.
			switch (FState) 
			{
				case ProcessState.psAutoBaud:
					System.Console.WriteLine("Autobaud timeout");
					ProcessAutoBaudEvent(AutoBaudEvent.abEventFail);
					break;
				case ProcessState.psQueryID:
					FState = ProcessState.psNone;
					FTimer.Enabled = false;
					System.Console.WriteLine("No response to RID query from device");
					break;
				case ProcessState.psNone :
					FTimer.Enabled = false;
					break;
			}
		}
		
		private void CommPort_OnRxLine(object sender, string msg)
		{
			// Splitting on '*' as well as ',' puts the trailing checksum in its own segment. For
			// "$PSLIR,RID,a,b,c,d,e*hh" there are 8 segments: model a, firmware b, bootloader c,
			// serial e; segment 5 is not used.
			string[] segments = (msg.Split(new char[] {',', '*'}));

			switch (FState) 
			{
				case ProcessState.psQueryID :
					if (segments.Length > 6 && string.Compare(segments[1], "RID", true) == 0) 
					{
						// The fields are written directly rather than through the setters, so a
						// single NotifyOfChange covers all four.
						FModel = segments[2];
						FFirmwareVersion = segments[3];
						FBootloaderVersion = segments[4];
						FSerialNumber = segments[6];
						FState = ProcessState.psNone;
						FTimer.Enabled = false;
						NotifyOfChange();
					}
					break;
				case ProcessState.psAutoBaud :
					System.Console.WriteLine(msg);
					if (segments.Length > 6 && string.Compare(segments[1], "RID", true) == 0) 
					{
						ProcessAutoBaudEvent(AutoBaudEvent.abEventPass);
					}
					else if (segments.Length == 1 && msg.IndexOf("Raven") > -1) 
					{
						ProcessAutoBaudEvent(AutoBaudEvent.abEventPass);
					}
					break;
				case ProcessState.psNone:
					// Once idle, the handler detaches itself on the next received line. Later
					// traffic is ignored until a query or auto-baud attaches it again.
					FCommPort.OnRxLineEvent -= new TOnRxLineDelegate(CommPort_OnRxLine);
					FTimer.Enabled = false;
					break;
			}

  		}
	}
}
