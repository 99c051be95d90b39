using System;
using System.IO.Ports;
using System.Collections;
using SolreVan;

namespace TortaDex
{

	public enum TCommandIds {scSetBaud, scDelay, scWaitForMsg, scTestExist, scDownload, scMessage,
								scAutoBaud, scNcomment, scResumeOnError, scCancelOnError,scAppBase, 
								scVerifyChecksum, scDlcon, scRetry, scExpectEcho, 
								scNotACommand};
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
