using System;
using System.Collections.Generic;

namespace BelneTia.Commands
{
    /// <summary>
    /// Describes one terminal command: where it sits in the command tree, its arguments, its
    /// handler and the flags that decide where it is offered.
    /// </summary>
    public class CommandDefinition
    {
        /// <summary>
        /// full qualified path to call the command, i.E. server.stop
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// PathEntries is set separately from Path and is never checked against it here, so keeping
        /// the two in step is up to whoever builds the definition.
        /// </summary>
        public IEnumerable<string> PathEntries { get; }

        /// <summary>
        /// The access name to execute the command.
        /// </summary>
        public string CommandName { get; }

        /// <summary>
        /// The hint text associated for this command.
        /// </summary>
        public string Hint { get; }

        /// <summary>
        /// Required arguments to execute the command.
        /// </summary>
        public IEnumerable<CommandParameter> RequiredArguments { get; }

        /// <summary>
        /// All optional arguments for the command if present.
        /// </summary>
        public IEnumerable<CommandParameter> OptionalArguments { get; }

        /// <summary>
        /// Combines Required and Optional arguments list.
        /// </summary>
        public IEnumerable<CommandParameter> AllArguments { get; }

        /// <summary>
        /// If a command return a value, name a optional display name for the value and give a hint for the concrete return typ. String for instance.
        /// </summary>
        public CommandParameter ReturnValue { get; }

        /// <summary>
        /// Returns a string with the full qualified path and command name. In the frontend this is used to build the selection dropdown.
        /// </summary>
        public String GetListEntry(CommandSettings commandSettings)
        {
            // if we are not broadcasting add the instance identifier in squared brackets in front of the command
            if (!commandSettings.BroadcastMode)
                return $"[{InstanceIdentifier??"default"}] {Path}{(Path!="" ? ".":"")}{CommandName}";
            else
                return $"{Path}{(Path != "" ? "." : "")}{CommandName}";
        }

        /// <summary>
        /// The full definition of a delegate which executes the command.
        /// </summary>
        public delegate CommandResult CommandHandlerDelegate(IEnumerable<String> args);

        /// <summary>
        /// The handler which executes the command.
        /// </summary>
        public CommandHandlerDelegate CommandCallback { get; }

        /// <summary>
        /// This might be handled afterwards differently. For now just a flag to identify if the 
        /// command is either used in debug mode or not.
        /// </summary>
        public bool IsDebugCommand { get; }

        /// <summary>
        /// This might be handled afterwards differently. For now just a flag to identify if the 
        /// command is either used in storage mode or not.
        /// </summary>
        public bool IsStorageCommand { get; }

        /// <summary>
        /// The instance identifier which was set for this intance. We return it here so we 
        /// can show it in the frontend.
        /// </summary>
        public string InstanceIdentifier { get; set; }

        /// <summary>
        /// Sets the instance local instance identifier.
        /// </summary>
        public CommandDefinition SetInstanceIdentifier(string identifier)
        {
            // Returns this so the identifier can be set inline while a definition is built, for
            // example inside a collection initializer.
            InstanceIdentifier = identifier;
            return this;
        }

        /// <summary>
        /// Simple reference to the common command settings.
        /// </summary>
        public CommandSettings CurrentCommandSettings { get; }

        /// <summary>
        /// Minimum arguments necessary to execute this command.
        /// </summary>
        public int MinArguments { get; set; }

        /// <summary>
        /// Maximum arguments to allow for execution of the command.
        /// </summary>
        public int MaxArguments { get; set; }

        /// <summary>
        /// Helper function to verify the argument count when executing the command.
        /// </summary>
        /// <param name="argumentCount">The number of incoming arguments.</param>
        public bool ArgumentCountInRange(int argumentCount)
        {
            // Both bounds are inclusive. With MinArguments 1 and MaxArguments 3, counts 1, 2 and 3
            // pass while 0 and 4 fail. When both are left at the default 0, only a call with no
            // arguments passes.
            return (argumentCount >= MinArguments && argumentCount <= MaxArguments);
        }
    }
}
