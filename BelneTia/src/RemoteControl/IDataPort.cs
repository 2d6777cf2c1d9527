using System;

namespace BelneTia.RemoteControl
{
    /// <summary>
    /// The sender is passed with the data so one handler can serve several ports.
    /// </summary>
    public delegate void DataReceivedEvent(IDataPort sender, DataReceivedEventArgs e);

    // General Interface for Port Controls
    public interface IDataPort
    {
        // Opens the Port
        bool Open();

        // Closes the Port
        bool Close();

        // Port Open Status Flag
        bool IsOpen { get; }

        // Port Name
        string Name { get; }

        // Writes byte array to port.
        bool WriteData(byte[] data);

        // Writes a single byte to port.
        bool WriteByte(byte data);

        // Events

        // Port opened
        event EventHandler OnPortOpened;

        // Port closed
        event EventHandler OnPortClosed;

        // Data received
        event DataReceivedEvent OnDataReceived;
    }
}
