using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BelneTia.Commands;
using BelneTia.RemoteControl;
using DeviceStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelneTia.Tests
{
    public class MeasurementTests
    {
        private static JObject Json(Session session, string command)
        {
            // Single fails the test unless the command replies with exactly one line.
            return JObject.Parse(session.Lines(command).Single());
        }

        private static IEnumerable<string> Keys(JToken token)
        {
            // The cast throws if the token is not a JSON object, and names come in document order,
            // which the assertions rely on.
            return ((JObject)token).Properties().Select(property => property.Name);
        }

        /// <summary>
        /// The lines of a logging measurement, the results between its opening and closing lines.
        /// </summary>
        private static List<string> LoggedResults(Session session, string command)
        {
            List<string> lines = session.Lines(command);
            // The opening key has the colon inside its quotes, exactly as the output prints it.
            Assert.Equal("{\"results:\":[", lines.First());
            Assert.Equal("]}", lines.Last());
            // Drops the opening and closing lines and strips the comma that precedes each result
            // after the first, so ',{...}' becomes '{...}' and parses on its own.
            return lines.Skip(1).SkipLast(1).Select(line => line.TrimStart(',')).ToList();
        }

        /// <summary>
        /// A device that reports the given module running and answers the result code with the
        /// given values; the command of that module's feature runs on it.
        /// </summary>
        private static string RunOnScriptedDevice(string module, Dictionary<int, short[]> replies, string command)
        {
            return RunOnScriptedDevice(module, replies, command, out _);
        }

        private static string RunOnScriptedDevice(string module, Dictionary<int, short[]> replies, string command, out SolreLin protocol)
        {
            // The port answers each written request at once through this function, so the
            // AppHandler gets its replies synchronously.
            ScriptedPort port = new ScriptedPort();
            port.Answer = request =>
            {
                // The reply's command is the request's with the 0x40 and 0x80 bits of the low byte
                // cleared and 0x80 then set. For example, 0x1021 & 0xFF3F stays 0x1021, and | 0x80
                // gives 0x10A1.
                EASerialMessage reply = new EASerialMessage((request.Command & 0xFF3F) | 0x80);
                // For 0x1021 the reply carries a zero value followed by the name of the running
                // module.
                if (request.Command == 0x1021)
                {
                    reply.AddInt16(0);
                    reply.AddString(module);
                }
                // Code 0x1010 always gets the fixed reply 3, 2, 1, 100. Any other code takes its
                // entry from replies and otherwise keeps the payload built above, so 0x1021 keeps
                // the module name unless replies overrides it.
                reply.Payload = request.Command == 0x1010 ? new short[] { 3, 2, 1, 100 } : replies.GetValueOrDefault(request.Command, reply.Payload.ToArray());
                return reply;
            };
            protocol = new SolreLin(port, true);
            // A fresh AppHandler is built on every call, with default command and app settings, so
            // no state carries between runs.
            AppHandler device = new AppHandler(protocol, new CommandSettings(), new AppSettings(), "dev1", null);
            // Finds the one command whose path matches exactly, runs it with no arguments and
            // returns its output text. Single fails the test if no command, or more than one, has
            // that path.
            return device.Commands.Single(definition => definition.Path == command).CommandCallback(new string[0]).Output;
        }

        [Fact]
        public void MeasureStartWaitStopAndSaveRunMeasurements()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);

            JObject first = Json(session, "measure");
            // A plain measure reports more weightings than A alone, since its first six names
            // include LCEQ.
            Assert.Equal(new[] { "LAEQ", "LAPEAK", "LAFMAX", "LASMAX", "LAIMAX", "LCEQ" }, Keys(first["spl"]).Take(6));
            JObject second = Json(session, "measure A");
            // measure A gives only the five A levels, and its LAEQ differs from the first
            // measure's, so each measure takes a new reading.
            Assert.Equal(new[] { "LAEQ", "LAPEAK", "LAFMAX", "LASMAX", "LAIMAX" }, Keys(second["spl"]));
            Assert.NotEqual((string)first["spl"]["LAEQ"], (string)second["spl"]["LAEQ"]);

            Assert.Equal(new[] { "ok" }, session.Lines("start"));
            Assert.Equal(new[] { "ok" }, session.Lines("wait"));
            Assert.Equal(new[] { "ok" }, session.Lines("start"));
            // The instant level LAF appears in the results only while a measurement runs, and is
            // gone after stop.
            Assert.Contains("LAF", Keys(Json(session, "get results")["spl"]));
            Assert.Equal(new[] { "ok" }, session.Lines("stop"));
            Assert.DoesNotContain("LAF", Keys(Json(session, "get results")["spl"]));
            // save is refused until storage commands are switched on.
            Assert.StartsWith("Error: invalid request", session.Lines("save").Single());
            session.Run("storage commands on");
            Assert.Equal(new[] { "ok" }, session.Lines("save"));
        }

        [Fact]
        public void EveryMeasurementFeatureGivesItsResults()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);
            session.Run("set measuringtime 1");

            // In SPL the results hold only spl, and a weighting letter after get results narrows
            // them to that weighting.
            Assert.Equal(new[] { "spl" }, session.Lines("list measurement types"));
            Assert.Equal(new[] { "spl" }, Keys(Json(session, "get results")));
            Assert.Equal(new[] { "LCEQ", "LCPEAK", "LCFMAX", "LCSMAX", "LCIMAX" }, Keys(Json(session, "get results C")["spl"]));

            session.Run("goto RTA");
            session.Run("set bandtype THIRD");
            // Third-octave bands number 30, starting at 25Hz, while the octave bands below number
            // ten, from 31.5Hz to 16kHz.
            JObject rta = Json(session, "get rta LAEQ");
            Assert.Equal(30, Keys(rta["LAEQ"]).Count());
            Assert.Equal("25Hz", Keys(rta["LAEQ"]).First());
            session.Run("set bandtype OCTAVE");
            Assert.Equal(new[] { "31.5Hz", "63Hz", "125Hz", "250Hz", "500Hz", "1kHz", "2kHz", "4kHz", "8kHz", "16kHz" }, Keys(Json(session, "get rta LAEQ")["LAEQ"]));
            // After RTA has been visited, get results holds spl and rta together.
            Assert.Equal(new[] { "spl", "rta" }, Keys(Json(session, "get results")));

            // Maps each module to the measurement types it lists, in order. Each type is fetched
            // with 'get <type>' and kept under its name for the checks below.
            Dictionary<string, string[]> measurements = new Dictionary<string, string[]>
            {
                ["STIPAPro"] = new[] { "sti", "levels" },
                ["FullSTI"] = new[] { "sti", "levels" },
                ["Speechlevel"] = new[] { "speechlevel" },
                ["Percentiles"] = new[] { "spl", "percentiles" },
                ["LAEQ"] = new[] { "levels", "status" },
                ["DIN-15905-5"] = new[] { "levels", "status" },
                ["RTALogging"] = new[] { "spl", "leq", "timestamp" },
                ["NoiseCurves"] = new[] { "ratings", "rta" },
                ["ACVolts"] = new[] { "ACVoltage" },
                ["FrequencyMeasurement"] = new[] { "frequency" },
                ["TotalHarmonicDistorsion"] = new[] { "frequency", "THDN" }
            };
            Dictionary<string, JObject> results = new Dictionary<string, JObject>();
            foreach (KeyValuePair<string, string[]> module in measurements)
            {
                session.Run("goto " + module.Key);
                Assert.Equal(module.Value, session.Lines("list measurement types"));
                // Fetched while the module is current, since the next goto switches away from it.
                results[module.Key] = new JObject(module.Value.Select(measurement => new JProperty(measurement, Json(session, "get " + measurement))));
            }

            Assert.Equal(new[] { "raw", "masked", "noise", "masked_noise", "valid" }, Keys(results["STIPAPro"]["sti"]));
            Assert.Equal(new[] { "total", "relative" }, Keys(results["FullSTI"]["levels"]));
            Assert.Equal(new[] { "125Hz", "250Hz", "500Hz", "1kHz", "2kHz", "4kHz", "8kHz", "overall" }, Keys(results["FullSTI"]["levels"]["total"]));
            Assert.Equal(new[] { "speech", "LAEQ", "background", "percentage" }, Keys(results["Speechlevel"]["speechlevel"]));
            Assert.Equal(17, Keys(results["Percentiles"]["percentiles"]["LZI"]).Count());
            Assert.Equal(new[] { "LEQ_average", "LF", "LEQ_current" }, Keys(results["LAEQ"]["levels"]["LC"]));
            Assert.Equal(new[] { "warninglight", "status" }, Keys(results["LAEQ"]["status"]["LA"]));
            Assert.Equal(new[] { "LAEQ30min", "LAF", "LAEQ5sec" }, Keys(results["DIN-15905-5"]["levels"]));
            Assert.Equal(new[] { "LA", "LC", "LZ" }, Keys(results["DIN-15905-5"]["status"]));
            Assert.Equal(new[] { "overall", "bands" }, Keys(results["RTALogging"]["leq"]["LZEQ"]));
            Assert.Equal(new[] { "time" }, Keys(results["RTALogging"]["timestamp"]));
            Assert.Equal(new[] { "NR", "NC", "PNC", "NCB", "RC", "RCII", "SIL", "LMF" }, Keys(results["NoiseCurves"]["ratings"]));
            Assert.Equal(new[] { "range", "rating", "tag", "annoyance" }, Keys(results["NoiseCurves"]["ratings"]["NC"]));
            Assert.Equal(new[] { "level_dBU", "level_dBV", "VRMS" }, Keys(results["ACVolts"]["ACVoltage"]));
            Assert.Equal(new[] { "frequency", "midi_number", "offset", "pitch", "note" }, Keys(results["FrequencyMeasurement"]["frequency"]));
            Assert.Equal(new[] { "frequency", "warning" }, Keys(results["TotalHarmonicDistorsion"]["frequency"]));
            Assert.Equal(new[] { "THD_R", "THD_F", "outputLevel" }, Keys(results["TotalHarmonicDistorsion"]["THDN"]));
        }

        [Fact]
        public void ResultsAreStoredInFiles()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);
            string directory = Directory.CreateTempSubdirectory().FullName;
            string results = Path.Combine(directory, "results.json");
            string measured = Path.Combine(directory, "measured.json");

            // store results is refused until storage commands are switched on.
            Assert.StartsWith("Error: invalid request", session.Lines("store results " + results).Single());
            session.Run("storage commands on");
            session.Run("measure");
            // The trailing Z stores only the Z levels, and the reply is the path, '<=' and exactly
            // what was written to the file.
            string line = session.Lines("store results " + results + " Z").Single();
            Assert.Equal(results + " <= " + File.ReadAllText(results), line);
            Assert.Equal(new[] { "LZEQ", "LZPEAK", "LZFMAX", "LZSMAX", "LZIMAX" }, Keys(JObject.Parse(File.ReadAllText(results))["spl"]));

            // With A weighting and a fresh reading, the measured file differs from the stored Z
            // results.
            line = session.Lines("store and measure " + measured + " A").Single();
            Assert.Equal(measured + " <= " + File.ReadAllText(measured), line);
            Assert.NotEqual(File.ReadAllText(results), File.ReadAllText(measured));

            session.Run("goto LAEQ");
            session.Run("set logging duration 1");
            // In a logging module the output runs over several lines. The first carries the path
            // and the opening line, and the file holds the same lines without the path prefix.
            List<string> lines = session.Lines("store and measure " + measured);
            Assert.Equal(measured + " <= {\"results:\":[", lines.First());
            Assert.Equal(lines.Skip(1).Prepend("{\"results:\":["), File.ReadAllLines(measured));
        }

        [Fact]
        public void LoggingModulesStreamResultsUntilTheLoggingDuration()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);
            session.Run("goto LAEQ");
            session.Run("set logging duration 2");

            Stopwatch watch = Stopwatch.StartNew();
            List<string> results = LoggedResults(session, "measure C");
            // The ranges allow one to three results within 2 to 10 seconds of wall time, so timing
            // jitter does not fail the test.
            Assert.InRange(watch.Elapsed.TotalSeconds, 2, 10);
            Assert.InRange(results.Count, 1, 3);
            // measure C narrows every logged result to the LC levels.
            Assert.All(results, result => Assert.Equal(new[] { "LC" }, Keys(JObject.Parse(result)["levels"])));
            // After logging has ended, get results holds two top-level properties.
            Assert.Equal(2, JObject.Parse(session.Lines("get results").Single()).Count);
        }

        [Fact]
        public void LoggingEndsOnTheTimeLimitWithRemoteSyncOn()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);
            session.Run("goto RTALogging");
            // With remote sync on, logging ends on the time limit set through the advanced
            // commands, here 2 seconds.
            session.Run("remote sync on");
            session.Run("advanced commands on");
            session.Run("set measurement time limit 2");

            Stopwatch watch = Stopwatch.StartNew();
            List<string> results = LoggedResults(session, "measure");
            Assert.InRange(watch.Elapsed.TotalSeconds, 2, 10);
            Assert.InRange(results.Count, 1, 3);
            // The last logged result carries all three RTALogging types.
            Assert.Equal(new[] { "spl", "leq", "timestamp" }, Keys(JObject.Parse(results.Last())));

            session.Run("goto DIN-15905-5");
            watch.Restart();
            // DIN-15905-5 also ends on the same time limit.
            Assert.InRange(LoggedResults(session, "measure").Count, 1, 3);
            Assert.InRange(watch.Elapsed.TotalSeconds, 2, 10);
        }

        [Fact]
        public void DebugMeasureRepeatKeepsMeasuring()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);
            session.Run("advanced commands on");

            // Only the first four lines are taken: the opening line and three measurements.
            List<string> lines = session.Run("debug measure repeat").OutputLines.Take(4).ToList();

            Assert.Equal("{\"measurements:\":[", lines[0]);
            // The three LAEQ values are all different, so each line is a new reading.
            Assert.Equal(3, lines.Skip(1).Select(line => JObject.Parse(line.TrimStart(','))["spl"]["LAEQ"]).Distinct().Count());
            // Every measurement after the first begins with the separating comma.
            Assert.True(lines.Skip(2).All(line => line.StartsWith(",{")));
        }

        [Fact]
        public void MeasurementModulesOnlyAndTheTimeLimitAreDebugSettings()
        {
            using StandInDevice device = new StandInDevice(0);
            using Session session = new Session();
            session.Connect(device);
            // Both of these settings are refused until advanced commands are switched on.
            Assert.StartsWith("Error: invalid request", session.Lines("measurement modules only").Single());
            session.Run("advanced commands on");

            Assert.Equal(new[] { "ok" }, session.Lines("measurement modules only"));
            Assert.Equal(new[] { "STIPAPro", "QUICKSTIPA", "FullSTI", "STIAveraging", "Speechlevel", "SPL", "RTA", "Percentiles", "LAEQ", "DIN-15905-5", "RTALogging", "EnvironmentAndSafety", "EnvironmentalMonitoring", "NoiseCurves", "ElectricInRTA", "ACVolts", "FrequencyMeasurement", "TotalHarmonicDistorsion" }, session.Lines("list modules"));
            // The time limit takes a plain number, so '2s' is refused.
            Assert.Equal(new[] { "Error: invalid arguments. For more information about this command type: 'help command set measurement time limit'" }, session.Lines("set measurement time limit 2s"));
            Assert.Equal(new[] { "ok" }, session.Lines("set measurement time limit 2"));
            // The value lands in the current app settings of the session's connections.
            Assert.Equal(2, session.Connections.CurrentAppSettings.MeasurementTimeLimit);
        }

        [Fact]
        public void LevelFiltersSelectWeightingsAndInstantLevelsOnlyWhileRunning()
        {
            // Gives the names of the levels the filters pass, and running adds levels that are
            // only present while a measurement runs.
            string[] Names(bool running, params string[] filters) => AppHandler.LevelName.GetFilteredWeights(filters, 3, running).Select(level => level.Name).ToArray();

            // With no filter everything passes: 15 levels when stopped and 24 when running.
            Assert.Equal(15, Names(false).Length);
            Assert.Equal(24, Names(true).Length);
            Assert.Equal(new[] { "LAEQ", "LAPEAK", "LAFMAX", "LASMAX", "LAIMAX" }, Names(false, "A"));
            // A weighting letter alone and the same letter with the L prefix select the same
            // levels.
            Assert.Equal(Names(false, "A"), Names(false, "LA"));
            // Filters combine, so LF and C together give LCF, while LF alone gives nothing when
            // stopped.
            Assert.Equal(new[] { "LCF" }, Names(true, "LF", "C"));
            Assert.Equal(new[] { "LAF", "LZS" }, Names(true, "LAF", "LZS"));
            Assert.Empty(Names(false, "LF"));
            // Filters that match nothing, such as B and speech, pass every level, the same as
            // giving no filter.
            Assert.Equal(Names(true), Names(true, "B", "speech"));
        }

        [Fact]
        public void BandsAreNamedByTheirIsoFrequency()
        {
            // The second argument is the band count: 10 bands start at 31.5Hz, 30 at 25Hz and 31
            // at 20Hz, while 120 start at 23Hz and put 730Hz at index 60.
            Assert.Equal(new[] { "31.5Hz", "1kHz", "16kHz" }, new[] { 0, 5, 9 }.Select(index => AppHandler.GetISOFrequencyName(index, 10)));
            Assert.Equal(new[] { "25Hz", "400Hz", "20kHz" }, new[] { 0, 12, 29 }.Select(index => AppHandler.GetISOFrequencyName(index, 30)));
            Assert.Equal(new[] { "20Hz", "25Hz" }, new[] { 0, 1 }.Select(index => AppHandler.GetISOFrequencyName(index, 31)));
            Assert.Equal(new[] { "23Hz", "730Hz" }, new[] { 0, 60 }.Select(index => AppHandler.GetISOFrequencyName(index, 120)));
        }

        [Fact]
        public void MeasureAndWaitLeaveNoListenerOnTheConnection()
        {
            // Reads SolreLin's private OnPacketReceived event field by reflection, where null
            // means no handler is left subscribed.
            System.Reflection.FieldInfo listeners = typeof(SolreLin).GetField("OnPacketReceived", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            foreach ((string module, string command) in new[] { ("SPL1", "measure"), ("SPL1", "wait"), ("LOG1", "measure") })
            {
                // The scripted replies for 0x1062 and 0x101F let each command run to its end on
                // the scripted port.
                RunOnScriptedDevice(module, new Dictionary<int, short[]> { [0x1062] = new short[] { 1 }, [0x101F] = new short[] { 0x10, 0 } }, command, out SolreLin protocol);
                Assert.Null(listeners.GetValue(protocol));
            }
        }

        [Fact]
        public void DeviceValuesAreScaledAndNamedAsDocumented()
        {
            // Checks scaled device values as the text the command prints, including the unit or
            // the status words.
            Assert.Equal("0.123 V", (string)JObject.Parse(RunOnScriptedDevice("MM1", new Dictionary<int, short[]> { [0x3020] = new short[] { 550, 565, 123, 2 } }, "get ACVoltage"))["VRMS"]);
            Assert.Equal("{\"LZ\":{\"warninglight\":\"RED\",\"status\":\"LAEQ exceeded level II\"}}", RunOnScriptedDevice("DSL1", new Dictionary<int, short[]> { [0x3020] = new short[] { 2, 2 } }, "get status"));
        }

        [Fact]
        public void ShortRepliesGiveNoValuesInsteadOfFailing()
        {
            // Replies with too few values give an empty object for speechlevel and levels rather
            // than an exception.
            Assert.Equal("{}", RunOnScriptedDevice("SLM1", new Dictionary<int, short[]> { [0x3021] = new short[] { 600, 610, 620 } }, "get speechlevel"));
            Assert.Equal("{}", RunOnScriptedDevice("SP1", new Dictionary<int, short[]> { [0x3022] = new short[] { 1, 600, 610, 620, 630, 640, 650, 660 } }, "get levels"));
            // Ratings with partial data give only SIL and LMF, and the values 100 and 200 show as
            // 10.0 and 20.0, matching a division by ten.
            Assert.Equal("{\"SIL\":\"10.0\",\"LMF\":\"20.0\"}", RunOnScriptedDevice("NC1", new Dictionary<int, short[]> { [0x3020] = new short[] { 1, 25, 2, 0 }, [0x3021] = new short[] { 100, 200, 300, 400, 500, 600, 700 } }, "get ratings"));
        }
    }
}
