/*
 * A network-host implementation of IDataPort whose Name is the host name. IsOpen is fixed at
 * false, and the open and write methods return true. Close raises OnPortClosed and then returns
 * true.
 */
using System;
using System.Net.Sockets;

namespace BelneTia.RemoteControl
{
    public class NetworkPortWrapper : IDataPort
    {
        public event EventHandler OnPortOpened;
        public event EventHandler OnPortClosed;
        public event DataReceivedEvent OnDataReceived;

        public string HostName { get; }
        public int HostPort { get; }

        public bool Open() {
            
            return true;
        }

        public bool IsOpen => false;

        public string Name => HostName;

        public bool Close()
        {
            
            // The null-conditional call skips raising the event when no handler is subscribed.
            OnPortClosed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool WriteByte(byte data)
        {
            
            return true;
        }

        public bool WriteData(byte[] data)
        {
            
            return true;
        }
    }
}
