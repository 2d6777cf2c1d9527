using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BelneTia.RemoteControl;
using DeviceStandIn;
using Xunit;

namespace BelneTia.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectNetworkReachesTheDeviceAndFailsWithoutOne()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();

            Assert.Equal("connected dev1 (127.0.0.1:" + device.Port + ") 3.2.1 AM100", session.Connect(device));
            // FreePort hands back a port whose listener is already stopped, so nothing accepts
            // there and the connect is expected to fail with the plain request-failed line.
            Assert.Equal(new[] { "Error: request failed." }, session.Lines("connect network 127.0.0.1:" + FreePort()));
            // A port that is not a number is an argument error, not a failed request, and the hint
            // points at the help of connect network.
            Assert.Equal("Error: invalid arguments. For more information about this command type: 'help command connect network'", session.Lines("connect network localhost:x").Single());
        }

        [Fact]
        public void ConnectComReachesTheDeviceThroughASerialLine()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            string link = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tty");
            using Process socat = Process.Start("socat", new[] { "pty,raw,echo=0,link=" + link, "tcp:127.0.0.1:" + device.Port });
            try
            {
                // socat creates the link in its own time; this waits up to 100 × 50 ms = 5 s for
                // it, and if it never appears the connect assertion below fails.
                for (int wait = 0; wait < 100 && !File.Exists(link); wait++)
                {
                    Thread.Sleep(50);
                }

                Assert.Equal(new[] { "connected dev1 (" + link + ") 3.2.1 AM100" }, session.Lines("connect com " + link));
                Assert.Equal(new[] { "3.2.1 AM100" }, session.Lines("get version"));
                // A second connect to the same port name is refused with a line naming the device
                // already connected there.
                Assert.Equal(new[] { "Aleady connected at " + link + ": dev1" }, session.Lines("connect com " + link));
            }
            finally
            {
                // Killing socat in finally ends it even when an assertion throws, since disposing
                // the Process object alone leaves the child running.
                session.Dispose();
                socat.Kill();
            }
        }

        [Fact]
        public void ListDevicesAndCheckConnectionReportTheDevices()
        {
            using StandInDevice device = new StandInDevice(0, 5);
            using Session session = new Session();

            // Before any connect the two commands answer differently: list devices with an error
            // line, check connection with a plain line.
            Assert.Equal(new[] { "Error: No devices connected yet" }, session.Lines("list devices"));
            Assert.Equal(new[] { "No connected deviced yet" }, session.Lines("check connection"));
            session.Connect(device);

            Assert.Equal(new[] { "dev1 (127.0.0.1:" + device.Port + ") 3.2.1 SM30" }, session.Lines("list devices"));
            Assert.Equal(new[] { "dev1 (127.0.0.1:" + device.Port + ") connected" }, session.Lines("check connection"));

            // The name is captured before Dispose stops the listener that Port reads from.
            string name = "dev1 (127.0.0.1:" + device.Port + ")";
            device.Dispose();
            // Dispose stops the listener and closes the open stream, but the session notices only
            // later, so this polls check connection up to 50 × 100 ms = 5 s until the line no
            // longer ends with " connected"; the leading space keeps "disconnected" from matching.
            for (int wait = 0; wait < 50 && session.Lines("check connection").Single().EndsWith(" connected"); wait++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { name + " disconnected" }, session.Lines("check connection"));
        }

        [Fact]
        public void ActiveDeviceCanBeShownChosenAndRemoved()
        {
            using StandInDevice first = new StandInDevice(0);
            using StandInDevice second = new StandInDevice(0, 5);
            using Session session = new Session();
            session.Connect(first);
            session.Connect(second);

            // The device connected last is expected to be active: dev2, whose version reads SM30.
            Assert.Equal(new[] { "dev2 (127.0.0.1:" + second.Port + ")" }, session.Lines("get active device"));
            Assert.Equal(new[] { "3.2.1 SM30" }, session.Lines("get version"));
            Assert.Equal(new[] { "ok" }, session.Lines("set active device dev1"));
            Assert.Equal(new[] { "3.2.1 AM100" }, session.Lines("get version"));
            // Naming a device that is not in the list is an argument error.
            Assert.StartsWith("Error: invalid arguments", session.Lines("set active device dev3").Single());
            // Index 1 is the line after the summary line of the help text, here the argument or
            // the returned value.
            Assert.Equal("  <device> (TEXT): the name of the device that should become the active device", session.Lines("help command set active device")[1]);
            Assert.Equal("  returns device (TEXT): The name of the currently active device", session.Lines("help command get active device")[1]);

            // Removing an unknown name fails and leaves both devices listed.
            Assert.Equal(new[] { "Error: request failed." }, session.Lines("remove dev12"));
            Assert.Equal(2, session.Lines("list devices").Count);
            // Removing dev1, which is not the active one, leaves dev2 active; a second remove of
            // dev1 then fails as it is gone.
            Assert.Equal(new[] { "ok" }, session.Lines("remove dev1"));
            Assert.Equal(new[] { "dev2 (127.0.0.1:" + second.Port + ")" }, session.Lines("get active device"));
            Assert.Equal(new[] { "Error: request failed." }, session.Lines("remove dev1"));
        }

        [Fact]
        public void BroadcastModeRunsDeviceCommandsOnEveryDevice()
        {
            using StandInDevice first = new StandInDevice(0);
            using StandInDevice second = new StandInDevice(0, 115);
            using Session session = new Session();
            session.Connect(first);
            session.Connect(second);
            // With broadcast mode on, each device command runs on every connected device and each
            // answer line is prefixed with the device name in brackets, while console commands
            // such as check connection keep their plain lines.
            session.Run("broadcast mode on");

            Assert.Equal(new[] { "dev1 (127.0.0.1:" + first.Port + ") connected", "dev2 (127.0.0.1:" + second.Port + ") connected" }, session.Lines("check connection"));
            Assert.Equal(new[] { "[dev1] 3.2.1 AM100", "[dev2] 3.2.1 BTB115" }, session.Lines("get version"));
            // Although both devices offer get version, list commands is expected to show it once.
            Assert.Equal(1, session.Lines("list commands").Count(line => line.StartsWith("get version ")));
            Assert.Equal(new[] { "[dev1] ok", "[dev2] ok" }, session.Lines("connection close"));
            Assert.Equal(new[] { "[dev1] ok", "[dev2] ok" }, session.Lines("connection open"));

            // Only the device with oem 115 is expected to know module TalkBox; with one device
            // failing, an overall error line leads and each device still reports its own line.
            List<string> lines = session.Lines("goto TalkBox");
            Assert.Equal(new[] { "Error: error", "[dev1] Error: Module 'TalkBox' not found. To get a list of available modules type: 'list modules'", "[dev2] ok" }, lines);
        }

        [Fact]
        public void ConnectionCloseAndOpenFollowTheDevice()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);

            // After connection close the device stays in the list as disconnected and its commands
            // are not offered, so get version is an invalid request until connection open.
            Assert.Equal(new[] { "ok" }, session.Lines("connection close"));
            Assert.Equal(new[] { "dev1 (127.0.0.1:" + device.Port + ") disconnected" }, session.Lines("check connection"));
            Assert.Equal(new[] { "Error: invalid request. To check which commands are currenly available type: 'list commands'" }, session.Lines("get version"));
            Assert.Equal(new[] { "ok" }, session.Lines("connection open"));
            Assert.Equal(new[] { "3.2.1 AM100" }, session.Lines("get version"));
        }

        [Fact]
        public void RemoteKeyUnlocksTheDeviceAndAWrongOneIsRefused()
        {
            using StandInDevice device = new StandInDevice(0, 100, "secret");
            using Session session = new Session();

            Assert.Equal("Error: request failed.", session.Connect(device, "wrong"));
            // A new connect with the right key gets reply 0x46 and is unlocked; the failed attempt
            // left no device behind, so this one is dev1 again.
            Assert.Equal("connected dev1 (127.0.0.1:" + device.Port + ") 3.2.1 AM100", session.Connect(device, "secret"));
        }

        [Fact]
        public void SerialMessageEscapesFramingBytesInThePayload()
        {
            EASerialMessage sent = new EASerialMessage(0x1234, new short[] { unchecked((short)0xF1F0), 0x00F2, -1 });
            byte[] escaped = sent.PacketDataEscaped.ToArray();

            // The first seven bytes are fixed by the wire format and hold no 0xF0 besides the
            // start byte.
            Assert.Equal(new byte[] { 0xF0, 8, 0, 0x34, 0x24, 3, 0 }, escaped.Take(7));
            // Exactly one 0xF0 remains, the start byte, so the one inside the payload went out
            // escaped.
            Assert.Equal(1, escaped.Count(input => input == 0xF0));
            // Feeding the escaped bytes back one by one must complete the packet and give the same
            // command and payload.
            EASerialMessage received = new EASerialMessage();
            foreach (byte input in escaped)
            {
                received.AddDataByteEscaped(input);
            }
            Assert.True(received.PacketComplete);
            Assert.Equal(0x1234, received.Command);
            Assert.Equal(sent.Payload, received.Payload);
        }

        [Fact]
        public void SerialMessageStringsKeepTheFollowingParametersWhole()
        {
            // ReadParam16(3) reads the int16 added after the three-character string "NC1", so the
            // test ties the string's length to the index of what follows it.
            EASerialMessage message = new EASerialMessage(0x1061);
            message.AddString("NC1");
            message.AddInt16(7);

            Assert.Equal("NC1", message.GetString(0));
            Assert.Equal(7, message.ReadParam16(3));
        }

        [Fact]
        public void SimpleRequestTakesOnlyTheReplyCommand()
        {
            int replyCommand = 0x3091;
            // ScriptedPort answers each request with replyCommand and the request's payload; the
            // lambda reads the variable, so changing replyCommand below changes later answers.
            ScriptedPort port = new ScriptedPort { Answer = request => new EASerialMessage(replyCommand, request.Payload) };
            SolreLin protocol = new SolreLin(port, true) { TransmissionRetryCount = 1, TransmissionTimeOut = 100 };

            Assert.Equal(new short[] { 7, -1 }, protocol.SimpleRequest(0x3051, new short[] { 7, -1 }));
            // 0x30D1 differs from that only in bit 0x40; an answer with another command is not
            // taken, so the result is empty, and the single retry and short timeout set above keep
            // the wait brief.
            replyCommand = 0x30D1;
            Assert.Empty(protocol.SimpleRequest(0x3051, new short[] { 7, -1 }));

            replyCommand = 0x3091;
            // With WaitForAcks on, the request without fields must still come back, empty; it runs
            // on a background thread so a hung call fails the test at the 10 s Join instead of
            // blocking it, and the thread cannot keep the test process alive.
            protocol.WaitForAcks = true;
            short[] values = null;
            Thread request = new Thread(() => values = protocol.SimpleRequest(0x3051).ToArray()) { IsBackground = true };
            request.Start();
            Assert.True(request.Join(10000));
            Assert.Empty(values);
        }

        /// <summary>
        /// Binding port 0 makes the system pick a free port; stopping the listener leaves it
        /// unused, though another process could take it before the test connects.
        /// </summary>
        private static int FreePort()
        {
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
