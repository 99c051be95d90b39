/*
 * Holds the serial line parameters for one port and saves or loads them as XML. The defaults are
 * port 1, 19200 baud, 8 data bits, no parity and one stop bit. XmlSerializer writes and reads back
 * the public fields. The protected loader takes a type so that a subclass can load itself through
 * the same path.
 */
using System;

using System.Xml.Serialization;
using System.IO;

namespace SolreVan
{
    /// <summary>
    /// Provides a class that implements the ICommSettings interface for RS232 serial communication.
    /// All parameters are assigned default values in the class' constructor.
    /// </summary>
    public class TCommSettings : ICommSettings
    {
        static public int DefaultPort { get { return 1; } }
        static public int DefaultBaud { get { return 19200; } }

        // Public interface
        public int port    = DefaultPort;
        public int baudRate = DefaultBaud;
        /// <summary>
        /// SetupCommState writes the numeric value of these enums straight into the DCB, so their
        /// values are taken as the Win32 codes.
        /// </summary>
        public Parity    parity    = Parity.none;
        /// <summary>
        /// The port opener writes this value into the DCB's ByteSize.
        /// </summary>
        public int dataBits  = 8;
        public StopBits  stopBits  = StopBits.one;

        /// <summary>
        /// Sets the COM port number parameter and the baudrate parameter.
        /// Note that the number of databits, parity and databits is hardcoded
        /// to the defaults inside this project.
        /// </summary>
        /// <param name="Port">The port number. Port numbers 1,2,3,4,10,11,12,13,etc are acceptable</param>
        /// <param name="Baud">The baud rate in bits pr second.. 300,1200,9600,19200, etc</param>
        public void SetStandard(int Port, int Baud)
        {
            // Any earlier dataBits, parity or stopBits values are overwritten, so the result is
            // always 8N1.
            dataBits  = 8;
            stopBits  = StopBits.one;
            parity    = Parity.none;
            port      = Port;
            baudRate  = Baud;
        }

        /// <summary>
        /// Saves the object to a stream in XML format.
        /// </summary>
        /// <param name="s">The stream to receive the XML data.</param>
        public void SaveAsXML(Stream s)
        {
            // Serializing by runtime type means a subclass also writes its extra public fields.
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(s, this);
        }

        /// <summary>
        /// Loads a TCommSettings-object from an XML stream.
        /// </summary>
        /// <param name="s">The input stream, receiving the XML data.</param>
        /// <returns>The TCommSettings object, if loaded OK, or NULL, if a serializating/file exception occurred while loading.</returns>
        static public TCommSettings LoadFromXML(Stream s)
        {
            return LoadFromXML(s, typeof(TCommSettings));
        }

        /// <summary>
        /// Protected, overridable method for creating instances of the proper type
        /// in derived classes.
        /// </summary>
        /// <param name="s">The input stream, receiving the XML data.</param>
        /// <param name="t">The type of the object to create.</param>
        /// <returns>An instance with the data from the XML stream.</returns>
        protected static TCommSettings LoadFromXML(Stream s, System.Type t)
        {
            XmlSerializer serializer = new XmlSerializer(t);
            try
            {
                // The cast requires t to be TCommSettings or a subclass. Otherwise the cast
                // throws, and the catch below handles it.
                return (TCommSettings)serializer.Deserialize(s);
            }
            catch
            {
                // Any failure, whether malformed XML or a wrong type, comes back as null, so
                // callers must test for null rather than catch an exception.
                return null;
            }
        }
    }
}
