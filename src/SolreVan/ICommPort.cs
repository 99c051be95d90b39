/*
 * Defines what a serial port object must offer: open and close, report availability, send text or
 * raw bytes, and raise events for received lines, received data, transmitted data and receive
 * errors. The script engine relies on the line event, IsOpen, SendStringCRLF, Settings and the
 * Open overload that takes a port number and a rate.
 */
using System;

namespace SolreVan{
    /************************************************************************/
    /* ICommPort.cs															*/
    /* Definition of interface for commport									*/
    /************************************************************************/

    /************************************************************************/
    /* Enumerations															*/
    /************************************************************************/

    /* Port Status----------------------------------------------------------*/
    public enum PortStatus {
        /// <summary>
        /// available follows unavailable as 1, while absent is set apart as -1.
        /// </summary>
        unavailable = 0,
        available,
        absent = -1
    }

    /* Stop bits */
    public enum StopBits {
        /// <summary>
        /// Values start at 0 and count up in declaration order, as in Parity below.
        /// </summary>
        one = 0,
        onePointFive,
        two
    }

    /* Parity settings */
    public enum Parity {
        none = 0,
        odd,
        even,
        mark,
        space
    }

    /************************************************************************/
    /* Event Definitions													*/
    /************************************************************************/
    public delegate void TOnNotifyDelegate(object sender);
    /// <summary>
    /// Byte arrays carry raw traffic, while the string delegates carry whole lines of text.
    /// </summary>
    public delegate void TOnRxDataDelegate(object sender, Byte[] data);
    public delegate void TOnRxLineDelegate(object sender, String s);
    public delegate void TOnTxLineDelegate(object sender, String s);
    /// <summary>
    /// Raised for receive errors, so the failure is delivered through an event rather than thrown
    /// to a caller.
    /// </summary>
    public delegate void TOnRxExceptionDelegate(object sender, Exception e);
    public delegate void TOnTxDataDelegate(object sender, Byte[] data);

    /// <summary>
    /// Required interface for Comm Port objects in this library
    /// </summary>
    public interface ICommPort
    {

        /// <summary>
        /// RX Data -- Data has been received.
        /// </summary>
        event TOnRxDataDelegate OnRxDataEvent;

        /// <summary>
        /// RX Line --  A line of text has been received.
        /// </summary>
        event TOnRxLineDelegate OnRxLineEvent;

        /// <summary>
        /// RX Exception -- If an exception is encountered during reception of
        /// data, this event will be fired.
        /// </summary>
        event TOnRxExceptionDelegate OnRxExceptionEvent;

        /// <summary>
        /// TX Line -- Line of text that has been sent over the port
        /// </summary>
        event TOnTxLineDelegate OnTxLineEvent;

        /// <summary>
        /// Tx Data -- The data that has been transmitted.
        /// </summary>
        event TOnTxDataDelegate OnTxDataEvent;


        /// <summary>
        /// IsOpen -- True if port object is currently active
        /// </summary>
        bool IsOpen { get;}

        /// <summary>
        /// Open the comm port referenced in settings with settings
        /// </summary>
        void Open();

        /// <summary>
        /// Open the comm port at 'Port' at 'baud'
        /// </summary>
        /// <param name="Port">Comm Port #</param>
        /// <param name="Baud">Baud rate</param>
        void Open(int Port, int Baud);

        /// <summary>
        /// Close the comm port.
        /// </summary>
        void Close();

        /// <summary>
        /// Returns information about the availability of the port
        /// </summary>
        /// <returns>unavailable, available, or absent</returns>
        PortStatus Available();

        /// <summary>
        /// Send a string over the interface as is.
        /// </summary>
        /// <param name="s">String of text to send</param>
        void SendString(String s);

        /// <summary>
        /// Sends a string 's' followed by a line ending.
        /// </summary>
        /// <param name="s">String of text to send</param>
        void SendStringCRLF(String s);

        /// <summary>
        /// Send raw data in a byte array
        /// </summary>
        /// <param name="data">Bytes to send</param>
        void SendData(Byte[] data);


        /// <summary>
        /// Comm Port settings
        /// </summary>
        ICommSettings Settings { get; set;}

        /// <summary>
        /// Redeclared so that code holding only the interface can get a readable port name; the
        /// engine puts it in its "is not available" error.
        /// </summary>
        String ToString();

    }
}
