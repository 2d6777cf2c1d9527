using System;

namespace BelneTia.RemoteControl
{
    /// <summary>
    /// Interface describes for now a simple SerialPort subset and does not implement the whole 
    /// set of commands available in the SerialPort class. Since our current works require no 
    /// more at the moment.
    /// </summary>
    public interface IDataPort
    {
        /// <summary>
        /// Opens the port
        /// </summary>
        bool Open();

        /// <summary>
        /// closes the port
        /// </summary>
        bool Close();

        /// <summary>
        /// returns the port open state
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// returns the port name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// write out binary data on the serial port
        /// </summary>
        bool WriteData(byte[] data);

        /// <summary>
        /// write an single byte to the serial port
        /// </summary>
        bool WriteByte(byte data);

        /// <summary>
        /// Callback event in case the port has been opened 
        /// </summary>
        event EventHandler OnPortOpened;

        /// <summary>
        /// Callback event in case the port has been closed
        /// </summary>
        event EventHandler OnPortClosed;

        /// <summary>
        /// Callback event in case data has been been received on the serial port.
        /// </summary>
        event DataReceivedEvent OnDataReceived;
    }
}
