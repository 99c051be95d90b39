/*
 * Declares the delegate types the engine uses for posted string sends and for completion events,
 * plus the enum of script command ids.
 */
using System;

namespace TortaDex
{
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

}
