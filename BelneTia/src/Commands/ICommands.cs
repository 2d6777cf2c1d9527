/*
 * Exposes the command definitions that an implementer provides.
 */
using System.Collections.Generic;

namespace BelneTia.Commands
{
    public interface ICommands
    {
        IEnumerable<CommandDefinition> Commands { get; }
    }
}
