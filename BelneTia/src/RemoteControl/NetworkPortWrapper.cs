/*
 * Connects to HostName:HostPort over TCP and exposes the connection as an IDataPort. Open makes a
 * new TcpClient, sets a zero linger, and starts a thread that reads the stream one byte at a time
 * and raises OnDataReceived for each byte. Close closes the stream and the client and sets both to
 * null. IsOpen needs both to be non-null and the client to be connected. The receive thread and
 * the callers share Client and ClientStream, and Open and Close lock openLock while they change
 * them.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace BelneTia
{
    namespace RemoteControl
    {
        public class NetworkPortWrapper : IDataPort
        {
            private TcpClient Client;
            private NetworkStream ClientStream;

            public event EventHandler OnPortOpened;
            public event EventHandler OnPortClosed;
            public event DataReceivedEvent OnDataReceived;

            public string HostName { get; private set; }
            public int HostPort { get; private set; }
            /// <summary>
            /// Open and Close both take this lock, and Close is also called from inside Open and
            /// from the receive thread; the lock is reentrant, so Open's call to Close does not
            /// deadlock.
            /// </summary>
            private readonly object openLock = new object();

            public NetworkPortWrapper(string HostName, int HostPort)
            {
                this.HostName = HostName;
                this.HostPort = HostPort;
            }

            public bool Open()
            {
                lock (openLock)
                {
                    try
                    {
                        // A client left behind by a dropped connection is closed before a new one
                        // takes its place.
                        if (!IsOpen && Client != null)
                        {
                            Close();
                        }

                        // This constructor connects synchronously and throws on failure; the catch
                        // below turns that into a false result.
                        Client = new TcpClient(HostName, HostPort);
                        // With linger on and a zero timeout, Close drops unsent data and resets
                        // the connection at once.
                        LingerOption lingerOption = new LingerOption(true, 0);
                        Client.LingerState = lingerOption;

                        if (Client.Connected)
                        {
                            ClientStream = Client.GetStream();
                            // A write that blocks for more than 1000 ms throws, which WriteByte
                            // and WriteData treat as a failed write.
                            ClientStream.WriteTimeout = 1000;
                            Thread RXThread = new Thread(new ThreadStart(ReceiveThread));
                            RXThread.Start();
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Reached when the constructor throws or the client reports no connection.
                    return false;
                }
            }

            private void ReceiveThread()
            {
                // The thread reads only the stream it was started for; once a reopen replaces
                // it, the thread ends without closing the new connection.
                NetworkStream stream = ClientStream;
                while (IsOpen && stream == ClientStream)
                {
                    try
                    {
                        // ReadByte blocks; -1 at end of stream and any exception close the port,
                        // which ends the loop.
                        int data = stream.ReadByte();
                        lock (Client)
                        {
                            if (data >= 0)
                            {
                                if (OnDataReceived != null)
                                {
                                    // Each byte goes out as its own one-element list, so a
                                    // three-byte burst raises OnDataReceived three times.
                                    int[] arrayValues = new int[] { data };
                                    OnDataReceived(this, new DataReceivedEventArgs(arrayValues.ToList()));
                                }
                            }
                            else if (stream == ClientStream)
                            {
                                Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (stream == ClientStream)
                            Close();
                    }

                }

            }

            public bool IsOpen
            {
                get
                {
                    // Connected reflects the last socket operation, so a peer that dropped is only
                    // noticed after a read or write fails.
                    return Client != null && ClientStream != null && Client.Connected;
                }
            }

            public string Name
            {
                get
                {
                    // For example, host "localhost" and port 5000 give "localhost:5000".
                    return HostName + ":" + HostPort;
                }
            }

            public bool Close()
            {
                lock (openLock)
                {
                    try
                    {
                        // The stream is closed before its client.
                        if (ClientStream != null)
                        {
                            ClientStream.Close();
                            ClientStream = null;
                        }
                        if (Client != null)
                        {
                            Client.Close();
                            Client = null;
                        }
                    }
                    catch (Exception)
                    {
                        // If closing throws, both fields are still set to null, so the port ends
                        // up closed either way.
                        ClientStream = null;
                        Client = null;
                    }
                }
                // Close returns true on every path, including after an exception.
                return true;

            }

            public bool WriteByte(byte data)
            {
                if (IsOpen)
                {
                    try
                    {
                        ClientStream.WriteByte(data);
                        return true;
                    }
                    catch (Exception)
                    {
                        // After a failed write the port reconnects, but the byte is not resent and
                        // the method still returns false.
                        Close();
                        Open();
                    }
                }

                return false;
            }

            public bool WriteData(byte[] data)
            {
                if (IsOpen)
                {
                    try
                    {
                        // Unlike WriteByte, a failure here returns false without reopening the
                        // port.
                        ClientStream.Write(data, 0, data.Length);
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }

                return false;
            }
        }
    }
}
