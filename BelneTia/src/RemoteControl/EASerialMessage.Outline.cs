/*
 * Builds and reads one framed message in a byte list. The list starts with a two-byte
 * little-endian size, followed by 16-bit little-endian values. The Add methods append raw bytes,
 * and Params, Command, ReadParam16 and Payload read those bytes back in pairs after the size. Size
 * and NumParams rely only on the first two bytes, which none of the Add methods shown here change.
 * PacketDataEscaped produces the bytes that go on the wire.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BelneTia.RemoteControl
{
    public class EASerialMessage
    {
        public EASerialMessage()
        {
            NumBytesReceived = 0;
            PacketComplete = false;
        }

        public void AddDataByte(byte input)
        {
            // NumBytesReceived counts only bytes added here; AddDataByteEscaped appends without
            // counting.
            packetData.Add(input);
            NumBytesReceived++;
        }

        public void AddDataByteEscaped(byte input)
        {
            // Each FLAG or ESCAPE byte becomes two bytes, ESCAPE followed by its substitute; every
            // other byte is stored as is.
            if (input == (byte)SpecialBytes.FLAG)
            {
                packetData.Add((byte)SpecialBytes.ESCAPE);
                packetData.Add((byte)SpecialBytes.ESCAPED_FLAG);
            }
            else if (input == (byte)SpecialBytes.ESCAPE)
            {
                packetData.Add((byte)SpecialBytes.ESCAPE);
                packetData.Add((byte)SpecialBytes.ESCAPED_ESCAPE);
            }
            else
            {
                packetData.Add(input);
            }
        }

        public int NumBytesReceived { get; private set; }
        public bool PacketComplete { get; private set; }

        /// <summary>
        /// Negative values wrap through ushort, so -1 is written as 0xFF, 0xFF; the bytes are kept
        /// raw and escaped only by PacketDataEscaped.
        /// </summary>
        public void AddInt16(int data)
        {
            ushort udata = (ushort)data;
            // Writes the low byte first, so 300 (0x012C) is stored as 0x2C, 0x01.
            AddDataByte((byte)(udata & 0xFF));
            AddDataByte((byte)(udata >> 8));
        }

        public int ReadParam16(int index)
        {
            // ElementAt enumerates Params again on every call. Index 0 is the first value after
            // the size bytes, and an index past the last full pair throws.
            return Params.ElementAt(index);
        }

        public float ReadParamDB(int index) {
            // Values are read unsigned, so 1234 gives 12.34, but a stored -150 comes back as 65386
            // and gives 653.86.
            return ReadParam16(index) / 100f;
        }

        public int Size
        {
            // Little-endian: bytes 6, 0 give 6. A new message still holds 0, 0 here.
            get { return packetData[1] * 256 + packetData[0]; }
        }


        public int Command
        {
            // The command is the first 16-bit value after the size.
            get { return Params.ElementAt(0); }
        }

        public int NumParams
        {
            // Size 6 gives (6 - 2) / 2 = 2. With the initial size 0, integer division gives -1, so
            // Payload yields nothing.
            get { return (Size - 2) / 2; }
        }


        public IEnumerable<short> Payload {
            get {
                {
                    for (int i = 0; i < NumParams; i++)
                    {
                        // The cast to short restores the sign, so 65535 reads back as -1.
                        yield return (short)ReadParam16(i);
                    }
                }
            }
            set
            {
                foreach (short s in value)
                {
                    AddInt16(s);
                }
            }
        }

        public void AddDBValue(float value)
        {
            // The cast truncates toward zero, so 12.345 becomes 1234 and -1.5 becomes -150.
            AddInt16((int)(value * 100));
        }

        public void AddString(string data)
        {
            // Only the low byte of the length is written, with a zero high byte, so a
            // 300-character string records 44. Each char keeps only its low 8 bits.
            AddDataByte((byte)data.Length);
            AddDataByte(0);
            foreach (char c in data)
            {
                AddDataByte((byte)c);
            }

        }

        public string GetString(int offset)
        {
            // offset indexes the raw byte list, size bytes included, so a string added first to a
            // new message starts at offset 2.
            string message = string.Empty;
            // Reads the stored length, low byte first, and stops early at the end of the data.
            for (int i = 0; i < packetData[offset] + (packetData[offset + 1] << 8) && offset + 2 + i < packetData.Count; i++)
            {
                message += (char)packetData[offset + 2 + i];
            }
            return message;
        }

        public float ReadFloat(int index, int scale)
        {
            // The value is converted to float before dividing, so 5 with scale 2 gives 2.5, not 2.
            float value = ReadParam16(index);
            value = value / scale;
            return value;
        }

        /// <summary>
        /// A new packet starts with two zero bytes; the data and Params code read these two bytes
        /// as the little-endian size. The FLAG is sent by PacketDataEscaped.
        /// </summary>
        private readonly List<byte> packetData = new List<byte>() {0, 0};

        /// <summary>
        /// Exposes the live list without escaping or copying.
        /// </summary>
        public IEnumerable<byte> PacketData => packetData;

        public IEnumerable<ushort> Params
        {
            get
            {
                ushort retval = 0;
                int bytesConsumed = 0;
                foreach (byte dataByte in PacketData) {
                    // The first two bytes are the size and are skipped.
                    if (bytesConsumed < 2) {
                        bytesConsumed++;
                        continue;
                    }

                    // The first byte of a pair is shifted by 0 and the second by 8, so 0x2C, 0x01
                    // gives 300. An unpaired last byte is never yielded.
                    retval = (ushort)(retval + (ushort)(dataByte << (8 * (bytesConsumed - 2))));
                    bytesConsumed++;

                    if (bytesConsumed == 4)
                    {
                        bytesConsumed = 2;
                        yield return retval;
                        retval = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the FLAG, then escapes every byte of PacketData, using fixed values rather than
        /// SpecialBytes.
        /// </summary>
        public IEnumerable<byte> PacketDataEscaped
        {
            get
            {
                yield return 0x7e;
                // Only the leading byte is left unescaped, and no closing byte is emitted here.
                foreach (byte b in PacketData)
                {
                    if (b == 0x7d)
                    {
                        yield return 0x7d;
                        yield return 0x5D;
                    }
                    else if (b == 0x7e)
                    {
                        yield return 0x7d;
                        yield return 0x5e;
                    }
                    else
                    {
                        yield return b;
                    }
                }
            }
        }
    }
}
