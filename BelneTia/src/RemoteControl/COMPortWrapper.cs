/*
 * Wraps a SerialPort behind IDataPort: it opens lazily at 115200 baud, 8 data bits, no parity and
 * one stop bit, raises one event per received byte, and writes byte arrays. One lock object guards
 * opening, releasing, baud changes, reads and writes, so the receive handler and a writer do not
 * use the port at the same time. Reading IsOpen also raises OnPortOpened or OnPortClosed when the
 * state differs from the last one reported, so these events fire only when something polls IsOpen.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BelneTia.RemoteControl
{
    public class COMPortWrapper : IDataPort
    {
        /// <summary>
        /// Null until Open creates it, and null again after ReleasePort.
        /// </summary>
        SerialPort port;
        string port_name;

        public bool ShowDebugInfo { get; set; } = false;
        public event EventHandler OnPortOpened;
        public event EventHandler OnPortClosed;
        public event DataReceivedEvent OnDataReceived;
        private readonly object openLock = new object();

        /// <summary>
        /// When true, a failed write closes the port.
        /// </summary>
        bool CloseOnHang = true;
        /// <summary>
        /// Last state reported through the open and closed events; it changes only when a matching
        /// handler is attached, so a change seen with no subscriber is reported at a later poll
        /// once one is.
        /// </summary>
        bool lastPortOpen = false;

        public COMPortWrapper(string portName)
        {
            this.port_name = portName;
        }

        /// <summary>
        /// Copies only the name; the copy has no SerialPort until its Open is called.
        /// </summary>
        public COMPortWrapper(COMPortWrapper port)
        {
            this.port_name = port.port_name;
        }

        /// <summary>
        /// Closes an open port when the wrapper is finalized.
        /// </summary>
        ~COMPortWrapper()
        {
            Close();
        }


        public string getName()
        {
            return port_name;
        }

        public bool IsOpen
        {
            get
            {
                lock (openLock)
                {
                    bool res = false;

                    if (port != null)
                    {
                        res = port.IsOpen;
                    }

                    if (res == true && lastPortOpen == false && OnPortOpened != null)
                    {
                        lastPortOpen = res;
                        OnPortOpened(this, new EventArgs());
                    }
                    else if (res == false && lastPortOpen == true && OnPortClosed != null)
                    {
                        lastPortOpen = res;
                        OnPortClosed(this, new EventArgs());
                    }

                    return res;
                }
            }
        }

        public string Name { get => port_name; }


        /// <summary>
        /// Creates the SerialPort once with 10-second read and write timeouts and the receive
        /// handler, then opens it if closed; on an already open port it just returns true. Any
        /// exception is printed when ShowDebugInfo is set and gives false.
        /// </summary>
        public bool Open()
        {
            lock (openLock)
            {
                try
                {

                    if (port == null)
                    {
                        port = new SerialPort(port_name, 115200, Parity.None, 8, StopBits.One);
                        port.WriteTimeout = 10000;
                        port.ReadTimeout = 10000;
                        port.DataReceived += DataReceivedHandler;
                    }
                    if (port != null)
                        if (!port.IsOpen)
                            port.Open();

                    return true;

                }
                catch (Exception e)
                {
                    if (ShowDebugInfo)
                    {
                        Console.WriteLine("Open port error: {0}", e.Message);
                    }
                    Close();
                    return false;
                }

            }

        }

        /// <summary>
        /// Clears the field before closing so other code under the lock sees no port, and unhooks
        /// the receive handler before the close.
        /// </summary>
        private void ReleasePort()
        {
            lock (openLock)
            {
                try
                {
                    var portToClose = port;
                    port = null;

                    portToClose.DataReceived -= DataReceivedHandler;

                    portToClose.Close();
                }
                catch (Exception e)
                {
                    if (ShowDebugInfo)
                    {
                        Console.WriteLine("Close port error: {0}", e.Message);
                    }
                }

            }
        }
        /// <summary>
        /// Releases only an open port; a closed or missing port returns true without change.
        /// </summary>
        public bool Close()
        {
            if (port != null && port.IsOpen)
            {
                try
                {
                    ReleasePort();


                    return true;
                }
                catch
                {

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Works only on an open port: it changes the rate and discards bytes already buffered at
        /// the old rate. Returns false when closed or on any exception.
        /// </summary>
        public bool SetBaud(int baud)
        {
            lock (openLock)
            {
                if (IsOpen)
                {
                    try
                    {
                        port.BaudRate = baud;
                        port.DiscardInBuffer();



                        return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Called from the SerialPort event, it reads every waiting byte and raises OnDataReceived
        /// once per byte with a one-element list, holding the lock so a write or close waits until
        /// the buffer is drained.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {

            try
            {
                lock (openLock)
                {
                    var tmp_port = port;
                    while (tmp_port != null && tmp_port.IsOpen && tmp_port.BytesToRead > 0)
                    {


                        int r = tmp_port.ReadByte();

                        if (OnDataReceived != null)
                        {
                            int[] data = new int[] { r };

                            OnDataReceived(this, new DataReceivedEventArgs(data.ToList()));
                        }
                    }
                }
            }
            catch (Exception err)
            {
                if (ShowDebugInfo)
                {
                    Console.WriteLine("Read error: {0}", err.Message);
                }
            }
        }

        /// <summary>
        /// Returns false when the port is closed; a write exception, including a timeout after 10
        /// seconds, is printed when ShowDebugInfo is set and closes the port when CloseOnHang is
        /// set.
        /// </summary>
        public bool WriteData(byte[] data)
        {
            lock (openLock)
            {
                if (IsOpen == false)
                    return false;

                lock (port)
                {
                    try
                    {
                        port.Write(data, 0, data.Length);
                        return true;
                    }
                    catch (Exception e)
                    {
                        if (ShowDebugInfo)
                        {
                            Console.WriteLine("Write error: {0}", e.Message);
                        }

                        if (CloseOnHang)
                            Close();
                    }

                    return false;
                }
            }
        }

        public bool WriteByte(byte data)
        {
            return WriteData(new byte[] { data });
        }
    }

    /// <summary>
    /// Carries received values as ints; the serial wrapper sends one value read by ReadByte per
    /// event.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        private List<int> _receivedValues;

        public DataReceivedEventArgs(List<int> receivedValues)
        {
            _receivedValues = receivedValues;
        }

        public List<int> ReceivedValues { get => _receivedValues; }
    }
}
