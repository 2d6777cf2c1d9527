using System.Collections.Generic;
using System.Linq;
using BelneTia.Commands;

namespace BelneTia.Tests
{
    /// <summary>
    /// The console's parts joined as Program.Main joins them.
    /// </summary>
    internal class Session
    {
        public CommandSettings Settings { get; } = new CommandSettings();
        public ConnectionHandler Connections { get; }
        public CommandHandler Handler { get; }

        public Session()
        {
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
    }
}
