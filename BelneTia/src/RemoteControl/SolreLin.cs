using System;
using System.Linq;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using BelneTia;

namespace BelneTia
{
    namespace RemoteControl
    {
        /// <summary>
        /// One framed packet of the serial link: a 7-byte header (start byte, size, command and
        /// parameter count, each count split into two 7-bit bytes) followed by a payload read as
        /// little-endian 16-bit parameters.
        /// </summary>
        public class EASerialMessage
        {
            private int headerID = 0;
            /// <summary>
            /// Header bytes are counted by headerID until it reaches 7; after that the position is
            /// 7 plus the payload bytes held, so a message built with a command starts already past
            /// its header.
            /// </summary>
            private int DataID { get => headerID < 7 ? headerID : 7 + payload.Count; }
            List<byte> payload = new List<byte>();
            private bool escaped = false;

            /// <summary>
            /// 0xF0 is the start-of-packet byte; the header is only accepted when it begins with
            /// it.
            /// </summary>
            private byte startByte = 0xF0;
            private UInt16 packetSizeExpected = 0;
            private UInt16 command = 0;
            private UInt16 numParamsExpected = 0;


            public EASerialMessage()
            {
                headerID = 0;
            }

            /// <summary>
            /// Starting headerID at 7 makes AddDataByte append to the payload instead of
            /// overwriting header fields.
            /// </summary>
            public EASerialMessage(int command)
            {
                headerID = 7;// Header size

                this.command = (UInt16)command;
            }
            public EASerialMessage(int command, IEnumerable<short> payload)
            {
                headerID = 7;// Header size

                this.command = (UInt16)command;

                Payload = payload;
            }

            //Provided so that class can be initialized without further interactions
            public void AddDataByte(Byte input)
            {
                // Header fields carry 7 bits per byte, low byte first; for example a size of 200
                // arrives as 0x48 then 0x01.
                if (DataID < 7)
                {
                    switch (DataID)
                    {
                        case 0:
                            startByte = input;
                            break;
                        case 1:
                            packetSizeExpected = (UInt16)(input & 0x7F);
                            break;
                        case 2:// The L.O.B of the size data is for some reason last instead of first like the others are
                            packetSizeExpected |= (UInt16)((input & 0x7F) << 7);
                            break;
                        case 3:
                            command = (UInt16)(input & 0x7F);
                            break;
                        case 4:
                            command |= (UInt16)((input & 0x7F) << 7);
                            break;
                        case 5:
                            numParamsExpected = (UInt16)(input & 0x7F);
                            break;
                        case 6:
                            numParamsExpected |= (UInt16)((input & 0x7F) << 7);
                            // The payload is cleared once the header is complete so bytes from an
                            // abandoned packet never carry over.
                            payload = new List<byte>();
                            break;
                    } // Some basic error checking
                    // A first byte other than 0xF0 resets the counter, so bytes are dropped until
                    // a start byte appears.
                    if (startByte != 0xF0)
                        headerID = 0;
                    else
                        headerID++;
                } else
                {
                    payload.Add(input);
                }
            }

            ///<summary>
            ///Processes 1 data byte that may be part of an escaped multi-byte sequence<br />
            ///Automatically detects new listens (SOL bytes) and cancels out and restarts class (discarding any data already received)
            ///</summary>
            public void AddDataByteEscaped(Byte input)
            {
                // SOL means start a new packet and discard any previous data
                if (input == 0xF0)
                {
                    // A start byte restarts the packet even in the middle of one, discarding
                    // whatever was collected.
                    headerID = 0;
                    payload = new List<byte>();
                }

                // The header is taken unescaped; escape handling only applies to payload bytes.
                if (DataID < 7)// Non-escaped portion of packet
                {
                    AddDataByte(input);
                } else
                {
                    // Escape means the next valid byte will be 0xF0 to 0xF2 with SOL = 0xF0, ESC = 0xF1 and MSG = 0xF2
                    if (input == 0xF2)
                    {
                        // 0xF2 is never stored itself; it marks that the next byte is an offset
                        // from 0xF0.
                        escaped = true;
                    }
                    // Perform unescaping process for reconstruction of packet with MSG (0xF0 - 0xF2) instead of the 2 bytes received
                    else if (escaped)
                    {
                        // An escaped 0x01, for example, is restored as 0xF1.
                        this.payload.Add((byte)(input + 0xF0));
                        escaped = false;
                    } else
                    {
                        this.payload.Add(input);
                    }
                }
            }


            public int NumBytesReceived { get => DataID; }


            /// <summary>
            /// Each parameter is two payload bytes after the 7 header bytes; three parameters need
            /// 13 bytes.
            /// </summary>
            private int TotalPacketSize { get => NumParams * 2 + 7; }

            /// <summary>
            /// Completion relies on the parameter count from the header, so a short payload is not
            /// reported complete until every announced byte has arrived.
            /// </summary>
            public bool PacketComplete { get => DataID >= TotalPacketSize; }

            /// <summary>
            /// Adds 2 byte packet element to end of the packet data
            /// </summary>
            /// <param name="data">int to add as 2 byte element</param>
            public void AddInt16(int data)
            {
                byte LO = (byte)(data & 0xff);
                byte HI = (byte)((data >> 8) & 0xff);
                AddDataByte(LO);
                AddDataByte(HI);
            }

            private int ConvInt16(byte lower, byte upper)
            {
                return lower + (upper << 8);
            }

            /// <summary>
            /// Single value part of sequence as Int16 (allows for proper conversions of sign)
            /// </summary>
            /// <param name="index">Arrayindex type number of short 0 indexed to read.</param>
            /// <returns>Single Int16 value as element</returns>
            public int ReadParam16(int index)
            {            
                // Out-of-range or partially received parameters read as 0; the Int16 cast makes
                // 0xFFFF come back as -1.
                return index < NumParams && index * 2 + 1 < payload.Count ? (Int16)ConvInt16(payload[index * 2], payload[index * 2 + 1]) : 0;
            }
            /// <summary>
            /// Short value (/10) representing Decibel signal strength<br />
            /// Returns -100 when index is not below NumParams
            /// </summary>
            /// <param name="index">Arrayindex type number of short (0 indexed) to read for Decibel element</param>
            /// <returns></returns>
            public float ReadParamDB(int index)
            {
                // Values are tenths of a decibel, so a raw -735 reads as -73.5; an index past
                // NumParams gives -100.
                return index < NumParams ? ReadParam16(index) / 10f : -100f;
            }

            public int Size
            {
                // Size is the larger of the announced size and the payload plus 2, so a message
                // being built still reports enough room for what it holds.
                get => packetSizeExpected > payload.Count + 2 ? packetSizeExpected : payload.Count + 2;
            }

            public int Command { get => command; }

            /// <summary>
            /// Like Size, the count never falls below the number of whole 2-byte pairs already in
            /// the payload.
            /// </summary>
            public int NumParams { get => numParamsExpected > payload.Count / 2 ? numParamsExpected : payload.Count / 2; }

            /// <summary>
            /// Payload data as segments of 2 byte packets
            /// </summary>
            public IEnumerable<short> Payload { get
                {
                    // A trailing odd byte is ignored because only whole pairs are returned.
                    for (int i = 0; i < payload.Count / 2;i++)
                        yield return (short)ReadParam16(i);
                }
                set
                {
                    // Setting the payload replaces it; it does not append.
                    payload.Clear();
                    foreach (short val in value)
                        AddInt16(val);
                } }

            /// <summary>
            /// decibel values be provided to server with 1 decimal point of precision 
            /// as decibel * 10 to convert into 2 bytes
            /// </summary>
            public void AddDBValue(float value)
            {
                // Rounding to one decimal place gives -73.46 becoming -735.
                int DBWORD = (int)Math.Round(value * 10f);
                AddInt16(DBWORD);
            }

            /// <summary>
            /// Converts string into ascii int code structure for server
            /// </summary>
            /// <param name="data">String to add to payload</param>
            public void AddString(string data)
            {
                // Turn string into char data and push into payload using 1 byte per character (excluding 2 byte packets)
                // Characters are cast to a byte, so anything above 0xFF keeps only its low byte.
                foreach (char character in data)
                {
                    this.AddDataByte((byte)character);
                }
                // Terminator character sequence
                this.AddInt16(0);
                // Add two more zeros if the string length is even, one if it is odd
                if (data.Length % 2 == 0)
                {
                    // The padding keeps the total byte count even so the string fills whole
                    // parameters: "ab" plus four zeros gives 6 bytes, "abc" plus three gives 6.
                    this.AddInt16(0);
                }
                else
                {
                    this.AddDataByte(0);
                }
            }

            /// <summary>
            /// retrieves a payload segment as a string instead of int16 value, 
            /// as string characters are stored as 1 byte per char instead of 2
            /// </summary>
            /// <param name="offset">Starting offset to parse for string content (dependent on inner command)</param>
            public string GetString(int offset)
            {
                string outval = "";
                // The offset counts 16-bit parameters, so a string beginning at parameter 2 starts
                // at byte 4; it reads until a zero byte or the end of the payload.
                for (int i = offset * 2; i < this.payload.Count; i++)
                {
                    char p = (char)this.payload[i];
                    if (p == 0)
                        break;
                    outval += p;
                }
                return outval;
            }

            /// <summary>
            /// Converts integer into fractional amount
            /// <br />
            /// Example: ReadFloat(1,1000) will convert the short at packet index 1 to a fractional number dividing the value retrieved by 2nd parameter.
            /// </summary>
            public float ReadFloat(int index, int scale)
            {
                // ReadFloat(1, 1000) on a stored 2500 returns 2.5; a scale of 0 gives an infinity
                // or NaN because the division is done in floating point.
                return ReadParam16(index) / (float)scale;
            }

            //Not considering payload as required to get byte data any more
            private IEnumerable<byte> Header
            {
                get
                {
                    yield return startByte;                                     //1
                    // Masks keep 14 bits across the two 7-bit bytes, so counts of 16384 or more
                    // wrap around.
                    yield return (byte)(Size & 0x7F);                           //2
                    yield return (byte)((Size & 0x3f80) >> 7);                  //3
                    yield return (byte)(Command & 0x7F);                        //4
                    yield return (byte)((Command & 0x3f80) >> 7);               //5
                    yield return (byte)(NumParams & 0x7F);                      //6
                    yield return (byte)((NumParams & 0x3f80) >> 7);             //7
                }
            }

            public IEnumerable<byte> PacketData
            {
                get
                {
                    return Header.Concat(payload);
                }
            }

            /// <summary>
            /// Generates segment of command received expecting response value pairs
            /// </summary>
            public IEnumerable<UInt16> Params
            {
                get
                {
                    IEnumerator<byte> bytes = payload.GetEnumerator();
                    while (bytes.MoveNext())
                    {
                        // Pairs are little-endian; an odd trailing byte is dropped.
                        UInt16 param = bytes.Current;
                        if (bytes.MoveNext())
                        {
                            param |= (UInt16)(bytes.Current << 8);
                            yield return param;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns as payload to command with escapes already inserted
            /// </summary>
            public IEnumerable<byte> PacketDataEscaped
            {
                get
                {
                    int j = 0;
                    foreach (byte value in PacketData)
                    {
                        // The seven header bytes pass through unescaped; in the payload, each of
                        // 0xF0 to 0xF2 becomes 0xF2 followed by its offset, so 0xF1 is sent as
                        // 0xF2 0x01.
                        if (value >= 0xF0 && value <= 0xF2 && j > 6)
                        {
                            yield return 0xF2;
                            yield return (byte)(value - 0xF0);
                        } else
                        {
                            yield return value;
                        }
                        j++;
                    }
                }
            }
        }


        /// <summary>
        /// Drives an IDataPort: it reassembles incoming packets, sends packets with an optional ack
        /// wait, and matches responses by command number with retries.
        /// </summary>
        public class SolreLin : IDisposable
        {
            private IDataPort _port;

            public class PacketAvailableEventArgs : EventArgs
            {
                private EASerialMessage _Packet;

                public PacketAvailableEventArgs(EASerialMessage Packet)
                {
                    _Packet = Packet;
                }

                public EASerialMessage Packet { get => _Packet; }
            }
            public delegate void PacketAvailableEvent(SolreLin sender, PacketAvailableEventArgs e);
            public event PacketAvailableEvent OnPacketReceived;

            public event EventHandler OnConnect;
            public event EventHandler OnDisconnect;
            public event EventHandler OnAckReceived;

            /// <summary>
            /// Provides useful debug packets depending on log level.<br />
            /// Disabled = 0,<br />
            /// Default = 1,<br />
            /// Packet = 2<br />
            ///</summary>
            public int DebugLevel { get; set; } = 0;

            CancellationTokenSource Canceller = new CancellationTokenSource();

            public class PacketWarningEventArgs : EventArgs
            {
                private int _command;
                private int _target;
                private int _retries;
                private bool _timedout;
                private bool _cancelled;

                internal PacketWarningEventArgs(int command, int target, int retries, bool timedout, bool cancelled)
                {
                    _command = command;
                    _target = target;
                    _retries = retries;
                    _timedout = timedout;
                    _cancelled = cancelled;
                }
                public int Command { get => _command; }
                public int Target { get => _target; }
                public int Retries { get => _retries; }
                public bool TimedOut { get => _timedout; }
                public bool Cancelled { get => _cancelled; }
            }

            /// <summary>
            /// Subscribes to every received packet from the moment it is created until it is
            /// disposed, queues them, and stops waiting when the protocol's token is cancelled.
            /// </summary>
            public class PacketRXRequest : IDisposable
            {
                CancellationToken Canceller;
                internal bool _transmitted;

                SemaphoreSlim RXNotifier;

                private int targetCommand;

                BlockingCollection<EASerialMessage> PacketReader;

                SolreLin _protocol;

                public int TargetCommand { get =>  targetCommand; }

                public PacketRXRequest(SolreLin protocol)
                {
                    _transmitted = false;
                    this._protocol = protocol;
                    // Holds the token current at construction; when the port closes that token is
                    // cancelled and pending waits end.
                    Canceller = protocol.Canceller.Token;
                    // Initialize with no packets yet sent
                    RXNotifier = new SemaphoreSlim(0);
                    PacketReader = new BlockingCollection<EASerialMessage>();
                    _protocol.OnPacketReceived += OnPacketReceived;
                }

                public bool Cancelled { get => Canceller.IsCancellationRequested; }

                /// <summary>
                /// Notifies system that packet stack has been updated for packets related to command<br />
                /// called by event subscribe in constructor 
                /// </summary>
                internal void PacketUpdated()
                {
                    RXNotifier.Release();
                }
                /// <param name="timeout">Time in ms to wait for another packet before exiting loop</param>
                internal bool WaitPacket(int timeout)
                {
                    try
                    {
                        return RXNotifier.Wait(timeout, Canceller);
                    } catch (Exception)
                    {
                        return false;
                    }
                }
                public IEnumerable<EASerialMessage> GetRXPackets(int timeout)
                {
                    EASerialMessage packet;
                    do
                    {
                        try
                        {
                            // A timeout, a cancellation or a completed queue all end the sequence,
                            // so callers see a finite list of packets.
                            if (!PacketReader.TryTake(out packet, timeout, Canceller))
                                packet = null;
                        } catch (Exception)
                        {
                            packet = null;
                        }
                        if (packet != null)
                            yield return packet;
                    } while (packet != null);

                }

                /// <summary>
                /// Runs on the port's receive path under readLock, so it must not block.
                /// </summary>
                private void OnPacketReceived(SolreLin sender, PacketAvailableEventArgs e)
                {
                    PacketReader.TryAdd(e.Packet);
                    PacketUpdated();
                }

                #region IDisposable Support
                private bool disposedValue = false; // To detect redundant calls

                protected virtual void Dispose(bool disposing)
                {
                    if (!disposedValue)
                    {
                        if (disposing)
                        {
                            _protocol.OnPacketReceived -= OnPacketReceived;
                            // Disables wait on  handler
                            PacketReader.CompleteAdding();
                        }

                        disposedValue = true;
                    }
                }

                public void Dispose()
                {
                    Dispose(true);
                }
                #endregion
            }

            #region Response / Retry Settings
            /// <summary>
            /// Amount of times to resend a packet before timing out. <br />
            /// Valid range should be 2-5
            /// </summary>
            public int TransmissionRetryCount { get; set; } = 4;
            /// <summary>
            /// Timeout period in ms the remote system has to respond to the packet before failing.
            /// </summary>
            public int TransmissionTimeOut { get; set; } = 1000;
            /// <summary>
            /// Amount of time (ms) between a response packet arrives to wait for a command/response final packet (multiple responses). <br />
            /// Larger time may greatly impact performance.
            /// </summary>
            public int ReceiveRetryTimeOut { get; set; } = 250;
            #endregion



            /// <param name="port"></param>
            /// <param name="autoStart">Automatically opens the port</param>
            public SolreLin(IDataPort port, bool autoStart)
            {
                this._port = port;
                if (autoStart)
                    OpenPort();
                port.OnDataReceived += OnDataReceived;
                port.OnPortOpened += OnPortOpened;
                port.OnPortClosed += OnPortClosed;
            }



            public SolreLin()
            {
            }





            /// <summary>
            /// Any request waiting on the old token is cancelled, and a fresh source is put in
            /// place for requests made later.
            /// </summary>
            void replaceCancellationToken()
            {
                lock (this)
                {
                    if (Canceller != null)
                    {
                        Canceller.Cancel();
                        Canceller = new CancellationTokenSource();
                    }
                }
            }

            private void OnPortOpened(object sender, EventArgs e)
            {
                if (OnConnect != null)
                    OnConnect(this, e);
            }
            private void OnPortClosed(object sender, EventArgs e)
            {
                if (OnDisconnect != null)
                    OnDisconnect(this, e);
                //Cancel pending receive requests
                replaceCancellationToken();
            }


            protected IDataPort port { get => _port; }

            /// <summary>
            /// Debug outputs to messages to console based on treshold
            /// </summary>
            /// <param name="level">Message is written when level is not above DebugLevel</param>
            /// <param name="message"></param>
            private void debugMessage(int level, string message)
            {
                if (!(level > DebugLevel))
                    Console.WriteLine(message);
            }

            public void OpenPort()
            {
                if (!port.IsOpen)
                    port.Open();
            }

            public void ClosePort()
            {
                if (port.IsOpen)
                    port.Close();
            }

            public bool IsPortOpen { get => port.IsOpen; }

            private void OnDataReceived(IDataPort port, DataReceivedEventArgs e)
            {
                lock (readLock)
                {
                    foreach (int receivedValue in e.ReceivedValues)
                    {
                        byte myByte = (byte)receivedValue;
                        // A start byte opens a new message; earlier bytes that have no open
                        // message are dropped.
                        if (myByte == 0xF0)
                        {
                            debugMessage(2, "First packet byte received");
                            //Received First Character
                            inputMessage = new EASerialMessage();
                        } else if (myByte == 0xF1)
                        {
                            debugMessage(2, "Ack read");
                            //Acknowledement detected - release command transmission
                            if (OnAckReceived != null)
                                OnAckReceived(this, new EventArgs());
                            try
                            {
                                // If ackLock has been disposed the ack is ignored rather than
                                // raising.
                                ackLock.Set();
                            } catch (ObjectDisposedException) { }
                        }

                        if (inputMessage != null)
                        {
                            inputMessage.AddDataByteEscaped(myByte);
                            if (inputMessage.PacketComplete)
                            {
                                debugMessage(2, "Packet received");

                                //Packet is complete - transfer response or command received event
                                if (OnPacketReceived != null)
                                    OnPacketReceived(this, new PacketAvailableEventArgs(inputMessage));
                                if (sendAcksBack)
                                {
                                    lock (port)
                                    {
                                        port.WriteByte(0xF1);
                                    }
                                }
                                // Dropping the finished message means bytes after it are ignored
                                // until the next start byte.
                                inputMessage = null;
                            }
                        }
                    }
                }
            }


            private ConcurrentDictionary<int, object> commandLock = new ConcurrentDictionary<int, object>();
            public event PacketWarningEvent OnPacketWarning;
            public delegate void PacketWarningEvent(SolreLin sender, PacketWarningEventArgs e);

            private EASerialMessage inputMessage = null;

            private object readLock = new object();

            #region Serial Protocol Acks
            private bool acksEnabled = false;

            AutoResetEvent ackLock = new AutoResetEvent(false);

            private bool sendAcksBack = false;


            private object writeLock = new object();

            public bool WaitForAcks { get { return acksEnabled; } set { acksEnabled = value; } }
            #endregion

            public string Name { get => port != null ? port.Name : "";  }

            /// <summary>
            /// Sends the packet and waits for a response with the target command,
            /// resending up to TransmissionRetryCount times when no response arrives.
            /// </summary>
            private EASerialMessage HandleRequest(EASerialMessage TXPacket, int targetCommand)
            // Optional promise to return EASerialMessage
            {
                int retry = 0;
                EASerialMessage respond = null;
                bool cancelled = false;
                bool sucess = false;
                
                while (!sucess && retry < TransmissionRetryCount)
                {
                    // One lock per response command keeps two callers waiting for the same reply
                    // from taking each other's packets.
                    commandLock.TryAdd(targetCommand, new object());
                    lock (commandLock[targetCommand])
                    {
                        // The request subscribes before sending so a quick reply cannot arrive
                        // before anyone is listening.
                        using (PacketRXRequest request = new PacketRXRequest(this))
                        {
                            if (SendCurrentPacket(TXPacket))
                            {
                                // Packets for other commands are consumed and dropped; waiting
                                // stops at the first packet that matches or at the first gap
                                // longer than the timeout.
                                respond = request.GetRXPackets(TransmissionTimeOut).Where(packet => packet.Command == targetCommand).FirstOrDefault();
                                sucess = respond != null;
                                if (request.Cancelled)
                                {
                                    cancelled = true;
                                    break;
                                }
                            }
                        }

                    }
                    if (!sucess && !cancelled)
                        retry++;
                    else
                        break;
                }
                // A timeout means every attempt failed; a warning is raised whenever at least one
                // retry happened.
                bool timedout = retry >= TransmissionRetryCount;
                if (retry > 0)
                {
                    if (timedout)
                        debugMessage(1, "Packet transmission timedout");
                    else
                        debugMessage(1, "Packet transmission retried " + retry + " time(s)");

                    if (OnPacketWarning != null)
                        OnPacketWarning(this, new PacketWarningEventArgs(TXPacket != null ? TXPacket.Command : -1, targetCommand, retry, timedout, cancelled));
                }
                return respond;
            }

            public IEnumerable<EASerialMessage> GetRXHandler()
            {
                // A timeout of -1 waits with no limit, so this sequence ends only when cancelled;
                // the request unsubscribes once the sequence ends or its enumerator is disposed.
                using (PacketRXRequest request = new PacketRXRequest(this))
                {
                    foreach (EASerialMessage packet in request.GetRXPackets(-1))
                        yield return packet;
                }
            }

            public bool PendSendPacket(EASerialMessage packet)
            {
                return SendCurrentPacket(packet);
            }

            public EASerialMessage SendPacketForResult(EASerialMessage inputMesssage, int command)
            {
                return HandleRequest(inputMesssage, command);
            }

            public void SendPacketTransmitOnly(EASerialMessage inputMesssage)
            {
                Task.Run(() => SendCurrentPacket(inputMesssage));
            }

            public IEnumerable<Int16> SimpleRequest(int command)
            {
                // The reply command is the request with bit 0x40 cleared and bit 0x80 set; 0x41,
                // for example, becomes 0x81.
                int targetCommand = (command & 0xFF3F) | 0x80;
                EASerialMessage TXCommand = new EASerialMessage(command);
                EASerialMessage RXCommand = HandleRequest(TXCommand, targetCommand);
                return RXCommand == null ? new Int16[0] : RXCommand.Payload;
            }
            public IEnumerable<Int16> SimpleRequest(int command, Int16[] payloadTX)
            {
                int targetCommand = (command & 0xFF3F) | 0x80;
                EASerialMessage TXCommand = new EASerialMessage(command, payloadTX);
                EASerialMessage RXCommand = HandleRequest(TXCommand, targetCommand);
                return RXCommand == null ? new Int16[0] : RXCommand.Payload.ToArray();
            }


            private bool SendCurrentPacket(EASerialMessage packet)
            {


                bool success = false;
                int attempts = 0;

                // Resends until the write succeeds and any required ack arrives, at most
                // TransmissionRetryCount times, or until the port is closed.
                while (!success && attempts++ < TransmissionRetryCount)
                {
                    if (!IsPortOpen)
                        return false;
                    lock (writeLock)
                    {
                        bool portWritten = false;
                        // _port is locked as well so ack bytes written from the receive path
                        // cannot interleave with a packet.
                        lock (_port)
                        {
                            debugMessage(2, "Sending packet");
                            portWritten = _port.WriteData(packet.PacketDataEscaped.ToArray());
                        }
                        if (portWritten)
                        {
                            bool ackRXed = true;
                            debugMessage(2, "Packet sent");
                            if (acksEnabled)
                            {
                                ackRXed = false;
                                try
                                {
                                    debugMessage(2, "Waiting for Ack");
                                    // Ack waits are fixed at 1000 ms whatever TransmissionTimeOut
                                    // is.
                                    if (ackLock.WaitOne(1000))
                                    {
                                        debugMessage(2, "Ack received");
                                        ackRXed = true;
                                    } else
                                    {
                                        debugMessage(1, "Ack timeout");
                                    }
                                } catch
                                {
                                    //the only exception is when the ackLock is no longer valid (e.g. after dispose)
                                }
                            }
                            success = ackRXed;
                        }
                    }
                }
                return success;
            }


            /// <summary>
            /// Waits while the port is open and not cancelled, then cancels the token source.
            /// </summary>
            private void PortCheckerHandler(COMPortWrapper port, CancellationTokenSource portCancelled)
            {
                CancellationToken cToken = portCancelled.Token;
                while (port.IsOpen && !portCancelled.IsCancellationRequested)
                {
                    cToken.WaitHandle.WaitOne(100);
                }
                portCancelled.Cancel();
            }

            /// <summary>
            /// Controls whether Acknowledgement messages are required to be received 
            /// after sending a command packet to ensure packet is received by server.
            /// </summary>
            /// <param name="enabled"></param>
            protected void SetAcksEnabled(bool enabled)
            {
                acksEnabled = enabled;
            }

            #region IDisposable Support
            private bool disposedValue = false; // To detect redundant calls

            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        port.OnDataReceived -= OnDataReceived;
                        port.OnPortOpened -= OnPortOpened;
                        port.OnPortClosed -= OnPortClosed;
                        ackLock.Dispose();
                    }
                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
            #endregion
        }
    }
}
