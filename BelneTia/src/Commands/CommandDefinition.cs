/*
 * Describes a command by a space-separated path, an optional handler, argument-count limits and
 * metadata. The path is split into entries, and the last entry is the command name. FunctionName
 * joins the entries again with the current settings' separator. GetListEntry renders the name
 * under other settings by building a temporary definition. ArgumentCountInRange checks a count
 * against the limits, and a negative limit means that side is unbounded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia.Commands
{
    public class CommandDefinition
    {
        public delegate CommandResult CommandHandlerDelegate(IEnumerable<string> args);

        public string Path { get; private set; }

        public bool IsDebugCommand { get; internal set; } = false;
        public bool IsStorageCommand { get; internal set; } = false;

        public string InstanceIdentifier { get; set; } = "general";

        public CommandSettings CurrentCommandSettings { get; private set; } = new CommandSettings();

        public int MinArguments { get; set; } = -1;
        public int MaxArguments { get; set; } = -1;

        public CommandDefinition(string path, CommandHandlerDelegate commandCallback)
        {
            this.Path = path;
            CommandCallback = commandCallback;
        }

        /// <summary>
        /// This constructor leaves CommandCallback null, so it serves for formatting a path under
        /// given settings, as GetListEntry and CommandResult do.
        /// </summary>
        public CommandDefinition(string path, CommandSettings commandSettings)
        {
            this.Path = path;
            this.CurrentCommandSettings = commandSettings;
        }

        /// <summary>
        /// Empty entries are dropped, so leading or repeated spaces add no blank entries. An empty
        /// or all-space path yields no entries, and then Last() in CommandName throws.
        /// </summary>
        public IEnumerable<string> PathEntries => Path.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        public string CommandName => PathEntries.Last();

        public string Hint { get; internal set; }

        public IEnumerable<CommandParameter> RequiredArguments { get; internal set; }
        public IEnumerable<CommandParameter> OptionalArguments { get; internal set; }
        public IEnumerable<CommandParameter> AllArguments => (RequiredArguments ?? Array.Empty<CommandParameter>()).Concat(OptionalArguments ?? Array.Empty<CommandParameter>());

        public CommandParameter ReturnValue { get; internal set; }

         /// <summary>
        /// Computes a text that is shown when listing the command.
        /// </summary>
        public string GetListEntry(CommandSettings commandSettings)
        {
            // Example: path 'list commands' with separator '_' gives 'list_commands'. With a hint,
            // that name is left-aligned and padded to 32 characters before ' - ' and the hint.
            string functionName = new CommandDefinition(Path, commandSettings).FunctionName;
            if (Hint != null)
                return $"{functionName,-32} - {Hint}";
            return functionName;
        }

        public CommandHandlerDelegate CommandCallback { get; private set; }

        internal string FunctionName => string.Join(CurrentCommandSettings.Separator, PathEntries);

        /// <summary>
        /// Returns this instance so that calls can be chained.
        /// </summary>
        internal CommandDefinition SetCommandSettings(CommandSettings commandSettings)
        {
            this.CurrentCommandSettings = commandSettings;
            return this;
        }

        public CommandDefinition SetInstanceIdentifier(string identifier)
        {
            this.InstanceIdentifier = identifier;
            return this;
        }

        public bool ArgumentCountInRange(int argumentCount)
        {
            // Example: Min 1 and Max -1 accept any count of 1 or more. Min 2 and Max 3 reject both
            // 1 and 4.
            return ((MinArguments < 0) || argumentCount >= MinArguments) && ((MaxArguments < 0) || argumentCount <= MaxArguments);
        }
    }
}
