using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelneTia.RemoteControl;
using DeviceStandIn;
using Xunit;

namespace BelneTia.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Reply expected from a command that is gated behind a switch such as 'storage commands
        /// on' or 'advanced commands on' while that switch is off.
        /// </summary>
        private const string InvalidRequest = "Error: invalid request. To check which commands are currenly available type: 'list commands'";

        /// <summary>
        /// Reads one code on a connection of its own, as the device holds it, and counts the acks
        /// the device sends meanwhile.
        /// </summary>
        private static short[] ReadOnOwnConnection(StandInDevice device, int code, out int acks)
        {
            // The event handler counts the acks, and the total is copied into the out parameter
            // only after the port has been closed.
            int count = 0;
            SolreLin protocol = new SolreLin(new NetworkPortWrapper("127.0.0.1", device.Port), true);
            // Interlocked keeps the increment atomic in case the event is raised on a thread other
            // than the test's.
            protocol.OnAckReceived += (sender, e) => Interlocked.Increment(ref count);
            // ToArray materializes the reply values while the port is still open.
            short[] values = protocol.SimpleRequest(code).ToArray();
            protocol.ClosePort();
            acks = count;
            return values;
        }

        [Fact]
        public void GetVersionGivesTheDevicesFirmwareAndOem()
        {
            using StandInDevice device = new StandInDevice(0, 10);
            using Session session = new Session();
            // Given 10 as the second constructor argument, the device reports "3.2.1 i5", so the
            // text after the version numbers is not simply that argument.
            session.Connect(device);

            Assert.Equal(new[] { "3.2.1 i5" }, session.Lines("get version"));
        }

        [Fact]
        public void GotoStartsAModuleThatWhichModuleThenNames()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);

            // Before any goto, the device already reports SPL as the running module.
            Assert.Equal(new[] { "SPL" }, session.Lines("which module"));
            Assert.Contains("EnvironmentalMonitoring", session.Lines("list modules"));
            // goto answers 'ok' and switches the module, and that module's own commands, such as
            // get bandtype, then show up in list commands.
            Assert.Equal(new[] { "ok" }, session.Lines("goto RTA"));
            Assert.Equal(new[] { "RTA" }, session.Lines("which module"));
            Assert.Contains(session.Lines("list commands"), line => line.StartsWith("get bandtype "));
            Assert.Equal(new[] { "Error: Module 'Nowhere' not found. To get a list of available modules type: 'list modules'" }, session.Lines("goto Nowhere"));
        }

        [Fact]
        public void ModuleListFollowsTheDevicesOem()
        {
            // Collects one module list per second constructor argument, each from a fresh device
            // and session, so the lists can be compared after the loop.
            Dictionary<int, List<string>> modules = new Dictionary<int, List<string>>();
            foreach (int oem in new[] { 100, 5, 1, 115, 10 })
            {
                using StandInDevice device = new StandInDevice(0, oem);
                using Session session = new Session();
                session.Connect(device);
                modules[oem] = session.Lines("list modules");
            }

            // Enumerable.Except keeps the order of the first list, so each Assert.Equal below
            // checks order as well as membership. List 100 is the reference with 29 entries. Lists
            // 5 and 1 drop named modules from it, list 115 adds TalkBox at the end, and list 10
            // drops four more from list 1.
            Assert.Equal(29, modules[100].Count);
            Assert.Equal(modules[100].Except(new[] { "STIPAPro", "QUICKSTIPA", "FullSTI", "STIAveraging", "Speechlevel", "EnvironmentalMonitoring", "NetworkSettings", "Backup" }), modules[5]);
            Assert.Equal(modules[100].Except(new[] { "EnvironmentalMonitoring", "NetworkSettings", "Backup" }), modules[1]);
            Assert.Equal(modules[100].Append("TalkBox"), modules[115]);
            Assert.Equal(modules[1].Except(new[] { "LAEQ", "DIN-15905-5", "RTALogging", "EnvironmentAndSafety" }), modules[10]);
        }

        [Fact]
        public void SettingsOfEachKindAreSetAndReadBack()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);

            // A set replies with the value it stored, so both the echo and the following get show
            // 5.
            Assert.Equal(new[] { "5" }, session.Lines("set measuringtime 5"));
            Assert.Equal(new[] { "5" }, session.Lines("get measuringtime"));
            // Aux is set first, so the get below shows that setting main leaves aux as it was.
            session.Run("set displayed level aux LZS");
            Assert.Equal(new[] { "LCF" }, session.Lines("set displayed level main LCF"));
            Assert.Equal(new[] { "LZS" }, session.Lines("get displayed level aux"));

            session.Run("goto RTA");
            Assert.Equal(new[] { "THIRD" }, session.Lines("set bandtype THIRD"));
            Assert.Equal(new[] { "THIRD" }, session.Lines("get bandtype"));
            // FIFTH is refused with an error that points at the help for this very command.
            Assert.Equal(new[] { "Error: invalid arguments. For more information about this command type: 'help command set bandtype'" }, session.Lines("set bandtype FIFTH"));

            session.Run("goto LAEQ");
            Assert.Equal(new[] { "85.5" }, session.Lines("set warning level 85.5"));
            Assert.Equal(new[] { "85.5" }, session.Lines("get warning level"));
            Assert.Equal(new[] { "2.5" }, session.Lines("set interval 2.5"));
            Assert.Equal(new[] { "2.5" }, session.Lines("get interval"));
            Assert.Equal(new[] { "0" }, session.Lines("get logging duration"));
            Assert.Equal(new[] { "30" }, session.Lines("set logging duration 30"));
            Assert.Equal(new[] { "30" }, session.Lines("get logging duration"));

            session.Run("goto FFT");
            Assert.Equal(new[] { "1024" }, session.Lines("set window size 1024"));
            // 1000 is refused and the earlier 1024 stays, as the following get shows.
            Assert.StartsWith("Error: invalid arguments", session.Lines("set window size 1000").Single());
            Assert.Equal(new[] { "1024" }, session.Lines("get window size"));
        }

        [Fact]
        public void SettingsGoToTheDeviceInItsOwnUnits()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);

            session.Run("set displayed level aux LZS");
            session.Run("set displayed level main LCF");
            // Each of these is refused: lower case is not accepted, a raw number is not taken as a
            // level, and only one level name fits.
            foreach (string value in new[] { "lcf", "257", "LCF LZS" })
            {
                Assert.StartsWith("Error: invalid arguments", session.Lines("set displayed level main " + value).Single());
            }
            // Closes the session's connection so the code can be read on a connection of its own,
            // and reopens it before the next command.
            session.Run("connection close");
            // The raw values read back show what the text settings LCF and LZS became on the
            // device, compared as numbers rather than names.
            Assert.Equal(new short[] { 257, 514, 0, 0 }, ReadOnOwnConnection(device, 0x3013, out _));

            session.Run("connection open");
            session.Run("goto LAEQ");
            session.Run("set warning level 85.46");
            session.Run("connection close");
            // 85.46 arrives as 855, which matches the value times ten rounded to the nearest whole
            // number (854.6 to 855).
            Assert.Equal(855, ReadOnOwnConnection(device, 0x300B, out _)[0]);

            session.Run("connection open");
            session.Run("goto FFT");
            session.Run("set window size 2048");
            session.Run("connection close");
            // 2048 arrives as 11, the power of two that gives 2048, not as the size itself.
            Assert.Equal(11, ReadOnOwnConnection(device, 0x3011, out _)[0]);
        }

        [Fact]
        public void ModuleSettingsAreReadWrittenStoredAndLoaded()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);
            // A fresh temporary directory keeps the file apart from other runs, and the space in
            // the file name checks that the command takes the path whole.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "spl settings.json");

            // All three SPL settings come back as one JSON line holding their current values.
            Assert.Equal(new[] { "{\"measuringtime\":\"0\",\"displayed level main\":\"LAEQ\",\"displayed level aux\":\"LAEQ\"}" }, session.Lines("get module settings"));
            // The reply lists only the keys that were applied: bogus is dropped, and main is left
            // out because it was not given.
            Assert.Equal(new[] { "{\"measuringtime\":\"7\",\"displayed level aux\":\"LCS\"}" }, session.Lines("set module settings {\"measuringtime\": \"7\", \"displayed level aux\": \"LCS\", \"bogus\": \"1\"}"));
            // store is refused until storage commands are switched on.
            Assert.Equal(InvalidRequest, session.Lines("store module settings " + path).Single());

            session.Run("storage commands on");
            string stored = "{\"measuringtime\":\"7\",\"displayed level main\":\"LAEQ\",\"displayed level aux\":\"LCS\"}";
            // store replies with the path, '<=' and the full settings JSON, and the file holds
            // exactly that JSON, including the unchanged main setting.
            Assert.Equal(new[] { path + " <= " + stored }, session.Lines("store module settings " + path));
            Assert.Equal(stored, File.ReadAllText(path));
            // Changes measuringtime to 9 so the load has something to undo: load replies with '=>'
            // and restores 7.
            session.Run("set measuringtime 9");
            Assert.Equal(new[] { path + " => " + stored }, session.Lines("load module settings " + path));
            Assert.Equal(new[] { "7" }, session.Lines("get measuringtime"));
        }

        [Fact]
        public void ModuleSettingsRefuseWhatIsNoJsonOrNoFile()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);
            session.Run("storage commands on");

            // Text that is not JSON is refused as invalid arguments, not as a failed request.
            Assert.StartsWith("Error: invalid arguments", session.Lines("set module settings measuringtime=7").Single());
            // A missing file gives 'request failed', and measuringtime stays at its starting value
            // 0, so nothing from the load was applied.
            Assert.Equal(new[] { "Error: request failed." }, session.Lines("load module settings " + Path.GetTempFileName() + ".missing"));
            Assert.Equal(new[] { "0" }, session.Lines("get measuringtime"));
        }

        [Fact]
        public void RemoteSyncUsbStorageAndRebootReachTheDevice()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);

            // With remote sync on, a read on a connection of its own brings acks from the device,
            // and after it is switched off the same read brings none.
            Assert.Equal(new[] { "ok" }, session.Lines("remote sync on"));
            Assert.Equal(new[] { "0" }, session.Lines("get measuringtime"));
            session.Run("connection close");
            ReadOnOwnConnection(device, 0x1022, out int acks);
            Assert.True(acks > 0);
            session.Run("connection open");
            Assert.Equal(new[] { "ok" }, session.Lines("remote sync off"));
            session.Run("connection close");
            ReadOnOwnConnection(device, 0x1022, out acks);
            Assert.Equal(0, acks);
            session.Run("connection open");

            // usb msc is refused until storage commands are switched on.
            Assert.Equal(new[] { InvalidRequest }, session.Lines("usb msc on"));
            session.Run("storage commands on");
            Assert.Equal(new[] { "ok" }, session.Lines("usb msc on"));
            Assert.Equal(new[] { "ok" }, session.Lines("usb msc off"));

            // After reboot no module is running, not even SPL, which the device reports before any
            // goto.
            Assert.Equal(new[] { "ok" }, session.Lines("reboot"));
            Assert.Equal(new[] { "No module started yet. To get a list of available modules use: list modules" }, session.Lines("which module"));
        }

        [Fact]
        public void DebugCommandsCycleThroughTheModules()
        {
            using StandInDevice device = new StandInDevice(0, 5);
            using Session session = new Session();
            session.Connect(device);
            // Debug commands are gated by advanced commands, which also unlock measurement modules
            // only.
            Assert.Equal(new[] { InvalidRequest }, session.Lines("debug connection on"));
            session.Run("advanced commands on");
            Assert.Equal(new[] { "ok" }, session.Lines("debug connection on"));
            Assert.Equal(new[] { "ok" }, session.Lines("debug connection off"));
            // Limits the list to measurement modules, and the cycle commands below are compared
            // against exactly this list.
            session.Run("measurement modules only");
            List<string> modules = session.Lines("list modules");

            // cycle once starts each listed module in list order and prints one 'started' line for
            // each.
            Assert.Equal(modules.Select(module => module + " started"), session.Lines("debug module cycle once"));
            // Only one pass plus one line is compared, and the line after the last module is 'SPL
            // started', showing that the cycle starts again.
            Assert.Equal(modules.Select(module => module + " started").Append("SPL started"), session.Run("debug module cycle repeat").OutputLines.Take(modules.Count + 1));
            // The second output line is skipped, and the first and third are compared: SPL's
            // settings JSON, then 'SPL started'.
            Assert.Equal(new[] { "{\"measuringtime\":\"0\",\"displayed level main\":\"LAEQ\",\"displayed level aux\":\"LAEQ\"}", "SPL started" }, session.Run("debug module cycle features").OutputLines.Where((line, index) => index != 1).Take(2));
        }

        [Fact]
        public void TalkBoxPlaysAndSelectsTracks()
        {
            using StandInDevice device = new StandInDevice(0, 115);
            using Session session = new Session();
            session.Connect(device);
            session.Run("goto TalkBox");

            Assert.Equal(new[] { "TalkBox" }, session.Lines("which module"));
            foreach (string command in new[] { "play track SIN1K", "select track CAL", "start", "stop" })
            {
                Assert.Equal(new[] { "ok" }, session.Lines(command));
            }
            // An unknown track gives the invalid-arguments error that names 'play track', and
            // select track with no name is refused as well.
            Assert.Equal(new[] { "Error: invalid arguments. For more information about this command type: 'help command play track'" }, session.Lines("play track NOISE"));
            Assert.StartsWith("Error: invalid arguments", session.Lines("select track").Single());
        }

        [Fact]
        public void VersionInfoNamesTheOem()
        {
            // The OEM text is shown in upper case after the version numbers, so btb115 becomes
            // BTB115.
            Assert.Equal("3.2.1 BTB115", new VersionInfo(3, 2, 1, "btb115").TerminalOuput);
            Assert.Equal(102, new VersionInfo(3, 2, 1, "I10").OEM);
            // An unrecognized OEM text makes the info invalid and the whole output 'unknown'. An
            // unrecognized number keeps the version and shows 'Unknown' with a capital.
            Assert.False(new VersionInfo(3, 2, 1, "SM60").Valid);
            Assert.Equal("unknown", new VersionInfo(3, 2, 1, "SM60").TerminalOuput);
            Assert.Equal("3.2.1 Unknown", new VersionInfo(3, 2, 1, 7).TerminalOuput);
        }
    }
}
