/*
 * Joins one settings object, a connection handler over it and a command handler over both, then
 * drives commands as text and returns their output lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneTia.Commands;
using DeviceStandIn;

namespace BelneTia.Tests
{
    /// <summary>
    /// The console's parts joined as Program.Main joins them; disposing it ends the program's
    /// connections as exit does.
    /// </summary>
    internal class Session : IDisposable
    {
        public CommandSettings Settings { get; } = new CommandSettings();
        public ConnectionHandler Connections { get; }
        public CommandHandler Handler { get; }

        public Session()
        {
            // Connections must exist before Handler, which takes it; both share one Settings
            // instance.
            Connections = new ConnectionHandler(Settings);
            Handler = new CommandHandler(Connections, Settings);
        }

        public CommandResult Run(string command)
        {
            return Handler.HandleCommand(command);
        }

        public List<string> Lines(string command)
        {
            return Run(command).OutputLines.ToList();
        }

        public string Connect(StandInDevice device, string remoteKey = "")
        {
            return string.Join("\n", Lines(("connect network 127.0.0.1:" + device.Port + " " + remoteKey).Trim()));
        }

        public void Dispose()
        {
            Connections.Terminate();
        }
    }
}
