/*
 * Keeps the current command and app settings and a running flag. Running reads and writes the
 * public _running field directly, and Terminate stops the loop by clearing that flag through
 * Running.
 */
using BelneTia.RemoteControl;
using System.Collections.Generic;
using BelneTia.Commands;

namespace BelneTia
{
    class ConnectionHandler: ICommands
    {
        public bool _running;
        public IEnumerable<CommandDefinition> Commands { get; }

        public bool Running
        {
            get => _running;
            set => _running = value;
        }

        public CommandSettings CurrentCommandSettings { get; }
        public AppSettings CurrentAppSettings { get; }

        public void Terminate() {
            this.Running = false;
        }
    }
}
