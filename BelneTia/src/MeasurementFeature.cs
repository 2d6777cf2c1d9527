/*
 * Turns one IMeasurement result feature into a "get <name>" command that reads the feature's
 * current values and returns them as JSON. Results are always requested with running set to false,
 * so instant levels are left out. With no module or connection, or a null result, the command
 * fails.
 */
using BelneTia.Commands;
using BelneTia.RemoteControl;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BelneTia
{
    public partial class AppHandler
    {
        internal class MeasurementFeature : IModuleFeature, ICommands
        {
            internal MeasurementFeature(IMeasurement measurement, ModuleDefinition selectedModule)
            {
                Measurement = measurement;
                SelectedModule = selectedModule;
            }
            internal IMeasurement Measurement { get; private set; }

            public IEnumerable<CommandDefinition> Commands
            {
                get
                {
                    IEnumerable<CommandDefinition> commands = new List<CommandDefinition>
                    {
                        new CommandDefinition("get "+Measurement.MeasurementName, GetValueCallback){
                            Hint = "Read current " + Measurement.MeasurementName + " values",
                            ReturnValue = new CommandParameter(CommandParameter.ParameterType.TEXT, "result")  { Description = "the " + Measurement.MeasurementName + " results from last measurement in JSON format" + Measurement.FormatInfo}
                        }
                    };
                    return commands;
                }
            }

            private CommandResult GetValueCallback(IEnumerable<String> args)
            {
                if (SelectedModule == null || SelectedModule.Connection == null)
                {
                    return new CommandResult(false);
                }

                object result = Measurement.GetResults(args, false);
                if (result != null)
                {
                    string resultJSON = JsonConvert.SerializeObject(result);
                    return new CommandResult(resultJSON);
                }

                return new CommandResult(false);
            }

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
