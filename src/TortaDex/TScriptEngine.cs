/*
 * Loads every script line into a queue when constructed, and rejects the whole script if any line
 * fails the syntax check. DoNextCommand then runs the queue one step at a time. Lines without a
 * leading '~' are posted to the device over the serial port. '~' lines are engine commands that
 * either act at once and move on, or stop and wait for a timer tick, a received line, the loader
 * or the autobaud manager to resume the queue. FCurrentCommandId is the shared state that tells
 * those callbacks which command they serve, and every run ends in Finished, which closes the port
 * and raises OnFinished.
 */
using System;
using System.Collections;
using System.IO;
using SolreVan;
using System.Windows.Forms;
using System.Timers;

namespace TortaDex
{

	/************************************************************************/
	/*  TScriptEngine														*/
	/************************************************************************/
	public class TScriptEngine
	{

		/********************************************************************/
		StreamReader FScriptFile;
		ICommPort FCommPort;
		Queue FCommandQueue;
		/// <summary>
		/// Reset to scNotACommand before each step, so timer ticks and received lines that arrive
		/// between commands are only printed or ignored.
		/// </summary>
		TCommandIds FCurrentCommandId = TCommandIds.scNotACommand;
		/// <summary>
		/// True ends the run on the first failed step; false makes Finished skip to the next
		/// command instead.
		/// </summary>
		bool FCancelOnError = true;

		TTortaDex FLoader;
		TLogPortManager FLogPortManager;
		System.Timers.Timer FTimer;
		bool FSuccess = false;
		String FCurrentCommand;
		/// <summary>
		/// Last line sent to the device; a timed-out wait resends it.
		/// </summary>
		String FLastCommand;
		String FAwaitingMessage;
		/// <summary>
		/// Extra resends allowed for the current wait, capped at 10.
		/// </summary>
		uint FRetriesLeft;
		Form FSyncForm;
		/// <summary>
		/// Load address handed to the loader that each download creates, so it must be set before
		/// that download.
		/// </summary>
		uint FAppBase = 0x120000;
		public event ParamLessDelegate OnFinished; 
		bool FExpectEcho = false;
		/// <summary>
		/// Resend attempts allowed to each download, set by ~Retry.
		/// </summary>
		int FErrorLimit = 10;

		/********************************************************************/
		public TScriptEngine(String ScriptFileName, Int32 CommPortNumber)
			: this(ScriptFileName, CommPortNumber, TCommSettings.DefaultBaud) {
		}


		/********************************************************************/
		public TScriptEngine(String ScriptFileName, Int32 CommPortNumber, 
			Int32 BaudRate)
		{
			if (File.Exists(ScriptFileName))
			{
				FScriptFile = new System.IO.StreamReader(ScriptFileName);
			}
			else
				throw new Exception(String.Format("Script file {0} does not exist", 
					ScriptFileName));

			FSyncForm = new Form();
			// Reading Handle makes the hidden form create its window, which BeginInvoke and the
			// timer's SynchronizingObject need before they can post work to this thread.
			IntPtr handle = FSyncForm.Handle;

			FCommPort = new TComPortDotNet(CommPortNumber, BaudRate, FSyncForm);
			FCommPort.OnRxLineEvent +=new TOnRxLineDelegate(FCommPort_OnRxLineEvent);
			FCommPort.Open();
			if(!FCommPort.IsOpen)
				throw new Exception(String.Format("{0} is not available", 
					FCommPort.ToString()));
			FCommandQueue = new Queue();
			// The whole script is read and checked before any command runs, so a bad line fails
			// construction instead of stopping a half-done flash.
			try
			{
				LoadQueue();
			}
			catch
			{
				// A rejected script gives the port back
				FCommPort.Close();
				throw;
			}
			finally
			{
				FScriptFile.Close();
			}

			// 1000 ms is only the starting interval; delay, wait and download commands overwrite
			// it, and with AutoReset false each start fires once.
			FTimer = new System.Timers.Timer(1000);
			FTimer.AutoReset = false;
			FTimer.Elapsed += new ElapsedEventHandler(FTimer_Elapsed);
			// Elapsed is marshalled onto the form's thread, the same thread that BeginInvoke posts
			// device sends to.
			FTimer.SynchronizingObject = FSyncForm;

		}

		/********************************************************************/
		~TScriptEngine() 
		{
			if (FCommPort != null)
				FCommPort.Close();
			FCommPort = null;

			if(FTimer != null)
				FTimer.Enabled = false;
			FTimer = null;

			FLogPortManager = null;
			FLoader = null;
		}

		/********************************************************************/
		void LoadQueue() {

			String Line = FScriptFile.ReadLine();
			// An empty file is an error, and a blank line inside the file fails SyntaxCheck, so
			// the queue never holds empty strings.
			if(Line == null)
				throw new Exception("Script file is empty");

			while(Line != null)
			{
				if(SyntaxCheck(Line))
					FCommandQueue.Enqueue(Line);
				else
					throw new Exception(String.Format("Command: {0} has invalid syntax",
						Line));
				Line = FScriptFile.ReadLine();
			}

		}

		/********************************************************************/
		bool SyntaxCheck(String Command) {

			bool Result = false;
			String[] tokens = null;

			// Any line not starting with '~' is accepted as device text; '~' lines must name a
			// known command and carry the arguments that DoNextCommand later converts.
			if(Command == null || Command.Length == 0)
				Result = false;

			else if(Command[0] != '~')
				Result = true;

			else 
			{
				// It's a script engine command
				tokens = ScriptCommands.ParseCommand(Command);
				TCommandIds cId = ScriptCommands.GetCommandId(tokens[0]);
				if(cId == TCommandIds.scNotACommand)
					Result = false;
				else
				{
					// Valid command
					switch(cId)
					{
						case TCommandIds.scSetBaud:
						case TCommandIds.scDelay:
						case TCommandIds.scRetry:
							// Needs a second token that Convert.ToInt32 accepts, e.g. 500.
							if(tokens.Length > 1)
							{
								try {
									Convert.ToInt32(tokens[1]);
									Result = true;
								} catch {
									Result = false;
								}
							} 
							else
								Result = false;
							break;

						case TCommandIds.scTestExist:
						case TCommandIds.scAppBase:
						case TCommandIds.scDlcon:
							if(tokens.Length > 1)
									Result = true;
							else
								Result = false;
							break;

						case TCommandIds.scWaitForMsg:
							if(tokens.Length > 2) {
								try {
									Convert.ToInt32(tokens[1]);
									Result = true;
								} catch {
									Result = false;
								}
							} else
								Result = false;

							// When a fourth token is present, it must be numeric too; it
							// cannot undo a failed check of the timeout token.
							if(Result && tokens.Length > 3) {
								try {
									Convert.ToInt32(tokens[3]);
									Result = true;
								} catch {
									Result = false;
								}
							}

							break;

						case TCommandIds.scDownload:
							// An optional third token must be NoCompression, compared ignoring
							// case; a line with only a file name is accepted.
							if(tokens.Length > 2)
							{
								if(String.Compare(tokens[2], 
									"NoCompression", true) == 0)
									Result = true;
								else
									Result = false;
							} else if(tokens.Length > 1)
								Result = true;
							else
								Result = false;
							break;

						// Commands that take no arguments pass without further checks.
						default:
							Result = true;
							break;
					}
				}
			}
			return Result;
		
		}

		public bool Success {
			get {
				return FSuccess;
			}
		}
		/********************************************************************/
		public void DoNextCommand()
		{
			FCurrentCommandId = TCommandIds.scNotACommand;
			FCurrentCommand = "";
			if(FCommandQueue.Count > 0)
			{
				try {
					FCurrentCommand = FCommandQueue.Dequeue() as String;

					if(FCurrentCommand == null || FCurrentCommand.Length == 0)
						DoNextCommand();
					else
					{
						if(FCurrentCommand[0] != '~')
						{
							// A command for the monitor program, send to device

							FLastCommand = FCurrentCommand;
							// BeginInvoke posts the send to the form's message loop and returns at
							// once, so the engine carries straight on. Consecutive device lines
							// are all queued for sending without waiting for any reply, unless a
							// wait command follows them.
							FSyncForm.BeginInvoke(new TStringDelegate(
								SendCommand), FCurrentCommand);
							DoNextCommand();


						}
						else
						{
							// It's a script engine command
							String[] tokens = ScriptCommands.ParseCommand(
								FCurrentCommand);
							// Commands that wait return without calling DoNextCommand; the timer,
							// the port, the loader or the autobaud manager resumes the queue
							// later.
							FCurrentCommandId = ScriptCommands.GetCommandId(
								tokens[0]);

							switch(FCurrentCommandId)
							{
								case TCommandIds.scDelay:
									// Interval is in milliseconds, so 500 pauses half a second
									// before the next line.
									FTimer.Interval = Convert.ToInt32(tokens[1]);
									EnableTimer();
									break;
							
								case TCommandIds.scWaitForMsg:
									FAwaitingMessage = tokens[2];
									FTimer.Interval = Convert.ToInt32(tokens[1]);
									if(tokens.Length > 3) {
										// A retry count of 25 is cut to 10; with no count given,
										// the first timeout fails the wait.
										FRetriesLeft = Convert.ToUInt32(
											tokens[3]);
										if(FRetriesLeft > 10)
											FRetriesLeft = 10;

										}
									else
										FRetriesLeft = 0;

									EnableTimer();
									break;

								case TCommandIds.scTestExist:
									if(File.Exists(tokens[1]))
										DoNextCommand();
									else
									{
										Console.WriteLine(String.Format(
											"File: {0} does not exist",
											tokens[1]));
										Finished(false);
									}
										break;

								case TCommandIds.scSetBaud:
									// Reopens the same port number at the new rate.
									FCommPort.Open(
										((FCommPort.Settings as TCommSettings).port), 
										Convert.ToInt32(tokens[1]));
									DoNextCommand();
									break;

								case TCommandIds.scMessage:
									if(tokens.Length > 1) {
										// Each token is prefixed with a space, so the printed text
										// starts with one.
										String Text = "";
										for(Int32 i = 1; i < tokens.Length; i++)
											Text = Text + " " + tokens[i];
										Console.WriteLine(Text);
									}

									DoNextCommand();
									break;

								case TCommandIds.scAppBase:
									// Parsed as hex, so 120000 gives 0x120000, the default.
									FAppBase = Convert.ToUInt32(tokens[1], 16);
									DoNextCommand();
									break;

								case TCommandIds.scDownload:
									// Each download builds its loader from its own file and the
									// base address then in force.
									FLoader = new TTortaDex(new FileStream(
											tokens[1], FileMode.Open, FileAccess.Read),
											FCommPort, FAppBase);
									// Once the loader is built, the engine's line handler is
									// removed so that only the loader sees replies during the
									// download; FLoader_OnFinishedEvent adds it back.
									FCommPort.OnRxLineEvent -= 
										new TOnRxLineDelegate(
										FCommPort_OnRxLineEvent);
									FLoader.ExpectEcho = FExpectEcho;
									FLoader.ErrorLimit = FErrorLimit;

									if(tokens.Length > 2 && 
										(String.Compare(tokens[2], 
										"NoCompression", true) == 0))
										FLoader.Compression = false;

									FLoader.OnFinishedEvent += new 
										ParamLessDelegate(FLoader_OnFinishedEvent);
									// A 5000 ms timer, while the command id is scDownload, makes
									// Elapsed print progress every five seconds until the loader
									// finishes.
									EnableTimer(5000);
									FLoader.Run(); 
									break;


								case TCommandIds.scComment:
									DoNextCommand();
									break;


								case TCommandIds.scAutoBaud:
									if(FLogPortManager == null)
										FLogPortManager = new TLogPortManager(
											FCommPort);

									// Line events are detached while autobaud runs and reattached
									// in FLogPortManager_OnLogPortInfoChange.
									FCommPort.OnRxLineEvent -= 
										new TOnRxLineDelegate(
										FCommPort_OnRxLineEvent);
									FLogPortManager.OnLogPortInfoChange += 
										new TOnNotifyDelegate(
										FLogPortManager_OnLogPortInfoChange);
									FLogPortManager.AutoBaud();
									break;

								case TCommandIds.scResumeOnError:
									FCancelOnError = false;
									DoNextCommand();
									break;

								case TCommandIds.scCancelOnError:
									FCancelOnError = true;
									DoNextCommand();
									break;

								case TCommandIds.scVerifyChecksum:
									// The device reply is checked in FCommPort_OnRxLineEvent; if
									// no match arrives within 4000 ms, the step fails.
									EnableTimer(4000);
									SendCommand("<AppChecksum>");
									break;

								case TCommandIds.scDlcon:
									FTimer.Interval = 300000;
									FTimer.Enabled = true;
									break;

								case TCommandIds.scExpectEcho:
									FExpectEcho = true;
									DoNextCommand();
									break;

								case TCommandIds.scRetry:
									FErrorLimit = Convert.ToInt32(tokens[1]);
									DoNextCommand();
									break;

								default:
									break;
							}
						}
					}
				}
				catch(Exception e)
				{
					// Any conversion or file error in a step, e.g. a missing download file, is
					// printed and treated as a failed step.
					Console.WriteLine(e.Message);
					Finished(false);
				}
			} 
			else
				Finished(true);
		}

		/********************************************************************/
		public void Finished(bool Success)
		{
			// With resume-on-error active, a failure only moves on, so the run can still end with
			// Success true once the queue empties.
			if((!Success) && (!FCancelOnError))
				DoNextCommand();
			else
			{
				FSuccess = Success;
				// The run is over, so no pending time-out may finish it again
				FTimer.Enabled = false;
				if(FCommPort != null)
					FCommPort.Close();
				if(OnFinished!= null)
					OnFinished();
			}
		}

		/********************************************************************/
		private void FLoader_OnFinishedEvent()
		{
			// Reattached first, so the next command sees device replies again.
			FCommPort.OnRxLineEvent += new TOnRxLineDelegate(
				FCommPort_OnRxLineEvent);
			if(FLoader.Successful)
			{
				UpdateDownloadProgress();
				DoNextCommand();
			}
			else
			{
				System.Console.WriteLine(String.Format(
					"Download failed:{0}",
					FLoader.LastReport));
				Finished(false);
			}
		}


		/********************************************************************/
		private void FTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			FTimer.Enabled = false;

			switch(FCurrentCommandId)
			{
				case TCommandIds.scDelay:
				case TCommandIds.scDlcon:
					DoNextCommand();
					break;

				case TCommandIds.scWaitForMsg:
					System.Console.WriteLine(String.Format(
						"Timed out waiting for: {0}", FAwaitingMessage));
					// Resends the last device line and waits again with the same interval; a count
					// of 2 gives three waits in all before the step fails.
					if(FRetriesLeft > 0)
					{
						FSyncForm.BeginInvoke(new TStringDelegate(
							SendCommand), FLastCommand);
						FRetriesLeft--;
						EnableTimer();	
					}
					else
						Finished(false);
					break;
				case TCommandIds.scDownload:
					// Re-arms with the current interval, which is the 5000 ms set by the download
					// command.
					UpdateDownloadProgress();
					EnableTimer();
					break;

				case TCommandIds.scVerifyChecksum:
					System.Console.WriteLine(
						"VerifyChecksum timeout");
					Finished(false);
					break;

				default:
					break;
			}




		}

		/********************************************************************/
		private bool VerifyCheckSumResult(String msg)
		{

			UInt32 Cs;
			Int32 i = 0;
			Int32 j = 0;

			try
			{
				// Splitting on single spaces leaves empty tokens where spaces repeat, and the loop
				// below packs the non-empty ones to the front. For example, 'CS  1A2B' splits into
				// CS, empty, 1A2B and becomes CS, 1A2B, so 0x1A2B is the value compared.
				String [] tokens = msg.Split(new Char [] {' '});

				// Lines with fewer than two raw tokens return false without finishing, so they are
				// only printed while the wait goes on.
				if(FLoader == null || tokens.Length < 2)
					return false;

				for(i = 0; i < tokens.Length; i++)
					if(tokens[i] != "")
						tokens[j++] = tokens[i];
				
				// A second word that is not hex throws and lands in the catch, which fails the
				// step.
				Cs = Convert.ToUInt32(tokens[1], 16);
				// A mismatch prints both values and fails the step here; the caller then also
				// prints the received line.
				if(Cs != FLoader.ImageChecksum)
				{
					System.Console.WriteLine(tokens[1] + " != " + 
						FLoader.ImageChecksum.ToString("X"));
					Finished(false);
					return false;
				}

				return true;
			} 
			catch (Exception e)
			{
				System.Console.WriteLine("VerifyCheckSumResult error: " + 
					e.Message);
				Finished(false);
				return false;
			}
		}

		/********************************************************************/
		private void FCommPort_OnRxLineEvent(object sender, String msg)
		{
			if(FCurrentCommandId == TCommandIds.scWaitForMsg)
			{
				// Matches anywhere in the line, so the awaited text need not be the whole reply.
				if(msg.IndexOf(FAwaitingMessage) > -1)
				{
					FTimer.Enabled = false;
					Console.WriteLine(String.Format(
						"Recieved: {0} in {1}",
						FAwaitingMessage, msg));
					DoNextCommand();
				}
				else
					Console.WriteLine(msg);
			}
			else if(FCurrentCommandId == TCommandIds.scVerifyChecksum)
			{
				if(VerifyCheckSumResult(msg))
				{
					FTimer.Enabled = false;
					DoNextCommand();
				}
				else
					Console.WriteLine(msg);

			} else
				Console.WriteLine(msg);

		}

		/********************************************************************/
		private void FLogPortManager_OnLogPortInfoChange(object sender)
		{
			if(FCurrentCommandId == TCommandIds.scAutoBaud)
			{
				// On failure the port is forced back to 19200 and the script continues rather than
				// stopping.
				if(FLogPortManager.AutoBaudSuccess)
					Console.WriteLine(String.Format("Autobaud set bit rate to: {0}",
						FLogPortManager.BaudRate));
				else
				{
					FCommPort.Open(
						((FCommPort.Settings as TCommSettings).port), TCommSettings.DefaultBaud);
					Console.WriteLine("Autobaud failed.  Assuming 19200 baud rate");
				}
				FCommPort.OnRxLineEvent += new TOnRxLineDelegate(
					FCommPort_OnRxLineEvent);
				DoNextCommand();

			}
		}


		/********************************************************************/
		private void SendCommand(String cmd)
		{

			FCommPort.SendStringCRLF(cmd);

		}

		/********************************************************************/
		private void EnableTimer(Int32 Interval)
		{
			FTimer.Stop();
			FTimer.Interval = Interval;
			FTimer.Start();
		}

		/********************************************************************/
		private void EnableTimer()
		{
			// Restarts with whatever interval was last set.
			EnableTimer((int)FTimer.Interval);
		}

		/********************************************************************/
		private void UpdateDownloadProgress()
		{
			// PercentDone is multiplied by 100, so 0.5 prints as 50.
			Console.WriteLine(String.Format("Download {0}% complete",
				FLoader.PercentDone * 100));
		}
	}




}
