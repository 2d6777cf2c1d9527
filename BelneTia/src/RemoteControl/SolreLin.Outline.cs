using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace BelneTia.RemoteControl
{
    public class SolreLin : IDisposable
    {
        public int DebugLevel { get; set; }

        public SolreLin()
        {
            
        }

        public event EventHandler OnConnect;
        public event EventHandler OnDisconnect;

        protected IDataPort port => null;

        public void OpenPort()
        {
           
        }

        public void ClosePort()
        {
           
        }

        /// <summary>
        /// Always false, whatever OpenPort did.
        /// </summary>
        public bool IsPortOpen => false;

        public delegate void PacketAvailableEvent(SolreLin sender, PacketAvailableEventArgs e);
        public event PacketAvailableEvent OnPacketReceived;

        public class PacketAvailableEventArgs : EventArgs
        {
            public EASerialMessage Packet { get; }
        }

        public event EventHandler OnAckReceived;

        protected void SetAcksEnabled(bool enabled)
        {
            
        }


        public delegate void PacketWarningEvent(SolreLin sender, PacketWarningEventArgs e);
        public event PacketWarningEvent OnPacketWarning;

        public class PacketWarningEventArgs : EventArgs
        {
            public int Command { get; }
            public int Target { get; }
            public int Retries { get; }
            public bool TimedOut { get; }
            public bool Cancelled { get; }
        }

    
        
        /// <summary>
        /// How many times it will try to re-send a command until timeout is reached
        /// </summary>
        public int TransmissionRetryCount { get; set; }
        /// <summary>
        /// The timeout for expiring all retries to recieve a reply for command in ms
        /// </summary>
        public int TransmissionTimeOut { get; set; }
        /// <summary>
        /// Time to let processor wait for a response in ms
        /// </summary>
        public int ReceiveRetryTimeOut { get; set; }
        // Enable support for ACK/NAK from meter

        public bool WaitForAcks { get; set; }

        /// <summary>
        /// Empty while there is no port.
        /// </summary>
        public string Name => port != null ? port.Name : "";
        
        /// <summary>
        /// This function HAS to get invoked.  It is what handles the incoming commands as they are asynchronously recieved.
        /// Basically, you NEED to run it from a thread to handle everything going on.
        /// </summary>
        public IEnumerable<EASerialMessage> GetRXHandler()
        {
            return new List<EASerialMessage>();
        }

        /// <summary>
        /// Always reports the packet as queued.
        /// </summary>
        public bool PendSendPacket(EASerialMessage packet)
        {
            
            return true;
        }

        /// <summary>
        /// Returns a fresh empty message, never the reply to command.
        /// </summary>
        public EASerialMessage SendPacketForResult(EASerialMessage inputMesssage, int command)
        {
            return new EASerialMessage();
        }

        public void SendPacketTransmitOnly(EASerialMessage inputMesssage)
        {
            
        }

        /// <summary>
        /// Always returns a single zero, whatever the command.
        /// </summary>
        public IEnumerable<short> SimpleRequest(int command)
        {
            return new List<short> { 0 };
        }

        public IEnumerable<short> SimpleRequest(int command, short[] payloadTX)
        {
            return new List<short> { 0 };
        }

        public class PacketRXRequest : IDisposable
        {
            public int TargetCommand { get; }

            public bool Cancelled { get; private set; }

            /// <summary>
            /// Yields one empty message and ignores timeout.
            /// </summary>
            public IEnumerable<EASerialMessage> GetRXPackets(int timeout)
            {
                yield return new EASerialMessage();
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
        }

        /// <summary>
        /// Disposing closes the port first; the finalizer path does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClosePort();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
