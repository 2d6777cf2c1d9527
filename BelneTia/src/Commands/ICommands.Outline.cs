using System.Collections.Generic;

namespace BelneTia.Commands
{
    /// <summary>
    /// implements the base command abstraction. Just a couple of commands available as for now
    /// but will expand over time
    /// </summary>
    public interface ICommands
    {
        /// <summary>
        /// returns all available command definitions
        /// </summary>
        IEnumerable<CommandDefinition> Commands { get; }
    }
}
