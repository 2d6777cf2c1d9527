/*
 * Runs terminal input as commands. HandleCommand matches the input against the Commands property,
 * which is rebuilt on every read. That property returns the handler's built-in commands and the
 * client's commands, with the current settings applied and debug and storage commands filtered out
 * according to two switches. CommandRequest checks the argument count before it calls a command's
 * callback. The switch commands change UseAdvancedCommands, UseStorageCommands or the shared
 * CurrentCommandSettings, so they change what later calls can find. A script sends each of its
 * lines back through HandleCommand. AIAssistant holds the records sent to and received from a chat
 * service.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using BelneTia.RemoteControl;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;

namespace BelneTia.Commands
{
    /// <summary>
    /// This class handles all the commands given into the terminal. 
    /// </summary>
    public class CommandHandler
    {
        public CommandHandler(ICommands commandClient, CommandSettings commandSettings)
        {
            CommandClient = commandClient;
            CurrentCommandSettings = commandSettings;
        }

        /// <summary>
        /// Calls the offered command with the longest name that the input equals or starts with,
        /// followed by a space; the rest of the input, split on spaces, are its arguments. When
        /// several devices offer that command, each runs and its lines are led by its device.
        /// </summary>
        public CommandResult HandleCommand(string input)
        {
            // A name matches only as a whole word prefix: "help command list commands" matches
            // "help command", but "list" does not match "list commands". The input is not trimmed,
            // so a leading space matches nothing.
            List<CommandDefinition> matches = Commands.Where(command => input.Equals(command.FunctionName) || input.StartsWith(command.FunctionName + " ")).ToList();
            if (!matches.Any())
            {
                // Nothing is run here; the result carries only the status and the settings.
                return new CommandResult(CommandResult.CommandResultStatus.INVALID_REQUEST) { CurrentCommandSettings = CurrentCommandSettings };
            }
            // The longest match wins. With names "a" and "a b", the input "a b c" matches both, so
            // nameLength is 3 and only "a b" is kept.
            int nameLength = matches.Max(command => command.FunctionName.Length);
            List<CommandDefinition> selected = matches.Where(command => command.FunctionName.Length == nameLength).ToList();
            // In that example, Substring(3) gives " c", and the split gives ["c"].
            // RemoveEmptyEntries drops the leading space and any repeated spaces, and quotes do
            // not group words.
            string[] arguments = input.Substring(nameLength).Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // With one match, its result is returned unchanged and carries no device prefix.
            if (selected.Count == 1)
            {
                return new CommandRequest(selected[0], arguments).Run();
            }
            // Each device gets the same arguments. All of them run, even when an earlier one
            // fails.
            List<CommandResult> results = selected.Select(command => new CommandRequest(command, arguments).Run()).ToList();
            // The status of the first failing result becomes the status of the whole call; if none
            // fails, the status is OK.
            CommandResult failed = results.FirstOrDefault(result => result.Status != CommandResult.CommandResultStatus.OK);
            IEnumerable<string> lines = results.SelectMany(result => result.OutputLines.Select(line => "[" + result.CalledCommand.InstanceIdentifier + "] " + line));
            // CalledCommand names the first selected definition, even though several definitions
            // ran.
            return new CommandResult(failed != null ? failed.Status : CommandResult.CommandResultStatus.OK, lines) { CalledCommand = selected[0], CurrentCommandSettings = CurrentCommandSettings };
        }

        /// <summary>
        /// Read again each time Commands is evaluated, so changes to the client's list show up on
        /// the next input.
        /// </summary>
        public ICommands CommandClient { get; }

        /// <summary>
        /// One object shared by every definition through SetCommandSettings; the broadcast switch
        /// writes into it directly.
        /// </summary>
        public CommandSettings CurrentCommandSettings { get; }

        /// <summary>
        /// False until "advanced commands on" runs; while false, definitions with IsDebugCommand
        /// set are hidden from matching, listing and help.
        /// </summary>
        public bool UseAdvancedCommands { get; private set; }

        public bool UseStorageCommands { get; private set; }

        /// <summary>
        /// The handler's own commands and the client's, under the current settings; debug and
        /// storage commands only while they are switched on.
        /// </summary>
        private IEnumerable<CommandDefinition> Commands
        {
            get
            {
                // Built fresh on every read, so the switch state at the time of the call decides
                // what can be matched.
                IEnumerable<CommandDefinition> commands = new List<CommandDefinition>
                {
                    new CommandDefinition("list commands", ListCommandsCallback)
                    {
                        Hint = "lists the commands currently available",
                        ReturnValue = new CommandParameter(CommandParameter.ParameterType.LIST, "commands"),
                        MaxArguments = 0
                    },
                    new CommandDefinition("help command", HelpCommandCallback)
                    {
                        Hint = "shows the arguments and return value of a command",
                        RequiredArguments = new List<CommandParameter>
                        {
                            new CommandParameter(CommandParameter.ParameterType.TEXT, "command") { Description = "the name of the command" }
                        },
                        MinArguments = 1
                    },
                    new CommandDefinition("run script", RunScriptCallback)
                    {
                        Hint = "runs each line of a file as a command",
                        RequiredArguments = new List<CommandParameter>
                        {
                            new CommandParameter(CommandParameter.ParameterType.TEXT, "file") { Description = "the path to the file holding the commands" }
                        },
                        MinArguments = 1
                    }
                };
                // Each call adds two commands, the name plus " on" and the name plus " off".
                commands = commands.Concat(SwitchCommands("advanced commands", "debug commands", value => UseAdvancedCommands = value));
                commands = commands.Concat(SwitchCommands("storage commands", "storage commands", value => UseStorageCommands = value));
                // Unlike the two flags above, this switch writes into the settings object that is
                // shared with every definition.
                commands = commands.Concat(SwitchCommands("broadcast mode", "sending device commands to every device", value => CurrentCommandSettings.BroadcastMode = value));

                // The debug and storage filter applies to the built-in commands as well as the
                // client's, and it runs after the settings are applied.
                return commands.Concat(CommandClient.Commands).Select(command => command.SetCommandSettings(CurrentCommandSettings)).Where(command => (UseAdvancedCommands || !command.IsDebugCommand) && (UseStorageCommands || !command.IsStorageCommand));
            }
        }

        private IEnumerable<CommandDefinition> SwitchCommands(string path, string description, Action<bool> setSwitch)
        {
            // Each lambda captures its own value, so the " on" command always passes true and the
            // " off" command always passes false.
            return new bool[] { true, false }.Select(value => new CommandDefinition(path + (value ? " on" : " off"), args =>
            {
                setSwitch(value);
                return new CommandResult(true);
            })
            {
                Hint = (value ? "switch on " : "switch off ") + description,
                MaxArguments = 0
            });
        }

        private CommandResult ListCommandsCallback(IEnumerable<string> args)
        {
            // Distinct keeps identical entry strings only once, so several definitions that
            // produce the same entry show a single line.
            return new CommandResult(Commands.Select(command => command.GetListEntry(CurrentCommandSettings)).Distinct().ToList());
        }

        private CommandResult HelpCommandCallback(IEnumerable<string> args)
        {
            // The arguments were split on spaces, so they are joined again to form a name: "help
            // command list   commands" looks up "list commands".
            string name = string.Join(' ', args);
            // Only an exact name that can be used now is found; when several definitions share the
            // name, the first one is described.
            CommandDefinition command = Commands.FirstOrDefault(definition => definition.FunctionName.Equals(name));
            if (command == null)
            {
                return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
            }
            List<string> lines = new List<string> { command.GetListEntry(CurrentCommandSettings) };
            // Required arguments show in angle brackets and optional ones in square brackets; a
            // null list adds no lines.
            lines.AddRange((command.RequiredArguments ?? Array.Empty<CommandParameter>()).Select(argument => ParameterLine("<" + argument.Name + ">", argument)));
            lines.AddRange((command.OptionalArguments ?? Array.Empty<CommandParameter>()).Select(argument => ParameterLine("[" + argument.Name + "]", argument)));
            if (command.ReturnValue != null)
            {
                lines.Add(ParameterLine("returns " + command.ReturnValue.Name, command.ReturnValue));
            }
            return new CommandResult(lines);
        }

        private static string ParameterLine(string name, CommandParameter parameter)
        {
            return $"  {name} ({parameter.Type}){(parameter.Description != null ? ": " + parameter.Description : "")}";
        }

        /// <summary>
        /// The file is read at once; its lines run one after another as the output is read.
        /// </summary>
        private CommandResult RunScriptCallback(IEnumerable<string> args)
        {
            string[] lines;
            try
            {
                // The path is rebuilt with single spaces between its parts, so a path that
                // contains repeated spaces changes.
                lines = System.IO.File.ReadAllLines(string.Join(' ', args));
            }
            catch
            {
                // Any read failure, such as a missing file or a refused access, gives this single
                // result with no output lines.
                return new CommandResult(false);
            }
            // Blank lines are skipped, and the other lines are trimmed. Only their output lines
            // are kept, so the failure status of a line is lost and later lines still run.
            return new CommandResult(lines.Where(line => line.Trim().Length > 0).SelectMany(line => HandleCommand(line.Trim()).OutputLines));
        }

        /// <summary>
        /// Plain records serialized with lowercase names matching the chat API JSON fields.
        /// </summary>
        public class AIAssistant: ICommands
        {
            public AIAssistant()
            {
            }

            /// <summary>
            /// Holds a function name and its arguments, as a map of text to text.
            /// </summary>
            public class AIFunctionCall
            {
                public string name { get; set; }

                public Dictionary<string, string> arguments { get; set; }
            }

            public class AIToolCall
            {
                public AIFunctionCall function { get; set; }
            }

            public class AIChatMessage
            {
                public string role { get; set; }
                public string content { get; set; }
                public IEnumerable<AIToolCall> tool_calls { get; set; }
            }

            public class AIChatRequest
            {
                public string model { get; set; }
                public IEnumerable<AIChatMessage> messages { get; set; }
                /// <summary>
                /// Tool descriptions sent with the request so the model can call them.
                /// </summary>
                public IEnumerable<PydanticEntry> tools { get; set; }
            }

            public class AIChatResponse
            {
                public string model { get; set; }
                public string created_at { get; set; }
                public AIChatMessage message { get; set; }
            }

            /// <summary>
            /// Getter-only with no constructor, so these stay null after deserialization and
            /// serialize as null.
            /// </summary>
            public class PydanticProperty
            {
                public string type { get; }
                public string description { get; }
            }
            public class PydanticParameters
            {
                public string type { get; }
                public IEnumerable<string> required { get; }
                public Dictionary<string, PydanticProperty> properties { get; }
            }
            public class PydanticFunction
            {
                public string name { get; }
                public string description { get; }
                public PydanticParameters Parameters { get; }
            }
            public class PydanticEntry
            {
                public string type { get; }
                public PydanticFunction function { get; }
            }

            /// <summary>
            /// Settable at runtime; nothing shown reads it.
            /// </summary>
            public bool AISafeMode { get; set; }
            /// <summary>
            /// Has no setter or initializer, so it stays null.
            /// </summary>
            public string Model { get; }

            /// <summary>
            /// Also never assigned, so it stays null for any AIAssistant built with this
            /// constructor.
            /// </summary>
            public IEnumerable<CommandDefinition> Commands {  get; }
        }


        public class CommandRequest
        {
            /// <summary>
            /// Stores both values as given, with no checks; the argument count is checked only in
            /// Run.
            /// </summary>
            public CommandRequest(CommandDefinition command, IEnumerable<string> arguments)
            {
                Command = command;
                Arguments = arguments;
            }

            public CommandDefinition Command { get; }
            public IEnumerable<string> Arguments { get; }

            /// <summary>
            /// Calls the command when the argument count is in its range; the result names the
            /// command and its settings, so its hints can be typed as shown.
            /// </summary>
            public CommandResult Run()
            {
                // A count outside the range gives INVALID_ARGUMENTS without calling the callback.
                // Arguments is enumerated here to count it and again inside the callback.
                CommandResult result = Command.ArgumentCountInRange(Arguments.Count()) ? Command.CommandCallback(Arguments) : new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                // Replaces whatever CalledCommand the callback set, so HandleCommand can put the
                // device name in front of each line.
                result.CalledCommand = Command;
                // Takes the settings held by the definition, not the handler's own settings.
                result.CurrentCommandSettings = Command.CurrentCommandSettings;
                return result;
            }
        }
    }
}
