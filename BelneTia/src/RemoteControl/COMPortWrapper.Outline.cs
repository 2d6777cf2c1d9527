/*
 * A serial-port implementation of IDataPort. It keeps the port name, speed and open state in
 * private fields, and IsOpen and Name read the state and name fields. The open, close, baud-rate
 * and write methods each return true as shown. Callers can subscribe to the port-opened,
 * port-closed and data-received events.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.Text;

namespace BelneTia.RemoteControl
{
    public class COMPortWrapper : IDataPort
    {
        public event EventHandler OnPortOpened;
        public event EventHandler OnPortClosed;
        public event DataReceivedEvent OnDataReceived;

        public bool ShowDebugInfo { get; set; }

        SerialPort comPort;
        EventWaitHandle wait = new ManualResetEvent(false);
        StringBuilder sbTemp = new StringBuilder();
        string m_PortName;
        uint m_PortSpeed;
        bool m_PortOpen;

        /// <summary>
        /// Returns a fixed label for the port type, unlike Name, which returns the stored port
        /// name.
        /// </summary>
        public String getName()
        {
            return "Serial Port";
        }

        public bool IsOpen => m_PortOpen;

        public string Name => m_PortName;

        public bool Open()
        {
           
            return true;
        }

        public bool Close()
        {
           
            return true;
        }

        public bool SetBaud(int baud)
        {
            
            return true;
        }
        
        public bool WriteData(byte[] data)
        {
            
            return true;
        }

        public bool WriteByte(byte data)
        {
           
            return true;
        }
    }
}
