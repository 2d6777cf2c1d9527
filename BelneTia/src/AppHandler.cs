/*
 * Drives one remote device over a SolreLin connection and keeps the port, unlock, firmware version
 * and selected module in line with whether a connection is wanted. The setters of UserConnected,
 * Running and Connection, and StartApp, all end in CheckAppState. Any of them can therefore block
 * for up to ConnectTimeout seconds while the loop opens the port, unlocks, reads the version and
 * confirms or switches the module. Commands is rebuilt on each read from the connection commands,
 * then the device commands while a connection is allowed, then the commands of the started
 * module's features. Apps filters a fixed module catalogue by the device's version info, and the
 * module settings commands collect the started module's IModuleSettings features as JSON.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using BelneTia.Commands;
using BelneTia.AppFeatures.Types;
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;
using BelneTia.RemoteControl;

namespace BelneTia
{
    public partial class AppHandler : ICommands
    {

        /// <summary>
        /// Goes through the Running setter, so CheckAppState runs. With ConnectionAllowed now
        /// false, it closes an open port and clears the requested module, started module and
        /// version info.
        /// </summary>
        internal void Terminate()
        {
            Running = false;
        }

        /// <summary>
        /// Starts true, so a new handler tries to connect as soon as the constructor assigns a
        /// connection.
        /// </summary>
        private bool _userConnected = true;
        public bool UserConnected
        {
            get
            {
                return _userConnected;
            }
            private set
            {
                if (_userConnected != value)
                {
                    _userConnected = value;
                }
                // Runs even when the value did not change, so assigning the same value again
                // retries the connection steps up to the timeout.
                CheckAppState();
            }
        }

        /// <summary>
        /// Starts true; together with _userConnected it decides ConnectionAllowed, and Terminate is
        /// the only shown way it becomes false.
        /// </summary>
        private bool _running = true;
        public bool Running
        {
            get
            {
                return _running;
            }
            internal set
            {
                if (_running != value)
                {
                    _running = value;
                }
                // As with UserConnected, every assignment reruns the state check, changed or not.
                CheckAppState();
            }
        }

        /// <summary>
        /// True only when the user has not disconnected, Terminate has not been called and a
        /// connection object is available; CheckAppState opens or closes the port to match it.
        /// </summary>
        public bool ConnectionAllowed { get => UserConnected && Running && Connection != null; }

        internal void Disconnect()
        {
            UserConnected = false;
        }

        internal void Connect()
        {
            UserConnected = true;
        }

        /// <summary>
        /// Sticky abort flag: once an Escape press has been read it stays set until a caller
        /// assigns AbortCommand = false, as the module cycles and measurement runs do at their
        /// start.
        /// </summary>
        private bool _aborted = false;
        internal bool AbortCommand
        {
            // Reading drains pending key presses; the loop stops at the first key that is not
            // Escape, so that key is consumed but ignored. Redirected input has no keys to read.
            get
            {
                while (!Console.IsInputRedirected && Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Escape)
                {
                    _aborted = true;
                }
                return _aborted;
            }
            set
            {
                _aborted = value;
            }
        }

        /// <summary>
        /// The owned port; the Connection setter closes this one's port before replacing it.
        /// </summary>
        private SolreLin _connection = null;

        public SolreLin Connection
        {
            get
            {
                // With no connection set, each read returns a separate new SolreLin instance
                // rather than null, so callers can dereference Connection without a check.
                return _connection != null? _connection : new SolreLin();
            }
            private set
            {
                // Closes the old port first so two ports are never left open, then reruns
                // CheckAppState so the new connection is brought to the wanted state at once.
                if (_connection != null)
                {
                    _connection.ClosePort();
                }

                _connection = value;
                CheckAppState();
            }
        }

        public string Name { get; private set; } = "";

        /// <summary>
        /// E.g. Name "dev" with a connection named "COM3" gives "dev (COM3)"; with an empty
        /// connection name it is just "dev".
        /// </summary>
        public string NameWithConnection { get => Name + (Connection != null && !String.IsNullOrEmpty(Connection.Name) ? " (" + Connection.Name + ")" : ""); }

        /// <summary>
        /// IsConnected only reflects whether the port is open, not whether a module has started.
        /// </summary>
        public string ConnectionStatusText { get => NameWithConnection + (IsConnected? " connected" : " disconnected"); }

        /// <summary>
        /// Upper bound in seconds for one CheckAppState call; a single pass inside it can still
        /// sleep, e.g. 3 s after a module switch.
        /// </summary>
        private float ConnectTimeout = 20.0f;

        public CommandSettings CurrentCommandSettings { get; }

        /// <summary>
        /// Starts as a default instance so the CheckAppState run triggered while the constructor
        /// assigns Connection already has settings to read.
        /// </summary>
        public AppSettings CurrentAppSettings {get; private set; } = new AppSettings();
        public AppHandler(SolreLin connection, CommandSettings commandSettings, AppSettings appSettings, String name, String remoteKey)
        {
            // RemoteKey is set before Connection because assigning Connection runs CheckAppState,
            // which may need the key to unlock. The command settings, app settings and Name are
            // assigned only afterwards, so that first run sees default AppSettings and an empty
            // Name.
            RemoteKey = remoteKey;
            Connection = connection;
            CurrentCommandSettings = commandSettings;
            CurrentAppSettings = appSettings;
            Name = name;
        }

        /// <summary>
        /// Message codes the nested TalkBoxHandler sends to pick a track and to set the play state.
        /// </summary>
        private const int MSG_RMT_TRACK_NUMBER = 0x3001;
        private const int MSG_RMT_PLAY_STATE = 0x3003;

        /// <summary>
        /// Compares friendly names, not object identity, which matters because AllApps builds new
        /// ModuleDefinition objects on every read. After StartApp or a reboot StartedApp is null,
        /// so this stays false until CheckAppState confirms the module.
        /// </summary>
        public bool AppStarted { get => RequestedApp != null && StartedApp != null && StartedApp.FriendlyName.Equals(RequestedApp.FriendlyName); }

        public IEnumerable<ICommands> AppFeatures { 
            get
            { 
                // Until the requested module is confirmed running, no feature commands are
                // offered.
                return !AppStarted ? new ICommands[] { } : StartedApp.AppCommands; 
            } 
        }

        /// <summary>
        /// Rebuilt on each read, so the list follows the current connection and module state. Every
        /// definition, feature commands included, is tagged with Name through
        /// SetInstanceIdentifier.
        /// </summary>
        public IEnumerable<CommandDefinition> Commands
        {
            get
            {
                IEnumerable<CommandDefinition> commands = new List<CommandDefinition>
                {
                    new CommandDefinition("connection open", ConnectionOpenCallback){ Hint = "opens connection to the current device"},
                    new CommandDefinition("connection close", ConnectionCloseCallback){ Hint = "closes connection to the current device"}
                };

                // With no connection allowed, only open and close are offered, because every other
                // command needs the device.
                if (!ConnectionAllowed)
                {
                    return commands.Select(command => command.SetInstanceIdentifier(Name));
                }

                IEnumerable<CommandDefinition> otherCommands = new List<CommandDefinition>
                {

                    new CommandDefinition("get version", GetVersionCallback) {
                        Hint = "gets firmare version running on the device",
                        ReturnValue = new CommandParameter(CommandParameter.ParameterType.TEXT, "version"){
                            Description = "the firmware version of the current device"},
                        MaxArguments = 0
                    },
                        
                    new CommandDefinition("list modules", ListModulesCallback) {
                        Hint = "returns list of modules that can be started with the goto command",
                        ReturnValue = new CommandParameter(CommandParameter.ParameterType.LIST, "modules"){
                            Description = "the modules currently available on the device"},
                        MaxArguments = 0
                    },
                    new CommandDefinition("goto", GotoCallback) {
                        Hint = "go to a different module on the device",
                        RequiredArguments = new List<CommandParameter>(){
                            new CommandParameter(CommandParameter.ParameterType.TEXT, "module_name"){
                                Description = "the name of module to start"}
                        },
                        MinArguments = 1,
                        MaxArguments = 1
                    },
                    new CommandDefinition("which module", WhichModuleCallback) {
                        Hint = "checks which module is running on the device",
                        ReturnValue = new CommandParameter(CommandParameter.ParameterType.TEXT, "module"){
                            Description = "the module currently running on the device"},
                        MaxArguments = 0
                    },
                    new CommandDefinition("get module settings", GetModuleSettingsCallback) {
                        Hint = "returns settings specific for this module",
                        ReturnValue = new CommandParameter(CommandParameter.ParameterType.JSON, "settings"){
                            Description = "a data structure containing the settings used for the selected module"},
                        MaxArguments = 0
                    },
                    new CommandDefinition("set module settings", SetModuleSettingsCallback) {
                        Hint = "modify multiple settings specific for this module",
                        RequiredArguments = new List<CommandParameter>(){
                            new CommandParameter(CommandParameter.ParameterType.JSON, "settings"){
                                Description = "a data structure containing the settings used for the selected module"}
                        },
                        MinArguments = 1
                    },
                    new CommandDefinition("debug module cycle once", DebugCycleOnceCallback) {
                        Hint = "starts all modules one after another",
                        IsDebugCommand = true,
                        MaxArguments = 0
                    },
                    new CommandDefinition("debug module cycle repeat", DebugCycleRepeatCallback) {
                        Hint = "starts all modules one after another in a loop",
                        IsDebugCommand = true,
                        MaxArguments = 0
                    },
                    new CommandDefinition("debug module cycle features", DebugCycleFeaturesCallback) {
                        Hint = "starts all modules one after another and test available features",
                        IsDebugCommand = true,
                        MaxArguments = 0
                    },
                    new CommandDefinition("debug connection on", DebugConnectionOnCallback) {
                        Hint = "show additional debug info for connections",
                        IsDebugCommand = true,
                        MaxArguments = 0
                    },
                    new CommandDefinition("debug connection off", DebugConnectionOffCallback) {
                        Hint = "hide additional debug info for connections",
                        IsDebugCommand = true,
                        MaxArguments = 0
                    },
                    new CommandDefinition("usb msc on", USBMSCOnCallback) {
                        Hint = "Connect USB mass storage on the device",
                        IsStorageCommand = true
                    },
                    new CommandDefinition("usb msc off", USBMSCOffCallback) {
                        Hint = "Eject USB mass storage from the device",
                        IsStorageCommand = true
                    },
                    new CommandDefinition("remote sync on", RemoteSyncOnCallback) { Hint = "Allow the device send notifications back to the host"},
                    new CommandDefinition("remote sync off", RemoteSyncOffCallback) { Hint = "Only allow the device to respond to requests from host"},
                    new CommandDefinition("reboot", RebootCallback){ Hint = "Reboot the device"},
                    new CommandDefinition("store module settings", StoreModuleSettingsCallback) {
                        Hint = "write current module settings to file",
                        RequiredArguments = new List<CommandParameter>(){
                            new CommandParameter(CommandParameter.ParameterType.TEXT, "path"){
                                Description = "the path to the file for storing the module settings"}
                        },
                        MinArguments = 1,
                        IsStorageCommand = true
                    },
                    new CommandDefinition("load module settings", LoadModuleSettingsCallback) {
                        Hint = "read module settings from file and apply them to the selected  module",
                        RequiredArguments = new List<CommandParameter>(){
                            new CommandParameter(CommandParameter.ParameterType.JSON, "settings"){
                                Description = "the path to the file containing the module settings"},
                        },
                        MinArguments = 1,
                        IsStorageCommand = true
                    }
                };

                // Resulting order: connection commands, device commands, then each started
                // feature's commands in feature order; the identifiers are applied last so that
                // feature commands get them too.
                commands = commands.Concat(otherCommands);
                commands = commands.Concat(AppFeatures.SelectMany(feature => feature.Commands));
                commands = commands.Select(command => command.SetInstanceIdentifier(Name));

                return commands;
            }
        }


        /// <summary>
        /// Mirrors the connection's WaitForAcks flag, which SetRemoteSync sets from the device's
        /// reply.
        /// </summary>
        internal bool RemoteSyncActive { get => Connection.WaitForAcks; }

        internal bool SetRemoteSync(bool enable)
        {
            bool status = false;

            if (Connection != null)
            {
                // Sends 1 or 0 and reports success only when the echoed first value agrees with
                // the request. E.g. enable = true with reply [1] gives true; reply [0] gives false
                // and still turns WaitForAcks off. An empty reply returns false and leaves
                // WaitForAcks unchanged.
                short[] response = Connection.SimpleRequest((int)SerialMessage.MSG_RMT_SET_REMOTE_SYNC_ENABLED, new short[] { (short)(enable ? 1 : 0) }).ToArray();
                status = response.Length > 0 && ((response[0] != 0) == enable);
                if (response.Length > 0)
                {
                    Connection.WaitForAcks = response[0] != 0;
                }
            }
            return status;
        }

        private CommandResult RemoteSyncOffCallback(IEnumerable<string> args)
        {
            return new CommandResult(SetRemoteSync(false));
        }
        private CommandResult RemoteSyncOnCallback(IEnumerable<string> args)
        {
            return new CommandResult(SetRemoteSync(true));
        }

        /// <summary>
        /// Only queues the reboot and reports whether it was queued; clearing StartedApp makes
        /// AppStarted false until a later CheckAppState confirms the module again.
        /// </summary>
        private CommandResult RebootCallback(IEnumerable<string> args)
        {
            if (Connection != null)
            {
                if (Connection.PendSendPacket(new EASerialMessage((int)SerialMessage.MSG_RMT_SET_REBOOT)))
                {
                    StartedApp = null;
                    return new CommandResult(true);
                }
            }
            return new CommandResult(false);
        }
        private CommandResult USBMSCOnCallback(IEnumerable<string> args)
        {
            // connect mass storage
            if (Connection != null)
            {
                // Requests 0x00C | 0x100 = 0x10C and succeeds only when all three bits 0x004,
                // 0x008 and 0x100 are set in the reply; e.g. a reply of 0x10C or 0x10F passes,
                // 0x104 fails.
                short[] result = Connection.SimpleRequest((int)SerialMessage.MSG_RMT_SET_USB_FLAGS, new short[] { 0x00C | 0x100 }).ToArray();
                if (result.Length > 0 && ((result[0] & (0x00C | 0x100)) == (0x00C | 0x100))) { 

                    return new CommandResult(true);
                }
            }

            return new CommandResult(false);

        }
        private CommandResult USBMSCOffCallback(IEnumerable<string> args)
        {
            if (Connection != null)
            {
                // Sends 0x100 alone and succeeds when the reply still has bit 0x100 set; the other
                // reply bits are not checked.
                short[] result = Connection.SimpleRequest((int)SerialMessage.MSG_RMT_SET_USB_FLAGS, new short[] { 0x100 }).ToArray();
                if (result.Length > 0 && ((result[0] & 0x100) == 0x100)) { 

                    return new CommandResult(true);
                }
            }
            return new CommandResult(false);

        }

        /// <summary>
        /// Maps each IModuleSettings feature of the started module to its Value, e.g.
        /// {"bandtype":"THIRD"}; reading Value can query the device, and ToDictionary throws if two
        /// features share a Name. Returns null when no module has started.
        /// </summary>
        private string GetModuleSettings()
        {
            if (StartedApp != null && StartedApp.AppFeatures != null)
            {
                Dictionary<String, String> values = StartedApp.AppFeatures.Select(feature => feature as IModuleSettings).Where(feature => feature != null).ToDictionary(feature => feature.Name, feature => feature.Value);

                return JsonConvert.SerializeObject(values);
            }
            return null;
        }

        /// <summary>
        /// Takes a JSON object of name to text and applies only the entries whose key matches a
        /// feature Name, e.g. {"bandtype":"OCTAVE","other":"1"} changes and reports just bandtype.
        /// Unparsable text returns null.
        /// </summary>
        private string SetModuleSettings(string newValues)
        {
            if (StartedApp != null && StartedApp.AppFeatures != null)
            {
                Dictionary<String, String> collectedResults = new();
                try
                {
                    // A JSON "null" gives a null dictionary, which counts as unparsable input.
                    collectedResults = JsonConvert.DeserializeObject<Dictionary<String, String>>(newValues);
                }
                catch
                {
                    return null;
                }
                if (collectedResults == null)
                {
                    return null;
                }
                // Filtering on the keys here means the returned JSON lists only the settings that
                // were sent.
                IEnumerable<IModuleSettings> settingHandlers = StartedApp.AppFeatures.Select(feature => feature as IModuleSettings).Where(feature => feature != null && collectedResults.ContainsKey(feature.Name));

                settingHandlers.Where(feature => collectedResults.ContainsKey(feature.Name)).ToList().ForEach(feature => feature.Value = collectedResults[feature.Name]);

                // Reading Value again for the device-backed settings queries the device, so the
                // result shows what the device applied rather than what was sent; a rejected value
                // shows the unchanged one.
                Dictionary<String, String> values = settingHandlers.ToDictionary(feature => feature.Name, feature => feature.Value);
                String resultJSON = JsonConvert.SerializeObject(values);

                return resultJSON;
            }
            return null;
        }

        private CommandResult GetModuleSettingsCallback(IEnumerable<string> args)
        {
            // Checked here as well as inside GetModuleSettings so that no module gives a plain
            // failure rather than an empty result.
            if (StartedApp != null && StartedApp.AppFeatures != null)
            {
                return new CommandResult(GetModuleSettings());
            }
            return new CommandResult(false);
        }

        private CommandResult SetModuleSettingsCallback(IEnumerable<string> args)
        {
            if (StartedApp != null && StartedApp.AppFeatures != null)
            {
                // Rejoins all arguments with spaces so that JSON text given as several arguments
                // is parsed as one.
                string resultJSON = SetModuleSettings(String.Join(' ', args));

                if (resultJSON != null)
                {
                    return new CommandResult(resultJSON);
                }
                else
                {
                    // With a module known to be started, a null from SetModuleSettings can only
                    // mean the JSON did not parse.
                    return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                }
            }
            return new CommandResult(false);
        }

        private CommandResult StoreModuleSettingsCallback(IEnumerable<string> args)
        {
            // All arguments form one path, so a path containing spaces still works.
            String filepath = String.Join(' ', args);
            String result = GetModuleSettings();

            if (result != null)
            {
                try
                {
                    System.IO.File.WriteAllText(filepath, result);
                    
                    // On success the output echoes the path and the JSON as "path <= json"; no
                    // started module or any write error gives a failed result.
                    return new CommandResult(filepath + " <= " + result);
                }
                catch
                {
                    return new CommandResult(false);                    
                }
            }
            return new CommandResult(false); 
        }

        private CommandResult LoadModuleSettingsCallback(IEnumerable<string> args)
        {
            // Reads the whole file, applies it like "set module settings" and echoes "path =>
            // json"; a read error, unparsable content or no started module gives a failed result.
            String filepath = String.Join(' ', args);

            try
            {
                String fileData = System.IO.File.ReadAllText(filepath);

                String result = SetModuleSettings(fileData);
                if (result != null)
                {
                    return new CommandResult(filepath + " => " + result);
                }  
            }
            catch
            {
                return new CommandResult(false);
            }

            return new CommandResult(false);
        }

            private CommandResult WhichModuleCallback(IEnumerable<string> args)
        {
            if (StartedApp != null)
            {
                return new CommandResult(StartedApp.FriendlyName);
            }
            // Builds a throwaway definition only to get the display name of the list command under
            // the current command settings.
            return new CommandResult("No module started yet. To get a list of available modules use: " + new CommandDefinition("list modules", CurrentCommandSettings).FunctionName);
        }

        private CommandResult DebugConnectionOnCallback(IEnumerable<string> args)
        {
            // Any level above 0 also makes CheckAppState print when a requested module has
            // started.
            Connection.DebugLevel = 1;
            return new CommandResult(true);
        }

        private CommandResult DebugConnectionOffCallback(IEnumerable<string> args)
        {
            Connection.DebugLevel = 0;
            return new CommandResult(true);
        }

        private CommandResult ConnectionCloseCallback(IEnumerable<string> args)
        {
            UserConnected = false;
            // Success means the port state now matches the wish: CheckAppState has already run in
            // the setter, so closing succeeds once the port is closed.
            return new CommandResult(Connection.IsPortOpen == UserConnected);
        }

        private CommandResult ConnectionOpenCallback(IEnumerable<string> args)
        {
            UserConnected = true;
            // Fails if the port could not be opened within ConnectTimeout.
            return new CommandResult(Connection.IsPortOpen == UserConnected);
        }

        private CommandResult GetVersionCallback(IEnumerable<string> args)
        {
            // REQUEST_FAILED while no valid version is stored; the text comes from whatever
            // VersionInfo holds, or null when nothing has been read.
            return new CommandResult(HasVersion ? CommandResult.CommandResultStatus.OK : CommandResult.CommandResultStatus.REQUEST_FAILED, VersionInfo?.TerminalOuput);
        }

        private CommandResult ListModulesCallback(IEnumerable<string> args)
        {
            // Empty until a valid version is known, because Apps filters by it.
            return new CommandResult(Apps.Select(app => app.FriendlyName));
        }

        /// <summary>
        /// Contract of the result features; MeasurementApp collects them from its module, and each
        /// returns a JSON-serialisable object that is stored under MeasurementName. running tells
        /// GetResults whether a measurement is in progress, so instant levels are only requested
        /// then.
        /// </summary>
        internal interface IMeasurement
        {
            string MeasurementName { get; }

            object GetResults(IEnumerable<string> args, bool running);

            string FormatInfo { get; }
        }

        /// <summary>
        /// Lazy: each module is started only when the caller asks for the next line, and each
        /// StartApp can block up to ConnectTimeout. The names are taken once up front, so the cycle
        /// covers the modules available when it began.
        /// </summary>
        IEnumerable<string> ModuleCycleResults
        {
            get
            {
                string[] appNames = Apps.Select(app => app.FriendlyName).ToArray();
                // Clears an earlier abort so an old Escape press does not end this run at once.
                AbortCommand = false;
                foreach (string appName in appNames)
                {
                    StartApp(appName);
#pragma warning disable 162
                    // An Escape press ends the cycle before the line for the module that was just
                    // started is yielded.
                    if (AbortCommand)
                    {
                        break;
                    }
#pragma warning restore 162
                    yield return appName + (AppStarted ? " started" : " failed to start");
                }
            }
        }

        /// <summary>
        /// Runs ModuleCycleResults over and over until Escape is pressed; the flag stays set after
        /// the inner break, so the outer while ends too.
        /// </summary>
        IEnumerable<string> ModuleCycleResultsRepeated
        {
            get
            {
                AbortCommand = false;
                while (!AbortCommand)
                {
                    foreach (string cycleResult in ModuleCycleResults)
                    {
#pragma warning disable 162
                        if (AbortCommand)
                        {
                            break;
                        }
#pragma warning restore 162
                        yield return cycleResult;
                    }

                }
            }
        }

        /// <summary>
        /// For each module that started, runs the "get module settings" and "measure" commands in
        /// the current list and yields their output before the "started" line. Commands is read
        /// after StartApp so it already holds the new module's feature commands.
        /// </summary>
        IEnumerable<string> ModuleCycleResultsFeatures
        {
            get
            {
                string[] appNames = Apps.Select(app => app.FriendlyName).ToArray();
                AbortCommand = false;
                foreach (string appName in appNames)
                {
                    StartApp(appName);
                    if (AppStarted) { 
                        foreach (CommandDefinition feature in Commands.Where(command => command.Path.Equals("get module settings") || command.Path.Equals("measure")).ToList()){
                            yield return feature.CommandCallback(new String[] { }).Output;
                        }
                        yield return appName + " started";
                    }
                    else
                    {
                        yield return appName + " failed to start";
                    }
#pragma warning disable 162
                    if (AbortCommand)
                    {
                        break;
                    }
#pragma warning restore 162
                }
            }
        }

        private CommandResult DebugCycleOnceCallback(IEnumerable<string> args)
        {
            // The returned sequence is lazy, so no module is started until it is enumerated.
            return new CommandResult(ModuleCycleResults);
        }

        private CommandResult DebugCycleRepeatCallback(IEnumerable<string> args)
        {
            return new CommandResult(ModuleCycleResultsRepeated);
        }

        private CommandResult DebugCycleFeaturesCallback(IEnumerable<string> args)
        {
            return new CommandResult(ModuleCycleResultsFeatures);
        }
        /// <summary>
        /// Only the first argument is used and names must match exactly, case included. An unknown
        /// name gives NO_DATA with a hint, a known one that does not start in time gives a failure,
        /// and no argument fails too.
        /// </summary>
        private CommandResult GotoCallback(IEnumerable<string> args)
        {
            string moduleName = args.FirstOrDefault();
            if (moduleName != null)
            {
                if (!HasApp(moduleName))
                {
                    return new CommandResult(CommandResult.CommandResultStatus.NO_DATA, "Module '" + moduleName + "' not found. To get a list of available modules type: '" + new CommandDefinition("list modules", CurrentCommandSettings).FunctionName + "'");
                }
                StartApp(moduleName);

                if (AppStarted)
                {
                    return new CommandResult(true);
                }
            }
            return new CommandResult(false);
        }

        /// <summary>
        /// The goal of CheckAppState: either everything is up (connection allowed, valid version,
        /// requested module confirmed, port open) or no connection is allowed and the port is
        /// closed.
        /// </summary>
        private bool AppReady { get => (ConnectionAllowed && HasVersion && AppStarted && Connection.IsPortOpen) || (!ConnectionAllowed && !Connection.IsPortOpen); }

        /// <summary>
        /// Reset whenever the port is reopened or closed or a module switch is sent, so the unlock
        /// is repeated after each of these.
        /// </summary>
        private bool OnceUnlocked { get; set; }

        /// <summary>
        /// No unlock step at all when there is no remote key.
        /// </summary>
        private bool UnlockRequested { get => !String.IsNullOrEmpty(RemoteKey) && !OnceUnlocked; }

        /// <summary>
        /// Reconciles the device with the wanted state one step per pass, re-checking AppReady
        /// after each step: open the port, unlock, read the version, then confirm, adopt or switch
        /// the module. It gives up after ConnectTimeout. It returns at once if nothing was
        /// requested and the device runs a module not in Apps, because no target module exists.
        /// </summary>
        public void CheckAppState()
        {
            DateTime startTime = DateTime.Now;

            // A pass that makes no progress, e.g. a missing reply, simply loops again until the
            // timeout.
            while ((DateTime.Now - startTime).TotalSeconds < ConnectTimeout && !AppReady)
            {
                if (ConnectionAllowed)
                {
                    if (!Connection.IsPortOpen)
                    {
                        // After a (re)open the device side is unknown again, so the started module
                        // and the unlock are reset; the short sleep paces retries when opening
                        // fails.
                        Connection.OpenPort();
                        if (!Connection.IsPortOpen)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                        StartedApp = null;
                        OnceUnlocked = false;
                    }
                    else if (UnlockRequested)
                    {
                        // A failed unlock leaves OnceUnlocked false, so the next pass tries again.
                        OnceUnlocked = UnlockRemoteConnection();
                    }
                    else if (!HasVersion)
                    {
                        // An invalid reply still stores a VersionInfo object, but HasVersion stays
                        // false, so the next pass asks again.
                        VersionInfo = GetVersion();
                    }
                    else if (!AppStarted)
                    {
                        EASerialMessage appStartResult = Connection.SendPacketForResult(new EASerialMessage((int)SerialMessage.MSG_RMT_GET_SELECTED_APP), (int)SerialMessage.MSG_RMT_SELECTED_APP);
                        if (appStartResult != null)
                        {
                            if (RequestedApp == null)
                            {
                                // With nothing requested, the module the device already runs is
                                // adopted when both its argument and app name match a catalogue
                                // entry, so AppStarted turns true without a switch.
                                ModuleDefinition runningApp = Apps.FirstOrDefault(app => appStartResult.ReadParam16(0) == app.AppArg && appStartResult.GetString(1).Equals(app.AppName));
                                if (runningApp != null)
                                {
                                    RequestedApp = runningApp;
                                    StartedApp = runningApp;
                                }
                                else
                                {
                                    // An unknown running module with nothing requested leaves no
                                    // target, so the loop stops instead of spinning until the
                                    // timeout.
                                    return;
                                }
                            }
                            else if (appStartResult.ReadParam16(0) == RequestedApp.AppArg && appStartResult.GetString(1).Equals(RequestedApp.AppName))
                            {
                                StartedApp = RequestedApp;
                                if (Connection.DebugLevel > 0)
                                {
                                    Console.WriteLine("{0} started", StartedApp.FriendlyName);
                                }
                            }
                            else
                            {
                                // The device runs another module: ask for the requested one by
                                // argument and name, mark the unlock as needed again, and wait 3 s
                                // before the next check.
                                EASerialMessage selectAppMessage = new EASerialMessage((int)SerialMessage.MSG_RMT_SET_SELECTED_APP);
                                selectAppMessage.AddInt16(RequestedApp.AppArg);
                                selectAppMessage.AddString(RequestedApp.AppName);
                                Connection.PendSendPacket(selectAppMessage);
                                OnceUnlocked = false;
                                System.Threading.Thread.Sleep(3000);
                            }
                        }
                    }
                }
                else if (!ConnectionAllowed && Connection.IsPortOpen)
                {
                    // Closing also drops the module request, so a later reconnect adopts whatever
                    // module the device is running.
                    Connection.ClosePort();
                    RequestedApp = null;
                    StartedApp = null;
                    VersionInfo = null;
                    OnceUnlocked = false;
                }
            }
        }

        /// <summary>
        /// Sends RemoteKey and counts a returned reply of the unlocked type as success; a null
        /// result counts as failure.
        /// </summary>
        private bool UnlockRemoteConnection()
        {
            EASerialMessage unlockMessage = new EASerialMessage((int)SerialMessage.MSG_REMOTE_CONTROL_UNLOCK);
            unlockMessage.AddString(RemoteKey);
            EASerialMessage unlockResult = Connection.SendPacketForResult(unlockMessage, (int)SerialMessage.MSG_REMOTE_CONTROL_UNLOCKED);
            return unlockResult != null;
        }

        /// <summary>
        /// Needs at least four values. The stored VersionInfo changes here only when the new one is
        /// valid, but the returned object can be a default or invalid one, and CheckAppState stores
        /// it regardless.
        /// </summary>
        public VersionInfo GetVersion()
        {
            VersionInfo versionInfo = new VersionInfo();
            short[] values = Connection.SimpleRequest((int)SerialMessage.MSG_RMT_GET_VERSION_INFO).ToArray();
            if (values.Length >= 4)
            {
                versionInfo = new VersionInfo(values[0], values[1], values[2], values[3]);
                if (versionInfo.Valid)
                {
                    VersionInfo = versionInfo;
                }
            }
            return versionInfo;
        }

        /// <summary>
        /// Clears StartedApp first so AppStarted is false until CheckAppState confirms the request,
        /// then returns whether that happened within the timeout.
        /// </summary>
        public bool StartApp(string friendlyName)
        {
            RequestedApp = Apps.FirstOrDefault(app => app.FriendlyName.Equals(friendlyName));
            StartedApp = null;
            CheckAppState();
            return AppStarted;
        }

        /// <summary>
        /// Request and reply codes passed to the connection; several names share a value, and
        /// ValueSettingHandler turns a setting's base code into its read and write codes.
        /// </summary>
        private enum SerialMessage
        {
            MSG_RMDISP_GET_VERSION_INFO = 0x40,
            MSG_RMDISP_VERSION_INFO = 0x41,
            MSG_RMT_GET_REMOTE_SYNC_ENABLED = 0x1011,
            MSG_RMT_SET_REMOTE_SYNC_ENABLED = 0x1051,
            MSG_RMT_REMOTE_SYNC_ENABLED = 0x1091,
            MSG_RMT_GET_VERSION_INFO = 0x1010,
            MSG_RMT_VERSION_INFO = 0x1090,
            MSG_RMT_GET_SERIAL_NUMBER = 0x1020,
            MSG_RMT_SERIAL_NUMBER = 0x10A0,
            MSG_RMT_SET_REBOOT = 0x1052,
            MSG_RMT_GET_USB_FLAGS = 0x1013,
            MSG_RMT_SET_USB_FLAGS = 0x1053,
            MSG_RMT_GET_SELECTED_APP = 0x1021,
            MSG_RMT_SET_SELECTED_APP = 0x1061,
            MSG_RMT_SELECTED_APP = 0x10A1,
            MSG_RMT_GET_ECHO = 0x101E,
            MSG_RMT_ECHO = 0x109E,
            MSG_RMT_GET_UPDATE_FLAGS = 0x101F,
            MSG_RMT_UPDATE_FLAGS = 0x109F,
            MSG_REMOTE_CONTROL_UNLOCK = 0x44,
            MSG_REMOTE_CONTROL_LOCKED = 0x45,
            MSG_REMOTE_CONTROL_UNLOCKED = 0x46,

            MSG_RMT_GET_LOGGING_TIME = 0x3021,

            MSG_RMT_GET_MEAS_DURATION = 0x3010,
            MSG_RMT_GET_BAND_TYPE = 0x3011,
            MSG_RMT_GET_ELECTRIC_UNIT = 0x3012,
            MSG_RMT_GET_SPL_DISPLAYED_WEIGHTINGS = 0x3013,
            MSG_RMT_GET_RTA_LOGGING_DISP_FREQ_WGT = 0x3003,
            MSG_RMT_GET_LOGGING_INTERVAL = 0x3014,
            MSG_RMT_GET_SELECTED_PITCH_METHOD = 0x3001,
            MSG_RMT_GET_THD_DISPLAYMODE = 0x3001,
            MSG_RMT_GET_THD_FREQ_SELECTION_MODE = 0x3002,
            MSG_RMT_GET_CUSTOM_FREQUENCY = 0x3003,
            MSG_RMT_FFT_WINDOW_TYPE = 0x3081,
            MSG_RMT_GET_FFT_SIZE = 0x3011,
            MSG_RMT_GET_RUNNING_AVERAGE_TIME = 0x300A,
            MSG_RMT_GET_WARNING_LEVEL = 0x300B,
            MSG_RMT_GET_LOGGING_MODE = 0x3015,
            MSG_RMT_GET_SCOPE_SETTINGS = 0x3001,
            MSG_RMT_SCOPE_MEASUREMENT_SETTINGS = 0x3083,
            MSG_RMT_SCOPE_CALIBRATION_REFERENCE = 0x3082,
            MSG_RMT_GET_STI_DISPLAY_SETTINGS = 0x3003,
            MSG_RMT_PHANTOM_POWER_ENABLED = 0x3082,
            MSG_RMT_LCDTIMEOUT = 0x3084,
            MSG_RMT_RECORDING_ENABLED = 0x3085,
            MSG_RMT_GET_USE_TEXTNOTES = 0x3008,
            MSG_RMT_GET_MEASURE_CONTINUOUSLY = 0x3009,
            MSG_RMT_GET_MEAS_START_DELAY = 0x300A
        }

        /// <summary>
        /// The member value is sent as is, so only these four numbers are accepted where BandType
        /// is the setting type.
        /// </summary>
        private enum BandType
        {
            OCTAVE = 1,
            THIRD = 3,
            SIXTH = 6,
            TWELFTH = 12
        }

        private enum DisplayedLEQWeighting
        {
            LAEQ = 0, LCEQ = 1, LZEQ = 2
        }

        private enum ElectricUnit
        {
            dBV = 0,
            dBU = 1,
            dBuV = 2
        }

        /// <summary>
        /// Members without explicit values are numbered from 0 in declaration order, and that
        /// number is what ValueSettingHandler sends and reads back; the same holds for the enums
        /// below.
        /// </summary>
        private enum EnvironmentalMonitoringLoggingModeValue
        {
            interval, DEN
        }

        private enum FFTWindowType
        {
            blackman, blackman_harris, blackman_nuttal, flat_top, hamming, hanning, nuttall, rectangular, triangular, welch
        }

        private enum ScopeTriggerMode
        {
            auto, rising_point, falling_point, rising_edge_small, falling_edge_small, rising_edge_large, falling_edge_large
        }

        private enum PitchDetectionMethod
        {
            peak, YIN
        }

        private enum THDDisplayMode
        {
            RMS, fundamental
        }

        private enum THDFrequencyMode
        {
            auto, octave, third, custom
        }

        private enum ScopeCalibrationReference
        {
            volt, pascal
        }

        private enum QSDisplayMode
        {
            digits, bars
        }

        private enum STICondition
        {
            raw, masked, noise, maskednoise
        }

        private enum FullSTIDisplayMode
        {
            M, TI
        }

        /// <summary>
        /// off is sent as 0 and on as 1.
        /// </summary>
        private enum OnOffValue
        {
            off, on
        }
        /// <summary>
        /// The list restricts the accepted values; anything outside it is rejected before a request
        /// is sent.
        /// </summary>
        private ValueSettingHandler<BandType> GetBandTypeHandler(List<BandType> allowedBandTypes) { return new ValueSettingHandler<BandType>(this, "bandtype", (int)SerialMessage.MSG_RMT_GET_BAND_TYPE, "number of spectral bands per octave", allowedBandTypes); }
        private ValueSettingHandler<DisplayedLEQWeighting> DisplayedLEQHandler { get => new ValueSettingHandler<DisplayedLEQWeighting>(this, "displayedLEQ", (int)SerialMessage.MSG_RMT_GET_RTA_LOGGING_DISP_FREQ_WGT, "displayed LEQ frequency weightings"); }
        /// <summary>
        /// One handler per display slot: the message carries two values, and the slot number (main
        /// 0, aux 1) selects the one this handler reads and writes, while the other is sent as -1.
        /// </summary>
        private ValueSettingHandler<VALUE> getDisplayedLevelHandler<VALUE>(DisplayedSPLType displayedSPLType) { return new ValueSettingHandler<VALUE>(this, "displayed level " + displayedSPLType.ToString(), (int)SerialMessage.MSG_RMT_GET_SPL_DISPLAYED_WEIGHTINGS, "displayed " + displayedSPLType.ToString() + " level weightings") { PacketArgumentCount = 2, PacketArgumentIndex = (UInt16)displayedSPLType }; }


        /// <summary>
        /// Maps a band position to a frequency from one decade of values in bandStartEven. The
        /// position is converted to a table slot, and every wrap of the table multiplies the result
        /// by ten. Only the band counts in the switch are handled; any other gives 0.
        /// </summary>
        internal static float GetISOFrequency(int index, int bandCount)
        {
            int bandIndex;
            int bandOffset;

            // Indexed modulo its length; entries beyond one decade are reached by the power of ten
            // in the final step, not by more entries.
            float[] bandStartEven = new float[]{
            224,
            230,
            237,
            244,
            250,
            259,
            266,
            274,
            282,
            290,
            299,
            307,
            315,
            325,
            335,
            345,
            355,
            365,
            376,
            387,
            400,
            410,
            422,
            434,
            447,
            460,
            473,
            487,
            500,
            520,
            530,
            550,
            560,
            580,
            600,
            610,
            630,
            650,
            670,
            690,
            710,
            730,
            750,
            770,
            800,
            820,
            840,
            870,
            890,
            920,
            940,
            970,
            1000,
            1030,
            1060,
            1090,
            1120,
            1150,
            1190,
            1220,
            1250,
            1300,
            1330,
            1370,
            1410,
            1450,
            1500,
            1540,
            1600,
            1630,
            1680,
            1730,
            1780,
            1830,
            1880,
            1940,
            2000,
            2050,
            2110,
            2180
            
        };

            switch (bandCount)
            {
                case 10:
                    bandIndex = 1;
                    bandOffset = 0;
                    break;
                case 30:
                    bandIndex = 3;
                    bandOffset = 0;
                    break;
                case 31:
                    bandIndex = 3;
                    // 31 bands start one band lower than 30, so index 0 lands on the slot of 30
                    // bands' index -1.
                    bandOffset = -1;
                    break;
                case 60:
                    bandIndex = 6;
                    bandOffset = 0;
                    break;
                case 120:
                    bandIndex = 12;
                    bandOffset = 0;
                    break;
                default:
                    return 0;
            }

            // Integer arithmetic before the conversion to double: each band moves 24 / bandIndex
            // slots. E.g. index 0 with 10 bands gives (0 * 24 + 12) / 1 = 12; with 31 bands it is
            // (-24 + 12) / 3 = -4.
            double offBandIndex = ((index + bandOffset) * 24 + 12) / (bandIndex);
            // Splits the slot into a decade and a position: 12 gives decade 0 and position 12; -4
            // gives decade -1 and position -4 plus the table length.
            int baseDIndex = (int)Math.Floor(offBandIndex / bandStartEven.Length);
            int baseIndex = (int)(offBandIndex - (baseDIndex * bandStartEven.Length));

            // Scales the entry by 10^(decade - 1), so decade 0 gives one tenth of the entry and
            // decade -1 one hundredth.
            float coefficient = (float)(bandStartEven[baseIndex] * Math.Pow(10, (baseDIndex-1)));

            return coefficient;
        }
        
        /// <summary>
        /// Values of 1000 and above are shown in kHz. When the first decimal rounds to 0 the value
        /// prints as a whole number, e.g. 1000 gives "1kHz", otherwise with one decimal, e.g. 31.5
        /// gives "31.5Hz".
        /// </summary>
        internal static string GetISOFrequencyName(int index, int bandCount)
        {
            float coefficient = GetISOFrequency( index, bandCount);

            String endUnit = "Hz";
            if (coefficient >= 1000)
            {
                endUnit = "kHz";
                coefficient /= 1000;
            }

            String valueToString = (Math.Round(coefficient * 10.0) % 10) == 0 ? String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", (int)coefficient, endUnit) : String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}{1}", coefficient, endUnit);
            return valueToString;
        }

        /// <summary>
        /// Each read returns a new MeasurementApp, so every module gets its own instance whose
        /// SelectedModule its ModuleDefinition can set.
        /// </summary>
        private IModuleFeature MeasurementAppHander { get => new MeasurementApp(); }

        /// <summary>
        /// Like the other handler properties here, this builds a new instance on each read, so no
        /// two modules share a feature object.
        /// </summary>
        private ValueSettingHandler<Int16> MeasuringTimeHandler { get => new ValueSettingHandler<short>(this, "measuringtime", (int)SerialMessage.MSG_RMT_GET_MEAS_DURATION, "measuring time"); }

        private ValueSettingHandler<OneDecimalValue> LoggingIntervalHandler { get => new ValueSettingHandler<OneDecimalValue>(this, "interval", (int)SerialMessage.MSG_RMT_GET_LOGGING_INTERVAL, "current averaging interval"); }

        private ValueSettingHandler<BandType> BandTypeHandlerBig { get => GetBandTypeHandler(new List<BandType>() { BandType.OCTAVE, BandType.THIRD, BandType.SIXTH, BandType.TWELFTH }); }
        private ValueSettingHandler<BandType> BandTypeHandlerSmall { get => GetBandTypeHandler(new List<BandType>() { BandType.OCTAVE, BandType.THIRD }); }
        private ValueSettingHandler<ElectricUnit> ElectricUnitHander { get => new ValueSettingHandler<ElectricUnit>(this, "unit", (int)SerialMessage.MSG_RMT_GET_ELECTRIC_UNIT, "electric unit"); }


        /// <summary>
        /// The STI display settings share one four-value message; each handler owns one index, and
        /// setting one sends -1 in the other three slots.
        /// </summary>
        private ValueSettingHandler<OnOffValue> DisplaySTILabel { get => new ValueSettingHandler<OnOffValue>(this, "sti label", (int)SerialMessage.MSG_RMT_GET_STI_DISPLAY_SETTINGS, "displayed sti qualification label") { PacketArgumentIndex = 0, PacketArgumentCount = 4 }; }
        private ValueSettingHandler<QSDisplayMode> DisplaySTIModeQS { get => new ValueSettingHandler<QSDisplayMode>(this, "displayed sti", (int)SerialMessage.MSG_RMT_GET_STI_DISPLAY_SETTINGS, "displayed sti mode") { PacketArgumentIndex = 1, PacketArgumentCount = 4 }; }
        private ValueSettingHandler<FullSTIDisplayMode> DisplayFullSTIMatrix { get => new ValueSettingHandler<FullSTIDisplayMode>(this, "displayed matrix", (int)SerialMessage.MSG_RMT_GET_STI_DISPLAY_SETTINGS, "displayed matrix values") { PacketArgumentIndex = 1, PacketArgumentCount = 4 }; }
        private ValueSettingHandler<STICondition> DisplaySTICondition { get => new ValueSettingHandler<STICondition>(this, "sti condition", (int)SerialMessage.MSG_RMT_GET_STI_DISPLAY_SETTINGS, "displayed sti value condition") { PacketArgumentIndex = 2, PacketArgumentCount = 4 }; }

        private ValueSettingHandler<FFTWindowType> FFTWindowTypeHandler { get => new ValueSettingHandler<FFTWindowType>(this, "window type", (int)SerialMessage.MSG_RMT_FFT_WINDOW_TYPE, "FFT window type"); }

        /// <summary>
        /// Shares its code with the band type; the device reads it as FFT size in the FFT modules.
        /// </summary>
        private ValueSettingHandler<FFTWindowSizeValue> FFTWindowSizeHandler { get => new ValueSettingHandler<FFTWindowSizeValue>(this, "window size", (int)SerialMessage.MSG_RMT_GET_FFT_SIZE, "FFT window size", FFTWindowSizeValue.ValidValues); }

        private ValueSettingHandler<Int16> LEQRunningAverageTime { get => new ValueSettingHandler<Int16>(this, "running average time", (int)SerialMessage.MSG_RMT_GET_RUNNING_AVERAGE_TIME, "running average time in minutes"); }

        private ValueSettingHandler<DBLevel> LEQWarningLevel { get => new ValueSettingHandler<DBLevel>(this, "warning level", (int)SerialMessage.MSG_RMT_GET_WARNING_LEVEL, "warning level in dB"); }

        private ValueSettingHandler<EnvironmentalMonitoringLoggingModeValue> EnvironmentalMonitoringLoggingModeHandler { get => new ValueSettingHandler<EnvironmentalMonitoringLoggingModeValue>(this, "logging mode", (int)SerialMessage.MSG_RMT_GET_LOGGING_MODE, "logging mode"); }

        /// <summary>
        /// The scope measurement settings share one three-value message, split by
        /// PacketArgumentIndex the same way.
        /// </summary>
        private ValueSettingHandler<OnOffValue> ScopeLinearInterpolationHandler { get => new ValueSettingHandler<OnOffValue>(this, "linear interpolation", (int)SerialMessage.MSG_RMT_SCOPE_MEASUREMENT_SETTINGS, "linear interpolation mode") { PacketArgumentIndex = 0, PacketArgumentCount = 3 }; }
        private ValueSettingHandler<OnOffValue> ScopeAntiAliasingHandler { get => new ValueSettingHandler<OnOffValue>(this, "anti aliasing", (int)SerialMessage.MSG_RMT_SCOPE_MEASUREMENT_SETTINGS, "anti aliasing mode") { PacketArgumentIndex = 1, PacketArgumentCount = 3 }; }
        private ValueSettingHandler<OnOffValue> ScopeFrameAveragingHandler { get => new ValueSettingHandler<OnOffValue>(this, "frame averaging", (int)SerialMessage.MSG_RMT_SCOPE_MEASUREMENT_SETTINGS, "frame averaging mode") { PacketArgumentIndex = 2, PacketArgumentCount = 3 }; }
        private ValueSettingHandler<ScopeCalibrationReference> ScopeCalibrationReferenceHandler { get => new ValueSettingHandler<ScopeCalibrationReference>(this, "calibration reference", (int)SerialMessage.MSG_RMT_SCOPE_CALIBRATION_REFERENCE, "calibration reference"); }
        private ValueSettingHandler<ScopeTriggerMode> ScopeTriggerModeHandler { get => new ValueSettingHandler<ScopeTriggerMode>(this, "trigger mode", (int)SerialMessage.MSG_RMT_GET_SCOPE_SETTINGS, "trigger mode, direction and edge size") { PacketArgumentIndex = 2, PacketArgumentCount = 3 }; }

        private ValueSettingHandler<PitchDetectionMethod> PitchMethod { get => new ValueSettingHandler<PitchDetectionMethod>(this, "pitch method", (int)SerialMessage.MSG_RMT_GET_SELECTED_PITCH_METHOD, "selected pitch detecion method"); }

        private ValueSettingHandler<THDDisplayMode> DisplayedTHD { get => new ValueSettingHandler<THDDisplayMode>(this, "displayed THD", (int)SerialMessage.MSG_RMT_GET_THD_DISPLAYMODE, "displayed THD definition"); }
        private ValueSettingHandler<THDFrequencyMode> THDFreqMode { get => new ValueSettingHandler<THDFrequencyMode>(this, "frequency mode", (int)SerialMessage.MSG_RMT_GET_THD_FREQ_SELECTION_MODE, "frequency selection mode"); }
        private ValueSettingHandler<Int16> THDFrequency { get => new ValueSettingHandler<short>(this, "custom frequency", (int)SerialMessage.MSG_RMT_GET_CUSTOM_FREQUENCY, "custom fixed frequency"); }

        private ValueSettingHandler<OnOffValue> SystemSettingsPhantomPower { get => new ValueSettingHandler<OnOffValue>(this, "phantom", (int)SerialMessage.MSG_RMT_PHANTOM_POWER_ENABLED, "48V phantom power"); }
        private ValueSettingHandler<OnOffValue> SystemSettingsRecording { get => new ValueSettingHandler<OnOffValue>(this, "recording", (int)SerialMessage.MSG_RMT_RECORDING_ENABLED, "audio recording"); }
        private ValueSettingHandler<OnOffValue> SystemSettingsPromptNotes { get => new ValueSettingHandler<OnOffValue>(this, "prompt notes", (int)SerialMessage.MSG_RMT_GET_USE_TEXTNOTES, "prompt for text notes"); }
        private ValueSettingHandler<OnOffValue> SystemSettingsMeasureContinuously { get => new ValueSettingHandler<OnOffValue>(this, "measure continuously", (int)SerialMessage.MSG_RMT_GET_MEASURE_CONTINUOUSLY, "measure continuously"); }

        private ValueSettingHandler<Int16> SystemSettingsTimeoutLCD { get => new ValueSettingHandler<short>(this, "timeout lcd", (int)SerialMessage.MSG_RMT_LCDTIMEOUT, "LCD screen turn off time"); }
        private ValueSettingHandler<Int16> SystemSettingsStartDelay { get => new ValueSettingHandler<short>(this, "start delay", (int)SerialMessage.MSG_RMT_GET_MEAS_START_DELAY, "start delay"); }

        /// <summary>
        /// Built anew on every read. Each entry gives the friendly name users type, then the app
        /// name and argument that CheckAppState matches against the device's selected-app reply,
        /// then space-separated tags that Apps filters by, then the features. The same app name can
        /// appear with different arguments, so both must match.
        /// </summary>
        private List<ModuleDefinition> AllApps
        {
            get => new List<ModuleDefinition>()
            {
                new ModuleDefinition(this, "STIPAPro", "SP1", 0, "intelligibility", new List<IModuleFeature>() { MeasurementAppHander, new STIFeature(), new STISpectrum(), DisplaySTILabel, DisplaySTICondition }),
                new ModuleDefinition(this, "QUICKSTIPA", "SP1", 1, "intelligibility", new List<IModuleFeature>() { MeasurementAppHander, new STIFeature(), new STISpectrum(), DisplaySTIModeQS, DisplaySTILabel }),
                new ModuleDefinition(this, "FullSTI", "FS1", 0, "intelligibility", new List<IModuleFeature>() { MeasurementAppHander, new STIFeature(), new STISpectrum(), DisplayFullSTIMatrix, DisplaySTICondition }),
                new ModuleDefinition(this, "STIAveraging", "SP1", 2, "intelligibility", new List<IModuleFeature>() { MeasurementAppHander, new STIFeature(), new STISpectrum(), DisplaySTICondition }),
                new ModuleDefinition(this, "Speechlevel", "SLM1", 0, "intelligibility", new List<IModuleFeature>() { MeasurementAppHander, new SpeechLevelFeature(), MeasuringTimeHandler }),
                new ModuleDefinition(this, "SPL", "SPL1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, new SPLFeature(), MeasuringTimeHandler, getDisplayedLevelHandler<DisplayedWeightingTypeSPL>(DisplayedSPLType.main), getDisplayedLevelHandler<DisplayedWeightingTypeSPL>(DisplayedSPLType.aux) }),
                new ModuleDefinition(this, "RTA", "RTA1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, new SPLFeature(), new RTAFeature(), MeasuringTimeHandler, BandTypeHandlerBig, getDisplayedLevelHandler<DisplayedWeightingTypeRTA>(DisplayedSPLType.main), getDisplayedLevelHandler<DisplayedWeightingTypeRTA>(DisplayedSPLType.aux) }),
                new ModuleDefinition(this, "FFT", "FFT1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, MeasuringTimeHandler, FFTWindowTypeHandler, FFTWindowSizeHandler }),
                new ModuleDefinition(this, "Percentiles", "LN1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, new SPLFeature(), new PercentilesFeature(), MeasuringTimeHandler, getDisplayedLevelHandler<DisplayedWeightingTypePercentiles>(DisplayedSPLType.main), getDisplayedLevelHandler<DisplayedWeightingTypePercentiles>(DisplayedSPLType.aux) }),
                new ModuleDefinition(this, "LAEQ", "LOG1", 0, "no_ix", new List<IModuleFeature>() { new MeasurementApp() { IsLoggingApp = true, LoggingAppUpdateFlags = 0x90000 }, new LEQLoggingLevelsFeature(), new LEQLoggingQualificationStatusFeature(), new LoggingTimeHandler(), DisplayedLEQHandler, LEQRunningAverageTime, LoggingIntervalHandler, LEQWarningLevel }),
                new ModuleDefinition(this, "DIN-15905-5", "DSL1", 0, "no_ix", new List<IModuleFeature>() { new MeasurementApp() { IsLoggingApp = true, LoggingAppUpdateFlags = 0x90000 }, new DIN15905LoggingLevelsFeature(), new DIN15905QualificationStatusFeature() }),
                new ModuleDefinition(this, "RTALogging", "RAL1", 0, "no_ix", new List<IModuleFeature>() { new MeasurementApp() { IsLoggingApp = true, LoggingAppUpdateFlags = 0x10000 }, new SPLFeature(), new RTALoggingFeature(), new LoggingTimeHandler(), new LoggingTimeFeature(), DisplayedLEQHandler, LoggingIntervalHandler }),
                new ModuleDefinition(this, "EnvironmentAndSafety", "ENS1", 1, "no_ix", new List<IModuleFeature>() { new MeasurementApp() { IsLoggingApp = true, LoggingAppUpdateFlags = 0x20000 }, new SPLFeature(), new PercentilesFeature(), new RTALoggingFeature(), new LoggingTimeFeature(), new LoggingTimeHandler(), LoggingIntervalHandler, BandTypeHandlerSmall, DisplayedLEQHandler, getDisplayedLevelHandler<DisplayedWeightingTypePercentiles>(DisplayedSPLType.main), getDisplayedLevelHandler<DisplayedWeightingTypePercentiles>(DisplayedSPLType.aux) }),
                new ModuleDefinition(this, "EnvironmentalMonitoring", "EM1", 1, "AM100", new List<IModuleFeature>() { new MeasurementApp() { IsLoggingApp = true, LoggingAppUpdateFlags = 0x20000 }, new SPLFeature(), new PercentilesFeature(), new LoggingTimeHandler(), new LoggingTimeFeature(), LoggingIntervalHandler, getDisplayedLevelHandler<DisplayedWeightingTypePercentiles>(DisplayedSPLType.main), getDisplayedLevelHandler<DisplayedWeightingTypePercentiles>(DisplayedSPLType.aux), EnvironmentalMonitoringLoggingModeHandler }),
                new ModuleDefinition(this, "RT60", "RT1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, BandTypeHandlerSmall }),
                new ModuleDefinition(this, "NoiseCurves", "NC1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, new NoiseCurvesFeature(), new RTAFeature(), MeasuringTimeHandler }),
                new ModuleDefinition(this, "Oscilloscope", "SC1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, MeasuringTimeHandler, ScopeTriggerModeHandler, ScopeLinearInterpolationHandler, ScopeAntiAliasingHandler, ScopeFrameAveragingHandler, ScopeCalibrationReferenceHandler }),
                new ModuleDefinition(this, "Polarity", "POL1", 0, "", new List<IModuleFeature>() { MeasurementAppHander }),
                new ModuleDefinition(this, "ElectricInRTA", "RTA1", 1, "", new List<IModuleFeature>() { MeasurementAppHander, new SPLFeature(), new RTAFeature(), MeasuringTimeHandler, BandTypeHandlerBig, getDisplayedLevelHandler<DisplayedWeightingTypeRTA>(DisplayedSPLType.main), getDisplayedLevelHandler<DisplayedWeightingTypeRTA>(DisplayedSPLType.aux), ElectricUnitHander }),
                new ModuleDefinition(this, "ElectricInFFT", "FFT1", 1, "", new List<IModuleFeature>() { MeasurementAppHander, MeasuringTimeHandler, FFTWindowTypeHandler, FFTWindowSizeHandler, ElectricUnitHander }),
                new ModuleDefinition(this, "ACVolts", "MM1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, new ACVoltsFeature(), MeasuringTimeHandler }),
                new ModuleDefinition(this, "FrequencyMeasurement", "FM1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, new FrequencyFeature(), MeasuringTimeHandler, PitchMethod }),
                new ModuleDefinition(this, "TotalHarmonicDistorsion", "THD1", 0, "", new List<IModuleFeature>() { MeasurementAppHander, new THDNFrequencyFeature(), new THDNFeature(), MeasuringTimeHandler, DisplayedTHD, THDFreqMode, THDFrequency }),
                new ModuleDefinition(this, "Calibration", "CAL1", 0, "", new List<IModuleFeature>() { MeasurementAppHander }),
                new ModuleDefinition(this, "SystemSettings", "SET1", 0, "", new List<IModuleFeature>() { SystemSettingsPhantomPower, SystemSettingsRecording, SystemSettingsPromptNotes, SystemSettingsMeasureContinuously, SystemSettingsTimeoutLCD, SystemSettingsStartDelay }),
                new ModuleDefinition(this, "Status", "STAT1", 0, "", new List<IModuleFeature>()),
                new ModuleDefinition(this, "NetworkSettings", "NET1", 0, "AM100", new List<IModuleFeature>()),
                new ModuleDefinition(this, "USBAudio", "USC1", 0, "", new List<IModuleFeature>()),
                new ModuleDefinition(this, "Backup", "BAK1", 0, "AM100", new List<IModuleFeature>()),
                new ModuleDefinition(this, "TalkBox", "BTB1", 0, "AM100 talkbox", new List<IModuleFeature>() { new TalkBoxHandler() })
            };
        }

        public IEnumerable<ModuleDefinition> Apps
        {
            get
            {
                // A fresh catalogue each time, so RequestedApp and StartedApp are compared by
                // FriendlyName, not by reference.
                IEnumerable<ModuleDefinition> apps = AllApps;
                // Until a valid version is known no module is offered, which also empties "list
                // modules" and makes "goto" report unknown names.
                if (!HasVersion)
                {
                    return Array.Empty<ModuleDefinition>();
                }
                // The measurement-only setting keeps just the modules whose MeasurementApp has
                // result features.
                if (CurrentAppSettings.MeasurementAppsOnly)
                {
                    apps = apps.Where(app => app.HasMeasurementResults);
                }
                // The filters below drop modules by tag depending on the OEM name or number the
                // device reported.
                if (VersionInfo.OEMName.Equals("SM30"))
                {
                    apps = apps.Where(app => !app.Tags.Contains("intelligibility"));
                }
                if (VersionInfo.OEM < 100)
                {
                    apps = apps.Where(app => !app.Tags.Contains("AM100"));
                }
                // The module tagged talkbox is kept only for the one OEM name checked here.
                if (!VersionInfo.OEMName.Equals("BTB115"))
                {
                    apps = apps.Where(app => !app.Tags.Contains("talkbox"));
                }
                if (VersionInfo.OEMName.Equals("i5") || VersionInfo.OEMName.Equals("i9") || VersionInfo.OEMName.Equals("i10"))
                {
                    apps = apps.Where(app => !app.Tags.Contains("no_ix"));
                }
                return apps;
            }
        }

        /// <summary>
        /// Set by StartApp or adopted in CheckAppState; StartedApp gets the same object only once
        /// the device confirms it, and both are cleared when the port is closed.
        /// </summary>
        public ModuleDefinition RequestedApp { get; private set; }

        public ModuleDefinition StartedApp { get; private set; }

        public VersionInfo VersionInfo { get; internal set; }

        /// <summary>
        /// A stored VersionInfo that is not Valid counts as no version.
        /// </summary>
        public bool HasVersion { get => VersionInfo != null && VersionInfo.Valid; }

        public string RemoteKey { get; private set; }

        public bool IsConnected { get => Connection.IsPortOpen; }

        /// <summary>
        /// Exact, case-sensitive match against the filtered Apps, so it is false while no valid
        /// version is known.
        /// </summary>
        public bool HasApp(string friendlyName)
        {
            return Apps.Any(app => app.FriendlyName.Equals(friendlyName));
        }
    }
}
