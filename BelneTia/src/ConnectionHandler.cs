/*
 * Keeps the list of connected devices and provides the console commands for listing, connecting,
 * selecting and removing them, plus two debug switches stored in AppSettings. The Commands getter
 * rebuilds its list on each read. Fixed commands come first, then the active-device commands while
 * any device is connected, then the device commands of every connection in broadcast mode or of
 * the active device otherwise. Both connect commands build a SolreLin over a serial or network
 * port and pass it to CommonConnectHandler, which keeps it only if the port is open and the new
 * AppHandler has a version. Setting Running to false terminates the connections, and exit and
 * Terminate both go through it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Net;

using BelneTia.Commands;
using BelneTia.RemoteControl;
namespace BelneTia
{
    /// <summary>
    /// Settings passed to every AppHandler created in CommonConnectHandler; only code in this
    /// assembly can change them, through the debug commands below.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Set to true by the measurement modules only command; no command here sets it back to
        /// false.
        /// </summary>
        public bool MeasurementAppsOnly { get; internal set; } = false;
        /// <summary>
        /// Stays -1 until the set measurement time limit command stores a parsed integer; any
        /// integer the parse accepts is stored, zero and negatives included.
        /// </summary>
        public int MeasurementTimeLimit { get; internal set; } = -1;
    }
    class ConnectionHandler: ICommands
    {
        /// <summary>
        /// Connections in the order they were added; only CommonConnectHandler adds to it, and only
        /// RemoveCallback and the Running setter take entries away.
        /// </summary>
        List<AppHandler> connections = new List<AppHandler>();
        /// <summary>
        /// Backing field of ActiveDevice; it can still point at a removed connection until the
        /// getter or RemoveCallback replaces it.
        /// </summary>
        AppHandler _activeDevice = null;
        /// <summary>
        /// Number for the next dev name; it grows only after a successful connect, so a failed
        /// attempt uses no number, and numbers are not reused after removal, so removing dev1 and
        /// connecting again gives dev2.
        /// </summary>
        int deviceIndex = 1;

        /// <summary>
        /// Public field behind Running; writing it directly skips the termination of connections
        /// done in the Running setter.
        /// </summary>
        public bool _running = true;

        /// <summary>
        /// One instance for the handler's lifetime, handed to each new AppHandler so the debug
        /// commands reach devices already connected.
        /// </summary>
        public AppSettings CurrentAppSettings { get; private set; } = new AppSettings();
        public ConnectionHandler(CommandSettings commandSettings)
        {
            CurrentCommandSettings = commandSettings;
        }

        /// <summary>
        /// The getter repairs a stale selection: if the stored device is no longer listed it falls
        /// back to the first connection, or null when the list is empty. The setter ignores any
        /// value not in the list, so an unknown or null device never becomes active.
        /// </summary>
        AppHandler ActiveDevice
        {
            get
            {
                _activeDevice = connections.Contains(_activeDevice) ? _activeDevice: connections.FirstOrDefault();
                return _activeDevice;

            }
            set
            {
                if (connections.Contains(value))
                    _activeDevice = value;
            }
        }
        public IEnumerable<CommandDefinition> Commands
        {
            get
            {
                // A fresh list is built on every read, so the offered commands follow the current
                // connections and the broadcast setting.
                IEnumerable<CommandDefinition> commands = new List<CommandDefinition>()
                {
                    new CommandDefinition("list devices", ListDevicesCallback)
                    {
                        Hint="lists connected devices",
                        ReturnValue=new CommandParameter( CommandParameter.ParameterType.LIST, "devices"),
                        MaxArguments=0
                    },
                    new CommandDefinition("connect com", ConnectSerialCallback)
                    {
                        Hint="connect new device through serial port",
                        RequiredArguments=new List<CommandParameter>
                        {
                             new CommandParameter( CommandParameter.ParameterType.TEXT, "port_name") { Description="the name of the serial port of the device to connect to"}
                        },
                        OptionalArguments=new List<CommandParameter>
                        {
                           new CommandParameter( CommandParameter.ParameterType.TEXT, "remote_key") { Description="the password to enable network connection to the device"}
                        },
                        MinArguments = 1,
                        MaxArguments = 2
                    },
                    new CommandDefinition("connect network", ConnectNetworkCallback)
                    {
                        Hint="connect new device through network connection",
                        RequiredArguments=new List<CommandParameter>
                        {
                           new CommandParameter( CommandParameter.ParameterType.TEXT, "host_name") { Description="the ip address of the host device to connect to"}
                        },
                        OptionalArguments=new List<CommandParameter>
                        {
                           new CommandParameter( CommandParameter.ParameterType.TEXT, "remote_key") { Description="the password to enable network connection to the device"}
                        },
                        MinArguments=1,
                        MaxArguments=2
                    },
                    new CommandDefinition("check connection", CheckConnectionCallback)
                    {
                        Hint="checks connection to the selected device",
                        ReturnValue=new CommandParameter(CommandParameter.ParameterType.TEXT, "connection_status"){ Description="The connected device, in case it is connected"},
                        MaxArguments=0
                    },
                    new CommandDefinition("remove", RemoveCallback)
                    {
                        Hint="disconnects and removes a specific device from list",
                        RequiredArguments=new List<CommandParameter>
                        {
                           new CommandParameter( CommandParameter.ParameterType.TEXT, "device_name") { Description="the name of the device to remove"}
                        },
                        MinArguments=1
                    },
                    new CommandDefinition("measurement modules only", MeasurementModulesOnlyCallback)
                    {
                         Hint="only allow measurement apps", MaxArguments=0, IsDebugCommand=true
                    },
                    new CommandDefinition("set measurement time limit", SetMeasurementTimeLimitCallback)
                    {
                         Hint="set maximum measurement duration for waiting",MinArguments=1,MaxArguments=1, IsDebugCommand=true
                    },
                    new CommandDefinition("exit", ExitCallback)
                    {
                        Hint="exit command console", MaxArguments=0
                    }
                };

                // The get and set active device commands exist only while at least one device is
                // connected.
                if (connections.Count > 0)
                {
                    IEnumerable<CommandDefinition> device_commands = new List<CommandDefinition>()
                    {
                        new CommandDefinition("get active device", getActiveDeviceCallback)
                        {
                            Hint="show currently active device",
                            ReturnValue=new CommandParameter( CommandParameter.ParameterType.TEXT, "device") { Description="The name of the currently active device"},
                            MaxArguments=0
                        },
                          new CommandDefinition("set active device", setActiveDeviceCallback)
                          {
                            Hint="select currently active device",
                            RequiredArguments=new List<CommandParameter>
                            {
                               new CommandParameter( CommandParameter.ParameterType.TEXT, "device") { Description="the name of the device that should become the active device"}
                            },
                            MinArguments=1,
                            MaxArguments=1
                        },
                    };
                    commands = commands.Concat(device_commands);
                }

                // Broadcast mode appends the commands of every connection, one connection after
                // another; otherwise only the active device's commands are added.
                if (CurrentCommandSettings.BroadcastMode)
                    commands = commands.Concat(connections.SelectMany(connection => connection.Commands));
                else
                {
                    // Read once into a local because each read of the getter may rewrite
                    // _activeDevice.
                    AppHandler activeDevice = ActiveDevice;
                    if (activeDevice != null)
                        commands = commands.Concat(activeDevice.Commands);
                }
                return commands;
            }
        }

        /// <summary>
        /// Only the first argument is used; a missing one gives null, which TryParse rejects. For
        /// example "30" stores 30, while "abc" returns INVALID_ARGUMENTS and leaves the limit
        /// unchanged.
        /// </summary>
        CommandResult SetMeasurementTimeLimitCallback(IEnumerable<string> args)
        {

            String arg = args.FirstOrDefault();

            if (Int32.TryParse(arg, out int i))
            {
                CurrentAppSettings.MeasurementTimeLimit = i;
                return new CommandResult(true);
            }
            return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);

        }

        /// <summary>
        /// The arguments are ignored; the switch stays on for the rest of the session.
        /// </summary>
        CommandResult MeasurementModulesOnlyCallback(IEnumerable<string> args)
        {
            CurrentAppSettings.MeasurementAppsOnly = true;
            return new CommandResult(true);
        }

        /// <summary>
        /// Broadcast mode reports the status of every connection, otherwise only the active device;
        /// with no connections both branches fall through to the fixed text.
        /// </summary>
        CommandResult CheckConnectionCallback(IEnumerable<string> args)
        {
            if (CurrentCommandSettings.BroadcastMode && connections.Any() )
                return new CommandResult(connections.Select(connection => connection.ConnectionStatusText));

            if(CurrentCommandSettings.BroadcastMode == false && ActiveDevice != null)
                return new CommandResult(ActiveDevice.ConnectionStatusText);

            return new CommandResult("No connected deviced yet");
        }


        /// <summary>
        /// Compares whole names with case-sensitive Equals, so "Dev1" does not select "dev1"; an
        /// unknown or missing name returns INVALID_ARGUMENTS and leaves the selection unchanged.
        /// </summary>
        CommandResult setActiveDeviceCallback(IEnumerable<string> args)
        {
            string devName = args.FirstOrDefault();

            AppHandler newActive = connections.FirstOrDefault(connection => connection.Name.Equals(devName));

            if (newActive != null)
            {
                ActiveDevice = newActive;
                return new CommandResult(true);
            }

            return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);

        }

        /// <summary>
        /// Reports the active device with its connection, or the text none when nothing is
        /// connected.
        /// </summary>
        CommandResult getActiveDeviceCallback(IEnumerable<string> args)
        {
            AppHandler activeApp = ActiveDevice;

            if (activeApp != null)
                return new CommandResult(activeApp.NameWithConnection);

            return new CommandResult("none");
        }

        /// <summary>
        /// Returns NO_DATA with a message when the list is empty, otherwise one line per device
        /// built by getDeviceListEntry.
        /// </summary>
        CommandResult ListDevicesCallback(IEnumerable<string> args)
        {
            if (connections == null || !connections.Any())
                return new CommandResult(CommandResult.CommandResultStatus.NO_DATA, "No devices connected yet");

            return new CommandResult(connections.Select(connection => getDeviceListEntry(connection)));
        }

        /// <summary>
        /// Each device with a matching name is terminated and dropped only if its port reports
        /// closed afterwards; a device whose port stays open stays listed and makes the result
        /// false.
        /// </summary>
        CommandResult RemoveCallback(IEnumerable<string> args)
        {
            string devName = args.FirstOrDefault();

            if (devName == null)
                return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);


            // Matching is by the whole name, as for set active device, so "dev10" leaves "dev1".
            List<AppHandler> devs = connections.Where(connection => devName.Equals(connection.Name)).ToList();
            // Starts true only when something matched, so an unknown name returns false.
            bool removed = devs.Count > 0;
            foreach (var d in devs)
            {
                d.Terminate();
                if (!d.Connection.IsPortOpen)
                     connections.Remove(d);
                else
                    removed = false;
            }

            // When the active device was removed, selection moves to the first remaining
            // connection, or to null.
            if (!connections.Contains(_activeDevice))
            {
                    _activeDevice = connections.FirstOrDefault();
            }

            return new CommandResult(removed);
        }

        /// <summary>
        /// Appends the version's terminal output after a space only when the device has a version.
        /// </summary>
        string getDeviceListEntry(AppHandler appHander)
        {
            return appHander.NameWithConnection + (appHander.HasVersion ? " " + appHander.VersionInfo.TerminalOuput : "");
        }

        /// <summary>
        /// Gives the new device the next dev name and keeps it only when the port is open and the
        /// AppHandler has a version, then makes it active. In every other case the port is closed,
        /// false is returned and deviceIndex stays unchanged.
        /// </summary>
        CommandResult CommonConnectHandler(SolreLin connection, string RemoteKey)
        {
            if (connection.IsPortOpen)
            {
                AppHandler newConnection = new AppHandler(connection, CurrentCommandSettings, CurrentAppSettings, "dev" + deviceIndex, RemoteKey);

                if (newConnection.HasVersion)
                {
                    connections.Add(newConnection);
                    ActiveDevice = newConnection;
                    deviceIndex++;
                    return new CommandResult("connected " + getDeviceListEntry(newConnection));
                }
            }

            connection.ClosePort();
            return new CommandResult(false);
        }

        /// <summary>
        /// Parses the first argument as an IP endpoint; a missing argument or any parse exception
        /// returns INVALID_ARGUMENTS. Text without a port parses with port 0, which is replaced by
        /// 23. The optional second argument is passed on as the remote key.
        /// </summary>
        CommandResult ConnectNetworkCallback(IEnumerable<String> args)
        {
            String connectArg = args.FirstOrDefault();

            IPEndPoint endPoint = null;

            if (connectArg != null)
            {
                try
                {
                    endPoint = IPEndPoint.Parse(connectArg);
                }
                catch
                {
                    endPoint = null;
                }
            }
            if (endPoint == null)
                return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);

            if (endPoint.Port == 0)
                endPoint.Port = 23;

            SolreLin newConnection = new SolreLin(new NetworkPortWrapper(endPoint.Address.ToString(), endPoint.Port), true);

            return CommonConnectHandler(newConnection, args.Skip(1).FirstOrDefault());
        }

        /// <summary>
        /// Refuses a port name that equals, case-sensitively, the Connection.Name of a listed
        /// device; otherwise it wraps the named serial port in a new SolreLin and passes the
        /// optional second argument on as the remote key.
        /// </summary>
        CommandResult ConnectSerialCallback(IEnumerable<String> args)
        {
            String portName = args.FirstOrDefault();


            if (portName == null)
                return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);

            // Devices without a Connection object are skipped before names are compared.
            AppHandler alreadyConnected = connections.Where(connection => connection.Connection != null).FirstOrDefault(connection => connection.Connection.Name.Equals(portName));

            if (alreadyConnected != null)
                return new CommandResult("Aleady connected at " + portName + ": " + alreadyConnected.Name);



            SolreLin newConnection = new SolreLin(new COMPortWrapper(portName), true);

            return CommonConnectHandler(newConnection, args.Skip(1).FirstOrDefault());
        }

        /// <summary>
        /// Going from true to false swaps in an empty list before terminating the old connections,
        /// so commands read during termination see no devices. Setting false again, or setting
        /// true, terminates nothing.
        /// </summary>
        public bool Running
        {
            get
            {
                
                return _running;
            }

            set
            {
                if (_running && !value)
                {
                    var connectionsBackup = connections;
                    connections = new List<AppHandler>();
                    connectionsBackup.ForEach(connection => connection.Terminate());
                }
                _running = value;

            }

        }

        public CommandSettings CurrentCommandSettings { get; private set; }

        /// <summary>
        /// Only clears Running, which ends the main loop in Program.
        /// </summary>
        CommandResult ExitCallback(IEnumerable<string> args)
        {
            Running = false;
            return new CommandResult(true);
        }

        /// <summary>
        /// Called by Main after its loop; after exit it terminates nothing more, but at end of
        /// input Running is still true and the connections are terminated here.
        /// </summary>
        public void Terminate()
        {
            Running = false;
        }
    }
}
