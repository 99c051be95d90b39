using System;
using System.IO.Ports;
using System.Collections;
using SolreVan;

namespace TortaDex
{

	/*
	 * Declares the delegate types the engine uses for posted string sends and for completion events,
	 * plus the enum of script command ids.
	 */
	public delegate void TStringDelegate(String aString);
	public delegate void ParamLessDelegate();
    /************************************************************************/
    /* Enumeration of script Commands										*/
    /************************************************************************/
    public enum TCommandIds
    {
        /// <summary>
        /// -1 marks both an unknown command word and the idle state between steps; the other ids
        /// count up from 0.
        /// </summary>
        scNotACommand = -1,
        scSetBaud,
        scDelay,
        scWaitForMsg,
        scTestExist,
        scDownload,
        scMessage,
        scAutoBaud,
        scComment,
        scResumeOnError,
        scCancelOnError,
        scAppBase,
        scVerifyChecksum,
        scDlcon,
        scRetry,
		scExpectEcho
    }

	/// <summary>
	/// Software strings which trigger actions in the load script processor
	/// </summary>
	public class ScriptCommands
	{
		private static string[] CommandNames = new string[] {"~SetBaud", "~Delay", "~WaitForMsg", 
																"~TestExist", "~Download", "~Message",
																"~AutoBaud", "~#", 
																"~ResumeOnError", "~CancelOnError", 
																"~AppBase", "~VerifyChecksum",
																"~Dlcon", "~Retry", "~ExpectEcho"};
		public ScriptCommands()
		{
		}

		public static TCommandIds GetCommandId(string Command) 
		{
			int i;
			TCommandIds res = TCommandIds.scNotACommand;

			// Compute ordinal position of enumeration and see if command name matches.
			for (i=0;i<CommandNames.Length  ;i++) 
			{
				if (string.Compare(Command, CommandNames[i],true) == 0) 
				{
					res = (TCommandIds)i;
					break;
				}
			}
			return(res);
		}

		/// <summary>
		/// Parse the string for segments separated by space or commas
		/// </summary>
		/// <param name="Command"></param>
		/// <returns></returns>
		public static string[] ParseCommand(string Command) 
		{
			string[] ArgStringArray=null;
			ArgStringArray = Command.Split(new char[]{' ',','});
			ArrayList tmpArr = new ArrayList(ArgStringArray.Length);
			for (int i=0;i<ArgStringArray.Length;i++) 
			{
				if (ArgStringArray[i] != string.Empty)
					tmpArr.Add(ArgStringArray[i]);
			}
			return(tmpArr.ToArray(typeof(string)) as string[]);
		}
	}
}
