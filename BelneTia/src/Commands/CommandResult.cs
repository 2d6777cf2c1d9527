/*
 * Holds the outcome of a command: a status, an optional result object, the called command and the
 * settings used to format hints. StatusText maps the status to a message, naming the help or list
 * command joined with the settings' separator where possible. Output prefixes non-OK results with
 * 'Error: ' and prefers result text over status text. Result text is a string, or a string list
 * joined with newlines. OutputLines splits that output into lines.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelneTia.Commands
{
    public class CommandResult
    {
        // Internal FLAG for result status.
        public enum CommandResultStatus
        {
            OK,
            INVALID_ARGUMENTS,
            REQUEST_FAILED,
            INVALID_REQUEST,
            NO_DATA
        }

        // Internal Resultdata
        public CommandResultStatus Status { get; private set; }
        public object Result { get; private set; }
        public CommandSettings CurrentCommandSettings { get; set; } = new CommandSettings();

        public CommandResult(CommandResultStatus status, object result)
        {
            this.Status = status;
            Result = result;
        }

        public CommandResult(object result)
        {
            // A null result counts as a failed request, and any other object counts as OK.
            this.Status = (result != null) ? CommandResultStatus.OK : CommandResultStatus.REQUEST_FAILED;
            this.Result = result;
        }

        /// <summary>
        /// Result stays null here, so the output falls back to the status text.
        /// </summary>
        public CommandResult(CommandResultStatus status)
        {
            this.Status = status;
        }

        public CommandResult(bool success)
        {
            this.Status = success ? CommandResultStatus.OK : CommandResultStatus.REQUEST_FAILED;
        }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case CommandResultStatus.OK:
                        return "ok";
                    case CommandResultStatus.INVALID_ARGUMENTS:
                        // Example: for a called command 'get value' with separator '_', the
                        // message suggests typing 'help_command get_value'.
                        if (CalledCommand != null)
                        {
                            return $"invalid arguments. For more information about this command type: '{new CommandDefinition("help command", CalledCommand.CurrentCommandSettings).FunctionName} {CalledCommand.FunctionName}'";
                        }
                        return "invalid arguments";
                    case CommandResultStatus.REQUEST_FAILED:
                        return "request failed.";
                    case CommandResultStatus.INVALID_REQUEST:
                        if (CurrentCommandSettings != null)
                        {
                            return $"invalid request. To check which commands are currenly available type: '{new CommandDefinition("list commands", CurrentCommandSettings).FunctionName}'";
                        }
                        return "invalid request.";
                }
                // NO_DATA and any unlisted status end here.
                return "error";
            }
        }

        private string ResultText
        {
            get
            {
                if (Result != null)
                {
                    // The string-list check runs first. Any other result type yields null, so
                    // OutputTextContents uses the status text instead.
                    if (Result is IEnumerable<string>)
                    {
                        return string.Join('\n', Result as IEnumerable<string>);
                    }
                    if (Result is string)
                    {
                        return Result as string;
                    }
                }
                return null;
            }
        }

        private string StatusTextPrefix => (Status == CommandResultStatus.OK) ? "" : "Error: ";

        private string OutputTextContents => ResultText ?? StatusText;


        public IEnumerable<string> OutputLines
        {
            get
            {
                if (Result is IEnumerable<string>)
                {
                    // With string lists, an OK result yields only the entries; otherwise the
                    // prefixed status line comes first. Each entry is also split on newlines.
                    var list = (Status == CommandResultStatus.OK) ? new List<string>() : new List<string>() { (StatusTextPrefix + StatusText) };
                    return list.Concat(((Result as IEnumerable<string>)).SelectMany(entry => entry.Split('\n')));
                }
                else
                {
                    // Example: a REQUEST_FAILED result without text gives the single line 'Error:
                    // request failed.'
                    return Output.Split('\n');
                }
            }
        }

        public string Output => StatusTextPrefix + OutputTextContents;

        public CommandDefinition CalledCommand { get; set; } = null;
    }
}
