/*
 * Gives a module its measurement commands (measure, start, stop, save, wait) and, when the module
 * has IMeasurement features, result commands that turn those features' output into JSON or files.
 * MeasurementStateHandler follows the device's measurement state for one run: it sets or polls the
 * state, listens for update packets in event mode, and stops the run on timeout, logging limit or
 * Escape. Non-logging modules block until the run ends and return one JSON object. Logging modules
 * return a lazy stream of JSON pieces, one per update notification, so the run advances only while
 * the caller reads it.
 */
using BelneTia.Commands;
using BelneTia.RemoteControl;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BelneTia
{
    public partial class AppHandler
    {
        public class MeasurementApp : IModuleFeature, ICommands
        {
            private const int MSG_RMT_GET_MEAS_STATE = 0x1022;
            private const int MSG_RMT_SET_MEAS_STATE = 0x1062;
            private const int MSG_RMT_MEAS_STATE = 0x10A2;
            private const int MSG_RMT_GET_UPDATE_FLAGS = 0x101F;
            private const int MSG_RMT_UPDATE_FLAGS = 0x109F;
            private const int MSG_RMT_GET_MEASURED_TIME = 0x1025;
            private const int MSG_RMT_MEASURED_TIME = 0x10A5;
            private const int MSG_RMT_GET_MEAS_PROGRESS = 0x1026;
            private const int MSG_RMT_MEAS_PROGRESS = 0x10A6;
            private const int MSG_RMT_GET_MEAS_NUMBER = 0x1027;
            private const int MSG_RMT_MEAS_NUMBER = 0x10A7;

            /// <summary>
            /// Wraps each result feature into its own "get &lt;name&gt;" command, anew on every
            /// read.
            /// </summary>
            internal IEnumerable<MeasurementFeature> MeasurementFeatures { get => MeasurementHandlers.Select(handler => new MeasurementFeature(handler, this.SelectedModule)); }

            /// <summary>
            /// Empty until a ModuleDefinition assigns SelectedModule.
            /// </summary>
            internal IEnumerable<IMeasurement> MeasurementHandlers { get => SelectedModule == null? Array.Empty<IMeasurement>() : SelectedModule.MeasurementHandlers; }

            /// <summary>
            /// No packet subscription, so it needs no Dispose; start, stop and save use it and rely
            /// only on direct requests.
            /// </summary>
            MeasurementStateHandler SimpleMeasurementHandler {get => new MeasurementStateHandler(SelectedModule, false); }
            /// <summary>
            /// Subscribes to received packets and flags new realtime results by
            /// LoggingAppUpdateFlags; every instance must be disposed to detach from the
            /// connection.
            /// </summary>
            MeasurementStateHandler AdvancedMeasurementHandler {get => new MeasurementStateHandler(SelectedModule, true) { RealtimeMeasurementUpdateFlags = LoggingAppUpdateFlags }; }




            /// <summary>
            /// Tracks one measurement run. It captures the connection at construction, and
            /// IsConnected turns false once the module's connection is a different object, which
            /// ends the wait loops.
            /// </summary>
            internal class MeasurementStateHandler : IDisposable
            {
                internal MeasurementStateHandler(ModuleDefinition module, bool useEventHandler)
                {
                    CurrentModule = module;
                    Protocol = CurrentModule.Connection;
                    UseEventHandler = useEventHandler;
                    StartTime = DateTime.Now;
                    // Only event mode subscribes, and Dispose removes exactly this subscription
                    // under the same condition.
                    if (UseEventHandler && Protocol != null)
                    {
                        Protocol.OnPacketReceived += OnPacketReceived;
                    }
                }

                SolreLin Protocol { get; set; }
                internal int MeasurementState { get; private set; }
                internal int RealtimeMeasurementUpdateFlags { get; set; }
                internal bool RealtimeMeasurementAvailable { get; set; } = false;
                /// <summary>
                /// When the connection does not wait for acks, WaitStep must ask for the update
                /// flags itself instead of waiting for the device to send them.
                /// </summary>
                internal bool PollingRequired { get => IsConnected && !Protocol.WaitForAcks; }

                /// <summary>
                /// Host-side limit in seconds from the app settings; 0 or less means none.
                /// </summary>
                internal int MaxDuration { get => CurrentModule.CurrentAppSettings.MeasurementTimeLimit; }

                private void OnPacketReceived(SolreLin sender, SolreLin.PacketAvailableEventArgs e)
                {
                    switch (e.Packet.Command)
                    {
                        case MSG_RMT_UPDATE_FLAGS:
                            // Update flags arrive as two 16-bit halves; e.g. 0x0000 and 0x0009
                            // give 0x90000, which matches the flags of some logging modules and
                            // marks new results. Bits 0x10 and 0x20 trigger state and time
                            // requests whose answers come back through this handler.
                            int updateFlags = e.Packet.ReadParam16(0) | (e.Packet.ReadParam16(1) << 16);
                            if ((updateFlags & RealtimeMeasurementUpdateFlags) != 0)
                            {
                                RealtimeMeasurementAvailable = true;
                            }
                            if ((updateFlags & 0x10) != 0)
                            {
                                Protocol.SendPacketTransmitOnly(new EASerialMessage(MSG_RMT_GET_MEAS_STATE));
                            }
                            if ((updateFlags & 0x20) != 0)
                            {
                                Protocol.SendPacketTransmitOnly(new EASerialMessage(MSG_RMT_GET_MEASURED_TIME));
                            }
                            break;
                        case MSG_RMT_MEAS_STATE:
                            MeasurementState = e.Packet.ReadParam16(0);
                            // Refreshing the time here lets WaitStep skip its own state request
                            // while notifications keep arriving.
                            LastMeasurementStateRequestTime = DateTime.Now;
                            break;
                        case MSG_RMT_MEASURED_TIME:
                            // MeasuredTime changes only here, so without event mode it stays 0 and
                            // the logging limit never triggers.
                            MeasuredTime = e.Packet.ReadParam16(0);
                            break;
                    }
                }


                /// <summary>
                /// Start sends 1, Stop 2 and Save 3; the device's answer becomes the state, and
                /// with no answer the old state stays.
                /// </summary>
                void SetMeasurementState(short newState)
                {
                    if (IsConnected)
                    {
                        EASerialMessage newStateMessage = Protocol.SendPacketForResult(new EASerialMessage(MSG_RMT_SET_MEAS_STATE, new short[] { newState }), MSG_RMT_MEAS_STATE);
                        if (newStateMessage != null)
                        {
                            MeasurementState = newStateMessage.ReadParam16(0);
                            LastMeasurementStateRequestTime = DateTime.Now;
                        }
                    }
                }

                void RequestMeasurementState()
                {
                    if (IsConnected)
                    {
                        EASerialMessage messageState = Protocol.SendPacketForResult(new EASerialMessage(MSG_RMT_GET_MEAS_STATE), MSG_RMT_MEAS_STATE);
                        if (messageState != null)
                        {
                            MeasurementState = messageState.ReadParam16(0);
                            LastMeasurementStateRequestTime = DateTime.Now;
                        }
                    }
                }

                internal int MeasuredTime { get; private set; }
                /// <summary>
                /// Taken from the module's LoggingTimeHandler; 0 when the module has none.
                /// </summary>
                internal int LoggingDuration { get => CurrentModule.AppFeatures.Where(feature => feature is LoggingTimeHandler).Select(feature => (feature as LoggingTimeHandler).LoggingDuration).FirstOrDefault(); }

                internal bool IsConnected { get => Protocol != null && Protocol == CurrentModule.Connection && Protocol.IsPortOpen; }

                internal bool DurationLimitTimedOut { get => MaxDuration > 0 && (DateTime.Now - StartTime).TotalSeconds >= MaxDuration;  }
                /// <summary>
                /// Times out once the measured time reaches the duration; e.g. duration 60 stops at
                /// a measured time of 60.
                /// </summary>
                internal bool LoggingTimedOut { get => LoggingDuration > 0 && !(MeasuredTime < LoggingDuration);  }
                internal bool TimedOut { get => DurationLimitTimedOut || LoggingTimedOut; }
                internal bool Running { get => (MeasurementState == 1 && IsConnected); }
                /// <summary>
                /// True when Start did not fail and the device, still connected, reports a state
                /// other than 1; a lost connection makes both Running and Completed false.
                /// </summary>
                internal bool Completed { get => !Failed && (MeasurementState != 1 && IsConnected); }
                internal bool Failed { get; private set; }

                /// <summary>
                /// Seconds WaitStop waits for the device to leave state 1.
                /// </summary>
                internal double StopTimeout { get;  set; } = 3.0;
                /// <summary>
                /// Seconds without a state notification after which WaitStep asks for the state
                /// itself.
                /// </summary>
                internal double MeasurementStateRequestTimeout { get; set; } = 3.0;


                DateTime StartTime { get; set; }
                DateTime LastMeasurementStateRequestTime { get; set; }
                /// <summary>
                /// Makes the first WaitStep of a run forget an Escape pressed before it, so a stale
                /// abort does not stop the new run.
                /// </summary>
                internal bool SkipFirstAbort = true;

                private ModuleDefinition CurrentModule { get; set; }
                private bool UseEventHandler { get; set; }
                /// <summary>
                /// One pass of the wait loop, and a no-op when not running. It asks for a stop on
                /// timeout or abort, polls update flags if needed, and requests the state unless a
                /// notification refreshed it within MeasurementStateRequestTimeout. It then sleeps
                /// 100 ms while still running. Stop is only a request, so the loop goes on until
                /// the device reports another state.
                /// </summary>
                internal bool WaitStep()
                {
                    if (Running)
                    {
                        if (SkipFirstAbort) {
                            CurrentModule.AbortCommand = false;
                            SkipFirstAbort = false;
                        }
                        if (TimedOut ||
                            (CurrentModule != null && CurrentModule.AbortCommand))
                        {
                            Stop();
                        }

                        if (PollingRequired)
                        {
                            Protocol.PendSendPacket(new EASerialMessage(MSG_RMT_GET_UPDATE_FLAGS));
                        }

                        if (!UseEventHandler || (DateTime.Now - LastMeasurementStateRequestTime).TotalSeconds > MeasurementStateRequestTimeout)
                        {
                            RequestMeasurementState();
                        }

                        if (Running)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                    return Running;
                }
                /// <summary>
                /// Asks for the state first, so Running reflects the device even when this handler
                /// did not start the run. Only the duration limit, the logging limit or an abort
                /// end a long run from the host side.
                /// </summary>
                internal bool Wait()
                {

                    RequestMeasurementState();

                    while (WaitStep()) ;

                    return Completed;
                }
                /// <summary>
                /// Resets Failed, StartTime and the abort skip for each run; returns false when the
                /// device does not report state 1 afterwards.
                /// </summary>
                internal bool Start() {
                    SetMeasurementState(1);
                    Failed = !(MeasurementState == 1);
                    StartTime = DateTime.Now;
                    SkipFirstAbort = true;
                    return MeasurementState == 1; }
                internal void Stop() { SetMeasurementState(2); }

                /// <summary>
                /// Gives the device up to StopTimeout seconds to leave state 1 and returns true
                /// once it reports any other state.
                /// </summary>
                internal bool WaitStop()
                {
                    Stop();

                    DateTime startStopWaitTime = DateTime.Now;
                    while (WaitStep() && (DateTime.Now - startStopWaitTime).TotalSeconds < StopTimeout);

                    return MeasurementState != 1;
                }

                /// <summary>
                /// Sends 3 and accepts a reply of 0 or 3 as success.
                /// </summary>
                internal bool Save() { SetMeasurementState(3);  return MeasurementState == 0 || MeasurementState == 3; }

                public void Dispose()
                {
                    if (UseEventHandler)
                    {
                        Protocol.OnPacketReceived -= OnPacketReceived;
                    }
                }
            }

            /// <summary>
            /// Set for modules whose runs stream results; LoggingAppUpdateFlags selects which
            /// update bits mean that new results are ready.
            /// </summary>
            public bool IsLoggingApp { get; internal set; }
            public int LoggingAppUpdateFlags { get; internal set; }

            public ModuleDefinition SelectedModule { get; set; }

            /// <summary>
            /// The measure commands are always offered, the result and file commands only if the
            /// module has result features, and then one "get &lt;name&gt;" per feature.
            /// </summary>
            public IEnumerable<CommandDefinition> Commands
            {
                get
                {
                    IEnumerable<CommandDefinition> measureCommands = new List<CommandDefinition>
                    {
                        new CommandDefinition("measure",MeasureCallback){
                            Hint = "start a measurement and wait for completion",
                            ReturnValue =  new CommandParameter(CommandParameter.ParameterType.JSON, "results") { Description = "measurement results a JSON data" },
                            OptionalArguments = new List<CommandParameter>(){
                                new CommandParameter(CommandParameter.ParameterType.LIST, "filters"){
                                    Description = "a list of measurement types and levels to filter results"}
                            }
                        },
                        new CommandDefinition("start",StartCallback){ Hint = "start a measurement asynchronously. Can be combined with either wait or stop" },
                        new CommandDefinition("stop",StopCallback){ Hint = "stop a measurement" },
                        new CommandDefinition("save",SaveCallback){ Hint = "save a measurement on the device", IsStorageCommand = true },
                        new CommandDefinition("wait",WaitCallback){ Hint = "wait for measurement to complete" },
                        new CommandDefinition("debug measure repeat",DebugMeasureRepeatCallback){ Hint = "keep running measurements", IsDebugCommand = true }
                    };

                    if (MeasurementHandlers.Any())
                    {
                        IEnumerable<CommandDefinition> measurementCommand = new List<CommandDefinition>
                        {
                            new CommandDefinition("list measurement types",ListMeasurementTypesCallback){ Hint = "get a list of all measurements supported by the module" },
                            new CommandDefinition("get results",GetResultsCallback){
                                Hint = "get results from last measurement",
                                OptionalArguments = new List<CommandParameter>(){
                                    new CommandParameter(CommandParameter.ParameterType.LIST, "filters"){
                                        Description = "a list of measurement types and levels to filter results"}
                                },
                                ReturnValue = new CommandParameter(CommandParameter.ParameterType.JSON, "results")  { Description = "measurement results a JSON data" }
                            },
                            new CommandDefinition("store and measure",StoreAndMeasureCallback){
                            Hint = "start a measurement and save results to file",
                            RequiredArguments = new List<CommandParameter>(){
                                new CommandParameter(CommandParameter.ParameterType.TEXT, "path"){
                                    Description = "the path to the file for storing the measurement data"}
                                },
                            OptionalArguments = new List<CommandParameter>(){
                                new CommandParameter(CommandParameter.ParameterType.LIST, "filters"){
                                    Description = "a list of measurement types and levels to filter results"}
                                },
                                ReturnValue = new CommandParameter(CommandParameter.ParameterType.TEXT, "results")  { Description = "the file name and stored JSON data" },
                            MinArguments = 1,
                            IsStorageCommand = true
                        },
                            new CommandDefinition("store results",StoreResultsCallback){
                            Hint = "write results from last measurement to file",
                            RequiredArguments = new List<CommandParameter>(){
                                new CommandParameter(CommandParameter.ParameterType.TEXT, "path"){
                                    Description = "the path to the file for storing the measurement data"}
                                },
                                ReturnValue = new CommandParameter(CommandParameter.ParameterType.TEXT, "results")  { Description = "the file name and stored JSON data" },
                            MinArguments = 1,
                            IsStorageCommand = true
                        }
                        };

                        measureCommands = measureCommands.Concat(measurementCommand);
                    }
                    measureCommands = measureCommands.Concat(MeasurementFeatures.SelectMany(feature => feature.Commands));

                    return measureCommands;
                }
            }


            /// <summary>
            /// Runs measurements back to back inside one JSON array and stops at the first run that
            /// returns null, i.e. a failed start or wait. A new run starts only after all pieces of
            /// the previous one have been read.
            /// </summary>
            private IEnumerable<string> ContinuousMeasurementDebugResult(IEnumerable<String> args)
            {
                yield return "{\"measurements:\":[";
                bool first = true;
                while (true)
                {
                    object result = GetMeasurementResults(args);

                    // The comma goes only before the first piece of each later run, so the pieces
                    // within a logging run keep their own separators.
                    String commaText = first ? "" : ",";
                    if (result is IEnumerable<String>)
                    {
                        foreach (String subResult in result as IEnumerable<String>)
                        {
                            yield return commaText + subResult;
                            commaText = "";
                        }
                    }
                    else if (result is String)
                    {
                        yield return (commaText + result);
                    }
                    else
                    {
                        break;
                    }
                    first = false;
                }
                yield return "]}";
            }
            private CommandResult DebugMeasureRepeatCallback(IEnumerable<string> args)
            {
                return new CommandResult(ContinuousMeasurementDebugResult(args));
            }

            /// <summary>
            /// Names as the features define them; result filters compare lower-case names.
            /// </summary>
            private CommandResult ListMeasurementTypesCallback(IEnumerable<string> args)
            {
                return new CommandResult(MeasurementHandlers.Select(handler => handler.MeasurementName));
            }

            private CommandResult GetResultsCallback(IEnumerable<string> args)
            {
                return new CommandResult(GetResults(args));
            }

            private CommandResult StoreResultsCallback(IEnumerable<string> args)
            {
                // The first argument is the path and the rest are filters; e.g. "out.json spl
                // LAEQ" writes only the LAEQ entry of the spl results.
                string? path = args.FirstOrDefault();
                if (path == null)
                {
                    return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                }
                else
                {
                    return new CommandResult(SaveResult(path, GetResults(args.Skip(1))));
                }
            }

            /// <summary>
            /// Appends each piece as it is read, so the file grows while a logging run streams; the
            /// first returned line is prefixed with "path &lt;=". A write error ends the stream
            /// without an error.
            /// </summary>
            private static IEnumerable<string> MeasureToFile(string path, IEnumerable<string> results)
            {
                bool first = true;
                foreach (string line in results)
                {
                    string lineWritten = "";
                    try
                    {
                        lineWritten = first? path + " <= " + line: line;
                        System.IO.File.AppendAllText(path, line + "\n");
                        first = false;
                    }
                    catch
                    {
                        break;
                    }
                    yield return lineWritten;
                }
            }
            /// <summary>
            /// A stream is written lazily: the file is emptied now and filled as the returned
            /// sequence is read. Any other result is written at once, as is if it is a string and
            /// as JSON otherwise. A null result or a write error gives null.
            /// </summary>
            private static object SaveResult(string path, object result)
            {

                if (result == null)
                {
                    return null;
                }
                try
                {
                    if (result is IEnumerable<string>)
                    {
                        IEnumerable<string> results = result as IEnumerable<string>;
                        // Creating and disposing at once empties or makes the file before the
                        // appends.
                        System.IO.File.Create(path).Dispose();
                        return MeasureToFile(path, results);
                    }
                    else
                    {
                        string resultJSON = String.Empty;
                        if (result != null)
                        {
                            resultJSON = result is String ? result as String : JsonConvert.SerializeObject(result);
                            System.IO.File.WriteAllText(path, resultJSON);
                            return (path + " <= " + resultJSON);
                        }
                    }
                }
                catch
                {
                    return null;
                }
                return null;

            }

            private CommandResult StoreAndMeasureCallback(IEnumerable<string> args)
            {
                // Starts a run and saves it like "store results"; for logging modules nothing runs
                // until the returned sequence is read.
                string? path = args.FirstOrDefault();
                if (path == null)
                {
                    return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                }
                else
                {
                    return new CommandResult(SaveResult(path, GetMeasurementResults(args.Skip(1))));
                }
            }
            /// <summary>
            /// Asks the device whether it is measuring, so instant levels are included only then.
            /// Measurement names among the args pick the features, and none picks all; every arg,
            /// names included, then goes to each feature as a level filter. Filter words must be
            /// lower case to pick a feature, e.g. "spl" but not "SPL".
            /// </summary>
            private string GetResults(IEnumerable<String> args)
            {
                SolreLin connection = SelectedModule.Connection;

                bool running = false;
                if (connection != null)
                {
                    short[] state = connection.SimpleRequest(MSG_RMT_GET_MEAS_STATE).ToArray();
                    running = state.Length > 0 && state[0] == 1;
                }

                IEnumerable<string> filters = MeasurementHandlers.Select(measurement => measurement.MeasurementName.ToLower()).Intersect(args);

                if (!filters.Any())
                {
                    filters = MeasurementHandlers.Select(measurement => measurement.MeasurementName.ToLower());
                }
                // Each selected feature makes its own device requests here, one after another.
                Dictionary<String, object> results = MeasurementHandlers.Where(measurement => filters.Contains(measurement.MeasurementName.ToLower())).ToDictionary(measurement => measurement.MeasurementName, measurement => measurement.GetResults(args, running));
                return JsonConvert.SerializeObject(results);
            }

            /// <summary>
            /// Streams one JSON element per update flag notification until the measurement stops.
            /// The wait steps run only while the caller enumerates, and the handler is disposed
            /// when the stream ends.
            /// </summary>
            private IEnumerable<String> GetLoggingResult(MeasurementStateHandler measurementStateHandler, IEnumerable<string> args)
            {
                using (measurementStateHandler)
                {
                    yield return "{\"results:\":[";
                    bool first = true;
                    while (measurementStateHandler.WaitStep())
                    {
                        // Results are fetched only after an update notification matched
                        // LoggingAppUpdateFlags; WaitStep's polling brings those flags when the
                        // connection does not wait for acks.
                        if (measurementStateHandler.RealtimeMeasurementAvailable)
                        {
                            string? results = GetResults(args);
                            if (results != null)
                            {
                                string JSONResult = (first ? "" : ",") + results;
                                measurementStateHandler.RealtimeMeasurementAvailable = false;
                                yield return JSONResult;
                            }
                            first = false;
                        }
                    }
                    yield return "]}";
                }
            }
            /// <summary>
            /// Starts a measurement; logging modules return a lazy stream, the others block until
            /// done and return JSON. Returns null if the start or the wait fails. The event
            /// subscription is released once the measurement is done, or by the stream.
            /// </summary>
            private object GetMeasurementResults(IEnumerable<String> args)
            {
                // The event-mode handler serves both kinds of module; for non-logging modules
                // LoggingAppUpdateFlags is 0, so no realtime flag is ever set.
                MeasurementStateHandler measurementStateHandler = AdvancedMeasurementHandler;
                if (measurementStateHandler.Start())
                {
                    if (IsLoggingApp) {
                        return GetLoggingResult(measurementStateHandler, args);
                    }
                    if (measurementStateHandler.Wait())
                    {
                        measurementStateHandler.Dispose();
                        return GetResults(args);
                    }
                }
                measurementStateHandler.Dispose();
                return null;
            }

            private CommandResult MeasureCallback(IEnumerable<String> args)
            {
                object result = GetMeasurementResults(args);
                return new CommandResult(result);
            }

            private CommandResult WaitCallback(IEnumerable<string> args)
            {
                // A new handler that never starts a run, so it waits on one begun earlier, e.g. by
                // "start", and returns true at once when nothing is running.
                using (MeasurementStateHandler measurementStateHandler = AdvancedMeasurementHandler)
                {
                    return new CommandResult(measurementStateHandler.Wait());
                }
            }
            private CommandResult SaveCallback(IEnumerable<string> args)
            {
                return new CommandResult(SimpleMeasurementHandler.Save());
            }
            private CommandResult StopCallback(IEnumerable<string> args)
            {
                return new CommandResult(SimpleMeasurementHandler.WaitStop());
            }

            private CommandResult StartCallback(IEnumerable<string> args)
            {
                return new CommandResult(SimpleMeasurementHandler.Start());
            }
        }
    }
}
