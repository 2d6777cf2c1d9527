/*
 * Checks BelneTia's command console, both as the built program run in a child process and as a
 * Session or CommandHandler driven in-process. The tests cover the order of startup script,
 * command-line arguments and standard input, listing and help texts, the error lines for unknown
 * commands and wrong argument counts, run script, and the switches for advanced, storage and
 * broadcast. RecordingClient supplies a few fake commands so argument splitting, longest-match
 * lookup and command gating can be seen without a device, and CommandResult is checked on its own
 * for how it turns results into lines. No device is connected, so device lists answer "No devices
 * connected yet".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelneTia.Commands;
using Xunit;

namespace BelneTia.Tests
{
    public class ConsoleTests
    {
        /// <summary>
        /// The exact line expected for input that matches no offered command; it names list
        /// commands with the default separator.
        /// </summary>
        private const string InvalidRequest = "Error: invalid request. To check which commands are currenly available type: 'list commands'";

        /// <summary>
        /// A client offering a few commands that record the arguments they were called with.
        /// </summary>
        private class RecordingClient : ICommands
        {
            /// <summary>
            /// Each call adds "path:" followed by its arguments joined with "|", so no arguments
            /// give "path:" and the entries keep the order of the calls.
            /// </summary>
            public List<string> Calls { get; } = new List<string>();

            private CommandDefinition Recorded(string path)
            {
                // The lambda captures path and the client, so all commands built here record into
                // the same Calls list.
                return new CommandDefinition(path, args =>
                {
                    Calls.Add(path + ":" + string.Join("|", args));
                    return new CommandResult(true);
                });
            }

            /// <summary>
            /// Two recorded commands share the words "get frequency" to test longest match; the
            /// debug and storage flags let the gating test see when each kind is offered. A new
            /// list is built on every read of Commands.
            /// </summary>
            public IEnumerable<CommandDefinition> Commands => new List<CommandDefinition>
            {
                Recorded("get frequency"),
                Recorded("get frequency mode"),
                new CommandDefinition("debug thing", args => new CommandResult(true)) { IsDebugCommand = true },
                new CommandDefinition("store thing", args => new CommandResult(true)) { IsStorageCommand = true }
            };
        }

        /// <summary>
        /// Starts the program in the directory with the arguments, its console redirected.
        /// </summary>
        private static Process StartProgram(string directory, params string[] arguments)
        {
            // Runs BelneTia.dll from the test's output directory through dotnet; the working
            // directory is where the test puts startup.txt, and the caller reads standard output.
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = directory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // ArgumentList passes each argument as one item, so no quoting is needed.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BelneTia.dll"));
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            return Process.Start(start);
        }

        [Fact]
        public void ProgramRunsStartupScriptThenArgumentsThenConsoleInput()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            // startup.txt in the working directory holds one command and is expected to run first.
            File.WriteAllText(Path.Combine(directory, "startup.txt"), "help command exit\n");
            using Process process = StartProgram(directory, "ignored", "--help", "command", "remove", "--list", "devices");
            // Standard input is read after the arguments; exit answers ok and ends the program.
            process.StandardInput.WriteLine("help command list devices");
            process.StandardInput.WriteLine("exit");
            // ReadToEnd returns only once the program closes its output, so it relies on exit
            // ending the process; WaitForExit then confirms it. Empty entries are dropped so the
            // final newline adds no line.
            string[] lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.True(process.WaitForExit(30000));

            Assert.Equal(new[]
            {
                "exit                             - exit command console",
                "remove                           - disconnects and removes a specific device from list",
                "  <device_name> (TEXT): the name of the device to remove",
                "Error: No devices connected yet",
                "list devices                     - lists connected devices",
                "  returns devices (LIST)",
                "ok"
            }, lines);
        }

        [Fact]
        public void ProgramEndsAtTheEndOfItsInput()
        {
            using Process process = StartProgram(Directory.CreateTempSubdirectory().FullName, "--list", "devices");
            // Standard input is closed with no exit command, so the program must end by itself at
            // end of input.
            process.StandardInput.Close();

            Assert.Equal("Error: No devices connected yet", process.StandardOutput.ReadLine());
            // Kill runs before the assertion so a program that hangs does not outlive the test.
            bool exited = process.WaitForExit(30000);
            process.Kill();
            Assert.True(exited);
        }

        [Fact]
        public void ListCommandsAndHelpCommandDescribeTheOfferedCommands()
        {
            // No device is connected, yet the console commands are all offered.
            Session session = new Session();

            List<string> list = session.Lines("list commands");
            Assert.Contains("connect network                  - connect new device through network connection", list);
            // No line appears twice in the list.
            Assert.Equal(list.Count, list.Distinct().Count());

            // The help text is the summary line followed by one line per argument with its type.
            Assert.Equal(new[]
            {
                "connect com                      - connect new device through serial port",
                "  <port_name> (TEXT): the name of the serial port of the device to connect to",
                "  [remote_key] (TEXT): the password to enable network connection to the device"
            }, session.Lines("help command connect com"));
            Assert.Equal("  returns devices (LIST)", session.Lines("help command list devices").Last());
            // An unknown command after help command is an argument error of help command, not an
            // invalid request.
            Assert.Equal(CommandResult.CommandResultStatus.INVALID_ARGUMENTS, session.Run("help command connect satellite").Status);
        }

        [Fact]
        public void UnknownCommandsAndWrongArgumentCountsHintAtTheHelp()
        {
            Session session = new Session();

            // "connect" alone is only the start of connect com and connect network, so nothing
            // matches; "exitnow" does not match exit since commands match whole words.
            Assert.Equal(new[] { InvalidRequest }, session.Lines("connect"));
            Assert.Equal(new[] { InvalidRequest }, session.Lines("exitnow"));
            // "exit now" matches exit with an argument it does not take; the hint names that
            // command's help, and the program keeps running.
            Assert.Equal(new[] { "Error: invalid arguments. For more information about this command type: 'help command exit'" }, session.Lines("exit now"));
            Assert.True(session.Connections.Running);

            // With the separator set to '_', command words are joined by '_': the hints use it,
            // and the space-separated "list devices" no longer matches.
            session.Settings.Separator = '_';
            Assert.Equal(new[] { "Error: invalid arguments. For more information about this command type: 'help_command list_devices'" }, session.Lines("list_devices all"));
            Assert.Equal("Error: invalid request. To check which commands are currenly available type: 'list_commands'", session.Lines("list devices").Single());
        }

        [Fact]
        public void RunScriptRunsEachLineOfTheFile()
        {
            Session session = new Session();
            string script = Path.GetTempFileName();
            // The empty line produces no output; each other line gives its own lines in order, and
            // broadcast mode stays on after the script.
            File.WriteAllLines(script, new[] { "help command remove", "", "broadcast mode on", "list devices" });

            Assert.Equal(new[]
            {
                "remove                           - disconnects and removes a specific device from list",
                "  <device_name> (TEXT): the name of the device to remove",
                "ok",
                "Error: No devices connected yet"
            }, session.Lines("run script " + script));
            Assert.True(session.Settings.BroadcastMode);
            // A script file that does not exist fails the request.
            Assert.Equal(new[] { "Error: request failed." }, session.Lines("run script " + script + ".missing"));
        }

        [Fact]
        public void SwitchesOfferAdvancedCommandsAndSetBroadcastMode()
        {
            Session session = new Session();

            // set measurement time limit is offered only while advanced commands are on; the value
            // lands in CurrentAppSettings of the connections.
            Assert.Equal(new[] { InvalidRequest }, session.Lines("set measurement time limit 5"));
            Assert.Equal(new[] { "ok" }, session.Lines("advanced commands on"));
            Assert.True(session.Handler.UseAdvancedCommands);
            Assert.Equal(new[] { "ok" }, session.Lines("set measurement time limit 5"));
            Assert.Equal(5, session.Connections.CurrentAppSettings.MeasurementTimeLimit);
            session.Run("advanced commands off");
            // After switching off, advanced commands such as those starting with "measurement
            // modules only" leave the list again.
            Assert.DoesNotContain(session.Lines("list commands"), line => line.StartsWith("measurement modules only"));

            session.Run("storage commands on");
            Assert.True(session.Handler.UseStorageCommands);
            session.Run("broadcast mode on");
            Assert.True(session.Settings.BroadcastMode);
            session.Run("broadcast mode off");
            Assert.False(session.Settings.BroadcastMode);
        }

        [Fact]
        public void DebugAndStorageCommandsAreOfferedOnlyWhileSwitchedOn()
        {
            // A CommandHandler over RecordingClient, without Session, so only the client's
            // commands and the handler's own switches are offered.
            CommandSettings settings = new CommandSettings();
            CommandHandler handler = new CommandHandler(new RecordingClient(), settings);

            Assert.Equal(CommandResult.CommandResultStatus.INVALID_REQUEST, handler.HandleCommand("debug thing").Status);
            Assert.Equal(CommandResult.CommandResultStatus.INVALID_REQUEST, handler.HandleCommand("store thing").Status);
            // Storage commands need storage commands on, and that switch does not open the debug
            // commands; advanced commands on does.
            handler.HandleCommand("storage commands on");
            Assert.Equal(CommandResult.CommandResultStatus.INVALID_REQUEST, handler.HandleCommand("debug thing").Status);
            Assert.Equal(CommandResult.CommandResultStatus.OK, handler.HandleCommand("store thing").Status);
            handler.HandleCommand("advanced commands on");
            Assert.Equal(CommandResult.CommandResultStatus.OK, handler.HandleCommand("debug thing").Status);
        }

        [Fact]
        public void LongestMatchingCommandGetsTheRestOfTheInputAsArguments()
        {
            RecordingClient client = new RecordingClient();
            CommandHandler handler = new CommandHandler(client, new CommandSettings());

            // The longest command whose words all match is chosen, so "get frequency mode" gets no
            // arguments.
            handler.HandleCommand("get frequency mode");
            // "modest" is not the word "mode", so "get frequency" wins and gets modest, A and B;
            // runs of spaces give no empty arguments.
            handler.HandleCommand("get frequency  modest  A   B");
            handler.HandleCommand("get frequency");

            Assert.Equal(new[] { "get frequency mode:", "get frequency:modest|A|B", "get frequency:" }, client.Calls);
        }

        [Fact]
        public void FailedListResultLeadsWithTheStatusLine()
        {
            // A failed result with lines leads with its status line and splits each entry at
            // newlines, so "dev2\nfailed" becomes two lines.
            CommandResult result = new CommandResult(CommandResult.CommandResultStatus.REQUEST_FAILED, new List<string> { "dev1 failed", "dev2\nfailed" });

            Assert.Equal(new[] { "Error: request failed.", "dev1 failed", "dev2", "failed" }, result.OutputLines);
            // A successful result with lines has no status line.
            Assert.Equal(new[] { "a", "b" }, new CommandResult(new List<string> { "a", "b" }).OutputLines);
        }

        [Fact]
        public void OutputReadsAStreamedResultOnce()
        {
            int reads = 0;
            IEnumerable<string> Stream()
            {
                reads++;
                yield return "line " + reads;
            }

            Assert.Equal("line 1", new CommandResult(Stream()).Output);
            Assert.Equal(1, reads);
        }
    }
}
