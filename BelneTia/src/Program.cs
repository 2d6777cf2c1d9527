/*
 * Runs the command console: it turns the command-line arguments into commands, queues a startup
 * script if one exists, then hands commands one at a time to CommandHandler until the
 * ConnectionHandler stops running. Commands come from the startup script first, then the argument
 * list, then console input. Each result's non-empty lines are printed followed by a blank line,
 * and connections are terminated on the way out.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;

using BelneTia.RemoteControl;
using BelneTia.Commands;
using System.Runtime.CompilerServices;

namespace BelneTia
{
    class Program
    {

        /// <summary>
        /// An argument starting with -- begins a new command with its leading dashes removed, and
        /// later arguments are joined to it with spaces; e.g. --connect com COM3 --list devices
        /// gives "connect com COM3" and "list devices". Arguments before the first -- are dropped.
        /// </summary>
        static Queue<string> GetCommandsFromArgumentList(string[] args)
        {
            Queue<string> commands = new Queue<string>();

            string currentCommand = null;

            foreach (var arg in args)
            {
                if (arg.StartsWith("--"))
                {
                    var newCommand = arg.TrimStart('-');
                    if (currentCommand != null)
                        commands.Enqueue(currentCommand);
                    currentCommand = newCommand;
                }
                else
                    if (currentCommand != null)
                    currentCommand = currentCommand + " " + arg;

            }
            if (currentCommand != null)
                commands.Enqueue(currentCommand);

            return commands;
        }
        static void Main(string[] args)
        {
            CommandSettings commandSettings = new CommandSettings();

            ConnectionHandler connectionHandler = new ConnectionHandler(commandSettings);

            CommandHandler commandHandler = new CommandHandler(connectionHandler, commandSettings);

            var argumentCommands = GetCommandsFromArgumentList(args);

            string newCommand = null;

            // A relative path, so the script is looked for in the current working directory.
            string startupFileNameDefault = "startup.txt";

            if (File.Exists(startupFileNameDefault))
            {
                newCommand = "run script " + startupFileNameDefault;
            }

            while (connectionHandler.Running)
            {
                if (newCommand == null)
                {
                    // Argument commands are used up before reading the console. ReadLine returns
                    // null at end of input, which ends the program as exit does.
                    if(argumentCommands.Count > 0)
                        newCommand = argumentCommands.Dequeue();
                    else
                        newCommand = Console.ReadLine();
                    if (newCommand == null)
                        break;
                }

                // Empty lines are skipped and print no blank line.
                if (newCommand != null && newCommand.Length > 0)
                {
                    CommandResult commandResult = commandHandler.HandleCommand(newCommand);

                    foreach( var str in commandResult.OutputLines)
                    {
                        if (str.Length > 0)
                            Console.WriteLine(str);
                    }

                    Console.WriteLine("");
                }
                newCommand = null;
            }
            // Reached both after the exit command and at end of input.
            connectionHandler.Terminate();
        }
    }
}
