/*
 * Holds a logging duration on the host only, with get and set commands, and exposes it as the
 * module setting "logging duration". Nothing is sent to the device. MeasurementStateHandler reads
 * LoggingDuration and stops a logging run once the device's measured time reaches it, with 0
 * meaning no limit.
 */
using BelneTia.Commands;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        public class LoggingTimeHandler : IModuleFeature, ICommands, IModuleSettings
        {
            private CommandResult SetLoggingDurationCallback(IEnumerable<string> args)
            {
                // Only the first argument counts; text that is not an integer leaves the duration
                // unchanged and fails. Negative values are accepted and, since only values above 0
                // limit a run, act like 0.
                string? argString = args.FirstOrDefault();
                if (argString != null)
                {
                    try
                    {
                        LoggingDuration = int.Parse(args.FirstOrDefault());
                        return new CommandResult(LoggingDuration.ToString());
                    }
                    catch
                    {
                        return new CommandResult(false);
                    }
                }
                else return new CommandResult(false);
            }
                        
            private CommandResult GetLoggingDurationCallback(IEnumerable<string> args)
            {
                return new CommandResult(LoggingDuration.ToString());
            }


            public IEnumerable<CommandDefinition> Commands
            {
                get
                {
                    IEnumerable<CommandDefinition> commands = new List<CommandDefinition>
                    {

                        new CommandDefinition("get logging duration", GetLoggingDurationCallback) {
                            Hint = "requests the maximum logging duration used for logging modules",
                            ReturnValue = new CommandParameter(CommandParameter.ParameterType.TEXT, "duration"){
                                Description = "the applied maximum logging duration used for logging modules (0 = infinite)"},
                            MaxArguments = 0
                        },
                            
                        new CommandDefinition("set logging duration", SetLoggingDurationCallback) {
                            Hint = "changes the maximum logging duration used for logging modules",
                            RequiredArguments = new List<CommandParameter>(){
                                new CommandParameter(CommandParameter.ParameterType.TEXT, "duration"){
                                    Description = "the requested maximum logging duration used for logging modules (0 = infinite)"}
                            },
                            ReturnValue = new CommandParameter(CommandParameter.ParameterType.TEXT, "duration"){
                                Description = "the applied maximum logging duration used for logging modules (0 = infinite)"},
                            MinArguments = 1
                        }
                    };
                    return commands;
                }
            }


            /// <summary>
            /// Defaults to 0, no limit.
            /// </summary>
            public Int32 LoggingDuration { get; internal set; }

            public string Value { 
            get { 
                    return LoggingDuration.ToString();
                } 
                set {
                    // Invalid text is dropped without an error, so "set module settings" reports
                    // the old value back.
                    try
                    {
                        LoggingDuration = Int32.Parse(value);
                    }
                    catch
                    {
                    }
                } 
            }

            public string Name { get => "logging duration"; }

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
