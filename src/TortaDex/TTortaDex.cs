using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TortaDex {
	// Provides methods to load the Geos ARM firmware image via the Raven protocol
	//
	// protocol:
	//	for each record in the hex file:
	//	  h>:100000000020002021010020D500004DD500007E
	//	  c>[Ok]
	//
	// Hex image frames are compressed using 6 bit encoding.
	public class TTortaDex 
	{
		// Types

		// Internal Events that are triggered based on the response string recieved from the unit
		private enum TLoaderEvent {leSuccess, leTimeOut, leCancel, leFailure, leDone};

		private enum TSendState {ssIdle, ssFullSpeed, ssFlushing, ssSyncronous};
		// Constants

		private const string RESPONSE_OK = "[Ok]";
		private const string RESPONSE_PROGRAMMING_OK = "Programming Ok";
		private const string RESPONSE_END = "[End]";
		
		// Member Declarations

		private THexUtils FHexUtils;
		private Stream FInputStream;
		private SolreVan.ICommPort FCommPort;
		private StreamReader FInputReader;
		private System.Timers.Timer FTimer;
		private bool FFinished = false;
		private bool FSuccessful = false;
		private string FLastReport;
		private int FErrorCount = 0;
		private int FErrorLimit = 10;
		private int FEchoCount = 0;
		private bool FExpectEcho = false;
		private TSendState FSendState = TSendState.ssIdle;
		private bool FCompression = true;
		private System.Collections.Queue FLinesSentQueue;
		private string FSyncronousLineToSend;
		private uint FImageChecksum;
		
		//	Events

		/// <summary>
		/// Event to signal that the download has finished
		/// </summary>
		public event ParamLessDelegate OnFinishedEvent;

		// Constructor/Destructor

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="InputStream">Stream containing the hex image, set position appropriately before calling</param>
		/// <param name="CommPort">Port connected to unit being programmed</param>
		public TTortaDex(Stream InputStream, SolreVan.ICommPort CommPort): this(InputStream, CommPort, 0x00120000) {
		}
		public TTortaDex(Stream InputStream, SolreVan.ICommPort CommPort, uint ApplicationBase) 
		{

			// Input hex file
			FInputStream = InputStream;
			if (FInputStream.Length == 0)
				throw(new Exception("Input stream empty"));

			// Processes each hex line
			FHexUtils = new THexUtils();
			FHexUtils.ApplicationBase = ApplicationBase;

			// For reading the hex file
			FInputReader = new StreamReader(FInputStream);

			// Make sure the header is included
			FInputStream.Seek(0, SeekOrigin.Begin);
			
			// Port connected to device being programmed
			FCommPort = CommPort;

			FTimer = new System.Timers.Timer(2000);
			FTimer.Elapsed +=  new System.Timers.ElapsedEventHandler(FTimer_Elapsed);
			Form syncForm = new Form();
			// Need to evaluate Handle property in order to use SynchronizingObject property
			IntPtr handle = syncForm.Handle;
			FTimer.SynchronizingObject = syncForm;
			FLinesSentQueue = new System.Collections.Queue(2);  // A minimum of 2 record are outstanding at any time unless error occurs
		}


		// Public Methods

		/// <summary>
		/// Starts the process running.  The OnFinishedEvent will fire when load is complete or aborted.
		/// </summary>
		public void Run() 
		{
			try
			{
				FCommPort.OnRxLineEvent+=new SolreVan.TOnRxLineDelegate(FCommPort_OnRxLineEvent);
				if (!FCommPort.IsOpen)
				{
					FCommPort.Open();
					// Wait for the port to appear
					Thread.Sleep(10);
				}
				SendLine();
			}
			catch (Exception e) 
			{
				// Nothing is in flight to resend, so the download ends here
				Console.WriteLine(e.Message);
				ProcessEvent(TLoaderEvent.leCancel);
			}

		}

		/// <summary>
		/// Returns the image checksum if called after the OnFination event
		/// </summary>
		public uint ImageChecksum 
		{
			get
			{
				return(FImageChecksum);
			}
		}

		/// <summary>
		/// Whether to compress or not compress hex image frames
		/// </summary>
		public bool Compression 
		{
			get 
			{
				return(FCompression);
			}
			set
			{
				FCompression = value;
			}
		}

		/// <summary>
		/// Indicates whether the download finished successfully
		/// </summary>
		public bool Successful 
		{
			get
			{
				return(FSuccessful);
			}
		}

		/// <summary>
		/// Indicates amount of hex file processed
		/// </summary>
		public float PercentDone
		{
			get
			{
				return((float)FInputStream.Position/(float)FInputStream.Length);
			}
		}

		/// <summary>
		/// Maximum number of resend attempts
		/// </summary>
		public int ErrorLimit
		{
			get
			{
				return(FErrorLimit);
			}
			set
			{
				FErrorLimit = value;
			}
		}

		/// <summary>
		/// Whether to expect an immediate echo of each frame.
		/// Please do not use for bootloader mode
		/// </summary>
		public bool ExpectEcho 
		{
			get
			{
				return(FExpectEcho);
			}
			set
			{
				FExpectEcho = value;
			}
		}

		/// <summary>
		/// Indicates whether the download has finished (either failure or success)
		/// </summary>
		public bool Finished 
		{
			get
			{
				return(FFinished);
			}
		}

		/// <summary>
		/// Returns a string describing the reason for failure
		/// </summary>
		public string LastReport
		{
			get
			{
				return(FLastReport);
			}
		}

		/// <summary>
		/// Cause current download to be halted
		/// </summary>
		public void Cancel() 
		{
			ProcessEvent(TLoaderEvent.leCancel);
		}

		/// <summary>
		/// Convert from hex to 6 bit ascii encode
		/// </summary>
		public string CompressTo64bitEncLine(string line) 
		{
			if (FCompression)
				return(FHexUtils.CompressTo64bitEncLine(line));
			else 
				return(line);
		}

		private void InternalSend(string line) 
		{
			// Send string
			FLinesSentQueue.Enqueue(line);
			FCommPort.SendStringCRLF(line);
			ResetTimer();
		}

		private void SendLine()
		{
			switch (FSendState) 
			{
					// Send out records until queue is full
					// Can't send extended linear addr records in this mode
					// or the sync hang will reoccur
				case TSendState.ssIdle:
				case TSendState.ssFullSpeed:
					string line = FInputReader.ReadLine();
					// Blank lines hold no record
					while (line != null && line.Length == 0)
						line = FInputReader.ReadLine();

					// Process the records in raw hex format
					if (line != null) 
					{
						// Lines not in raw hex format are stored encoded
						if (line[0] != ':')
							line = FHexUtils.Uncompress64bitEncLine(line);

						THexUtils.HexRecordType recordType =FHexUtils.ProcessHexLine(line);
						if (recordType == THexUtils.HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD) 
						{
							// Flush and wait for ack before going ahead
							if (FLinesSentQueue.Count == 0) 
							{
								FSendState = TSendState.ssSyncronous;
								line = CompressTo64bitEncLine(line);
								// Send string
								InternalSend(line);								
							}
							else 
							{
								FSendState = TSendState.ssFlushing;
								FSyncronousLineToSend = CompressTo64bitEncLine(line);
							}
						}
						else 
						{
							FSendState = TSendState.ssFullSpeed;
							line = CompressTo64bitEncLine(line);
							// Send string
							InternalSend(line);
							// Send another line if queue not full
							if (FLinesSentQueue.Count < 2)
								SendLine();
						}
					}
					else 
					{
						// No more lines to be sent from input file
						if (FLinesSentQueue.Count == 0) 
							ProcessEvent(TLoaderEvent.leDone);
					}
					break;
					// Wait for empty in flight count
				case TSendState.ssFlushing:
					if (FLinesSentQueue.Count == 0)
					{
						FSendState = TSendState.ssSyncronous;
						InternalSend(FSyncronousLineToSend);
						FSyncronousLineToSend = null;
					}
					break;
					// Send out the one line and wait for ack, then send another
				case TSendState.ssSyncronous:
					FSendState = TSendState.ssFullSpeed;
					SendLine();
					break;
			}
		}

		private void ReSend() 
		{
			if (FErrorCount < FErrorLimit) 
			{
				string sendStr = FLinesSentQueue.Dequeue() as string;
				FLinesSentQueue.Enqueue(sendStr);
				FCommPort.SendStringCRLF(sendStr);
				FErrorCount++;
				ResetTimer();
			}
			else 
			{
				FLastReport = "Error Limit Exceeded";
				ProcessEvent(TLoaderEvent.leCancel);
			}
		}

		private void ResetTimer() 
		{
			FTimer.Enabled = false;
			FTimer.Enabled = true;
		}

		private void RaiseFinished() 
		{
			// A finished loader no longer hears the port
			FCommPort.OnRxLineEvent -= new SolreVan.TOnRxLineDelegate(FCommPort_OnRxLineEvent);
			if (OnFinishedEvent != null) 
			{
				try 
				{
					OnFinishedEvent();
				}
				catch (Exception e) 
				{
					Console.WriteLine(e.Message);
				}
				FTimer.Enabled = false;
			}
		}

		private void ProcessEvent(TLoaderEvent AEvent) 
		{
			if (this.Finished) {
				FTimer.Enabled = false;
				return;
			}
			switch (AEvent) 
			{
				case TLoaderEvent.leTimeOut:
					ReSend();
					break;
				case TLoaderEvent.leSuccess:
					FEchoCount = 0;
					FLinesSentQueue.Dequeue();
					try
					{
						SendLine();
					}
					catch (Exception e)
					{
						// A record that cannot be read ends the download, as in Run
						Console.WriteLine(e.Message);
						ProcessEvent(TLoaderEvent.leCancel);
					}
					break;
				case TLoaderEvent.leFailure:
					if (ExpectEcho && FEchoCount == 0)
						FEchoCount++;
					else 
						ReSend();
					break;
				case TLoaderEvent.leDone:
					FFinished = true;
					FSuccessful = true;
					FImageChecksum = FHexUtils.ChecksumOnesCompliment32OnImage();
					RaiseFinished();
					break;
				default:
					FFinished = true;
					RaiseFinished();
					break;
			}
		}

		// Event Handlers
		private void FCommPort_OnRxLineEvent(object sender, string msg)
		{
			if (string.Compare(RESPONSE_OK, msg) == 0 || 
				string.Compare(RESPONSE_PROGRAMMING_OK, msg) == 0 ||
				string.Compare(RESPONSE_END, msg) == 0) 
				ProcessEvent(TLoaderEvent.leSuccess);
			else if (msg.IndexOf("Dbg") > -1 || msg.IndexOf("DBG") > -1) 
			{
				Console.WriteLine(msg);
			}
			else 
			{
				ProcessEvent(TLoaderEvent.leFailure);
				Console.WriteLine(msg);
			}
		}


		private void FTimer_Elapsed(object sender ,System.Timers.ElapsedEventArgs e)
		{
			ProcessEvent(TLoaderEvent.leTimeOut);
			Console.WriteLine("Response timeout");
		}

	}
}
