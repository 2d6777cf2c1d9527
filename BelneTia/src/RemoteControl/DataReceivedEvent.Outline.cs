/*
 * Defines the handler signature for IDataPort's OnDataReceived event.
 */
namespace BelneTia.RemoteControl
{
    /// <summary>
    /// The sender lets one handler tell apart several ports.
    /// </summary>
    public delegate void DataReceivedEvent(IDataPort sender, DataReceivedEventArgs e);
}
