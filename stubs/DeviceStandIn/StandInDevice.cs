// Stand-in for the measuring device: it is no device. It serves the packet protocol of
// BelneTia's SolreLin on a loopback TCP port, one connection after another, answering what
// BelneTia asks for with values computed from the request, the band and the measured time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelneTia.RemoteControl;

namespace DeviceStandIn
{
    public class StandInDevice : IDisposable
    {
        private static readonly string[] LoggingModules = { "LOG1", "DSL1", "RAL1", "ENS1", "EM1" };

        private readonly TcpListener listener;
        private readonly int oem;
        private readonly string remoteKey;
        private readonly Dictionary<string, short[]> settings = new Dictionary<string, short[]>();
        private NetworkStream stream;
        private bool unlocked;
        private bool disposed;

        private short moduleArg = 0;
        private string moduleName = "SPL1";
        private bool remoteSync;
        private short usbFlags;
        private short measurementState;
        private DateTime measurementStart;
        private int measuredTime;
        private int runs;
        private int updateFlags;
        private bool pushDue;

        public StandInDevice(int port, int oem = 100, string remoteKey = null)
        {
            this.oem = oem;
            this.remoteKey = remoteKey;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            new Thread(Tick) { IsBackground = true }.Start();
        }

        public int Port { get => ((IPEndPoint)listener.LocalEndpoint).Port; }

        private string Module { get => moduleName + moduleArg; }

        private bool Measuring { get => measurementState == 1; }

        private int MeasuredTime { get => Measuring ? (int)(DateTime.Now - measurementStart).TotalSeconds : measuredTime; }

        private void Serve()
        {
            while (!disposed)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (this)
                    {
                        stream = client.GetStream();
                        unlocked = remoteKey == null;
                    }
                    try
                    {
                        ReadPackets(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                    lock (this)
                    {
                        stream = null;
                    }
                    client.Dispose();
                }
                catch (Exception) when (disposed)
                {
                    return;
                }
            }
        }

        private void ReadPackets(NetworkStream input)
        {
            EASerialMessage packet = null;
            int data;
            while ((data = input.ReadByte()) >= 0)
            {
                if (data == 0xF0)
                {
                    packet = new EASerialMessage();
                }
                if (packet != null)
                {
                    packet.AddDataByteEscaped((byte)data);
                    if (packet.PacketComplete)
                    {
                        Receive(packet);
                        packet = null;
                    }
                }
            }
        }

        private void Write(IEnumerable<byte> data)
        {
            byte[] bytes = data.ToArray();
            try
            {
                stream?.Write(bytes, 0, bytes.Length);
            }
            catch (IOException)
            {
            }
        }

        private void Receive(EASerialMessage packet)
        {
            lock (this)
            {
                if (remoteSync)
                {
                    Write(new byte[] { 0xF1 });
                }
                EASerialMessage reply;
                if (packet.Command == 0x44)
                {
                    unlocked = remoteKey == null || remoteKey.Equals(packet.GetString(0));
                    reply = new EASerialMessage(unlocked ? 0x46 : 0x45);
                }
                else
                {
                    reply = unlocked ? Answer(packet) : null;
                }
                if (reply != null)
                {
                    Write(reply.PacketDataEscaped);
                }
            }
        }

        private EASerialMessage Answer(EASerialMessage packet)
        {
            short[] fields = packet.Payload.ToArray();
            int replyCommand = (packet.Command & 0xFF3F) | 0x80;
            short[] values;
            switch (packet.Command)
            {
                case 0x1010:
                    values = new short[] { 3, 2, 1, (short)oem };
                    break;
                case 0x1021:
                    EASerialMessage module = new EASerialMessage(replyCommand);
                    module.AddInt16(moduleArg);
                    module.AddString(moduleName);
                    return module;
                case 0x1061:
                    moduleArg = (short)packet.ReadParam16(0);
                    moduleName = packet.GetString(1);
                    unlocked = remoteKey == null;
                    return null;
                case 0x1051:
                    remoteSync = fields[0] != 0;
                    values = new short[] { fields[0] };
                    break;
                case 0x1053:
                    usbFlags = fields[0];
                    values = new short[] { usbFlags };
                    break;
                case 0x1062:
                    SetMeasurementState(fields[0]);
                    values = new short[] { measurementState };
                    break;
                case 0x1022:
                    values = new short[] { measurementState };
                    break;
                case 0x1025:
                    values = new short[] { (short)MeasuredTime };
                    break;
                case 0x101F:
                    values = TakeUpdateFlags();
                    break;
                default:
                    if ((packet.Command & 0xFF00) != 0x3000)
                    {
                        return null;
                    }
                    values = Results(packet.Command, fields) ?? Setting(packet.Command, fields);
                    break;
            }
            return new EASerialMessage(replyCommand, values);
        }

        private void SetMeasurementState(short state)
        {
            if (state == 1 && !Measuring)
            {
                measurementStart = DateTime.Now;
                runs++;
            }
            else if (state != 1 && Measuring)
            {
                measuredTime = MeasuredTime;
                pushDue = true;
            }
            measurementState = state;
            updateFlags |= 0x10;
        }

        private short[] TakeUpdateFlags()
        {
            short[] flags = new short[] { (short)(updateFlags & 0xFFFF), (short)(updateFlags >> 16) };
            updateFlags = 0;
            pushDue = false;
            return flags;
        }

        /// <summary>
        /// Ends a measurement of a module that is not a logging module after its measuring time,
        /// raises the update flags each second, and pushes them while remote sync is on.
        /// </summary>
        private void Tick()
        {
            int lastSecond = 0;
            while (!disposed)
            {
                lock (this)
                {
                    if (Measuring && MeasuredTime > lastSecond)
                    {
                        updateFlags |= 0x20 | (LoggingModules.Contains(moduleName) ? 0xF0000 : 0);
                        pushDue = true;
                    }
                    lastSecond = Measuring ? MeasuredTime : 0;
                    int measuringTime = Math.Max(1, (int)SettingFields(0x3010)[0]);
                    if (Measuring && !LoggingModules.Contains(moduleName) && MeasuredTime >= measuringTime)
                    {
                        SetMeasurementState(2);
                        measuredTime = measuringTime;
                    }
                    if (pushDue && remoteSync && stream != null)
                    {
                        Write(new EASerialMessage(0x109F, TakeUpdateFlags()).PacketDataEscaped);
                    }
                }
                Thread.Sleep(50);
            }
        }

        private short[] SettingFields(int code)
        {
            string key = Module + ":" + (code & 0xFF3F);
            if (!settings.ContainsKey(key))
            {
                settings[key] = new short[4];
            }
            return settings[key];
        }

        /// <summary>
        /// With bit 0x40 set, each field that is not -1 is written; the answer is the stored
        /// fields.
        /// </summary>
        private short[] Setting(int code, short[] fields)
        {
            short[] stored = SettingFields(code);
            for (int index = 0; (code & 0x40) != 0 && index < Math.Min(fields.Length, stored.Length); index++)
            {
                if (fields[index] != -1)
                {
                    stored[index] = fields[index];
                }
            }
            return stored.ToArray();
        }

        /// <summary>
        /// A level in tenths of dB for the given fields and band.
        /// </summary>
        private short Level(int first, int second, int band)
        {
            return (short)(550 + 40 * first + 15 * second + 4 * band + MeasuredTime + 2 * runs);
        }

        private short[] Bands(int first, int second)
        {
            return Levels(first, second, 10 * Math.Max((short)1, SettingFields(0x3011)[0]));
        }

        private short[] Levels(int first, int second, int count)
        {
            return Enumerable.Range(0, count).Select(index => Level(first, second, index)).ToArray();
        }

        /// <summary>
        /// The results of the running module in the layout its features read, or null when the
        /// code is a setting there.
        /// </summary>
        private short[] Results(int code, short[] request)
        {
            short first = request.Length > 0 ? request[0] : (short)0;
            short second = request.Length > 1 ? request[1] : (short)0;
            int time = MeasuredTime;
            switch ((moduleName, code))
            {
                case ("LOG1" or "DSL1", 0x3030):
                    return new short[] { first, Level(first, 0, 0), Level(first, 1, 0), Level(first, 0, 1) };
                case ("LOG1" or "DSL1", 0x3020):
                    return new short[] { first, (short)((first + time) % 4) };
                case ("SPL1" or "RTA1" or "LN1" or "RAL1" or "ENS1" or "EM1", 0x3030):
                    return new short[] { first }.Concat(Enumerable.Range(0, 9).Select(timeWeight => Level(first, timeWeight, 0))).ToArray();
                case ("RTA1" or "NC1", 0x3032):
                    return new short[] { first, second, 1 }.Concat(Bands(first, second)).ToArray();
                case ("LN1" or "ENS1" or "EM1", 0x3020):
                    return new short[] { first, second }.Concat(Levels(first, second, 17).Reverse()).ToArray();
                case ("RAL1" or "ENS1" or "EM1", 0x3022):
                    return new short[] { first, Level(first, 0, 0), 1 }.Concat(Bands(first, 0)).ToArray();
                case ("RAL1" or "ENS1" or "EM1", 0x3021):
                    return new short[] { (short)(time / 3600), (short)(time / 60 % 60), (short)(time % 60) };
                case ("SP1" or "FS1", 0x3024):
                    return Enumerable.Range(0, 4).Select(index => (short)(40 + 5 * index + (time + runs) % 10)).Concat(new short[] { 0, 1 }).ToArray();
                case ("SP1" or "FS1", 0x3022):
                    return new short[] { first }.Concat(Levels(first, 0, 8)).ToArray();
                case ("SLM1", 0x3021):
                    return Levels(0, 0, 3).Append((short)((10 * time + runs) % 101)).ToArray();
                case ("NC1", 0x3020):
                    return new short[] { first, (short)(20 + 5 * first + time % 5), (short)((first + time) % 21), 0, (short)((first + runs) % 3) };
                case ("NC1", 0x3021):
                    return Levels(0, 0, 7);
                case ("MM1", 0x3020):
                    return new short[] { Level(0, 0, 0), Level(0, 1, 0), (short)(100 + time + runs), 2 };
                case ("FM1", 0x3021):
                    return new short[] { (short)(440 + time), (short)(5 * runs), 69, (short)time };
                case ("THD1", 0x3020):
                    return new short[] { Level(0, 0, 0), (short)(5 + time), Level(0, 1, 0), (short)(6 + runs), 4 };
                case ("THD1", 0x3021):
                    return new short[] { (short)(1000 + time), (short)(5 * runs), 0 };
            }
            return null;
        }

        public void Dispose()
        {
            disposed = true;
            listener.Stop();
            lock (this)
            {
                stream?.Close();
            }
        }
    }
}
