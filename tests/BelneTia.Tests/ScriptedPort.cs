/*
 * Answers each packet written to it inside the WriteData call, by raising OnDataReceived with the
 * escaped bytes of the packet that Answer returns.
 */
using System;
using System.Linq;
using BelneTia.RemoteControl;

namespace BelneTia.Tests
{
    /// <summary>
    /// A port that answers each packet written to it with the packet Answer gives, or with
    /// nothing when that is null.
    /// </summary>
    internal class ScriptedPort : IDataPort
    {
        public Func<EASerialMessage, EASerialMessage> Answer { get; set; }
        public bool IsOpen { get; private set; }
        public string Name => "scripted";
        /// <summary>
        /// Subscriptions to the open and close events are discarded, so those events never reach a
        /// handler.
        /// </summary>
        public event EventHandler OnPortOpened { add { } remove { } }
        public event EventHandler OnPortClosed { add { } remove { } }
        public event DataReceivedEvent OnDataReceived;

        public bool Open()
        {
            return IsOpen = true;
        }

        public bool Close()
        {
            IsOpen = false;
            return true;
        }

        /// <summary>
        /// Single bytes are accepted but never answered.
        /// </summary>
        public bool WriteByte(byte data)
        {
            return true;
        }

        public bool WriteData(byte[] data)
        {
            // Rebuilds the written bytes into a message one byte at a time, so Answer sees the
            // request's command and payload.
            EASerialMessage request = new EASerialMessage();
            foreach (byte input in data)
            {
                request.AddDataByteEscaped(input);
            }
            EASerialMessage reply = Answer(request);
            if (reply != null)
            {
                // The reply is delivered before WriteData returns, so the caller has it as soon as
                // the write completes.
                OnDataReceived(this, new DataReceivedEventArgs(reply.PacketDataEscaped.Select(input => (int)input).ToList()));
            }
            return true;
        }
    }
}
