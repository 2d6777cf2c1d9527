/*
 * Exposes one device setting as "get <name>" and "set <name>" commands and as a module setting. T
 * is an enum, a type implementing IPacketArgumentValue, or a plain convertible number, and each
 * converts to and from the single short the device uses. The read code is CommandBase with bits
 * 0x40 and 0x80 cleared and the write code has 0x40 set; e.g. base 0x3081 reads with 0x3001 and
 * writes with 0x3041. When a message carries several values, PacketArgumentIndex picks this
 * setting's slot.
 */
using BelneTia.AppFeatures.Types;
using BelneTia.Commands;
using BelneTia.RemoteControl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
 
        public class ValueSettingHandler<T> : IModuleFeature, ICommands, IModuleSettings
        {
            /// <summary>
            /// The connection comes from this AppHandler, not from SelectedModule.
            /// </summary>
            AppHandler SelectedApp;

            public ushort PacketArgumentCount { get; internal set; } = 1;
            public ushort PacketArgumentIndex { get; internal set; } = 0;
            /// <summary>
            /// Fills every slot this handler does not own when it writes.
            /// </summary>
            public short PacketArgumentDefaultValue { get; internal set; } = -1;

            public ValueSettingHandler(AppHandler selectedApp, String commandName, int commandBase, String description)
            {
                SelectedApp = selectedApp;
                CommandName = commandName;
                CommandBase = commandBase;
                Description = description;
                // An enum accepts all its declared members unless the other constructor passes a
                // list; a non-enum type without a list accepts any value.
                if (typeof(T).IsEnum)
                {
                    ValidValues = Enum.GetValues(typeof(T)).Cast<T>().ToList();
                }
 
            }
            public ValueSettingHandler(AppHandler selectedApp, String commandName, int commandBase, String description, List<T> validValues)
            {
                SelectedApp = selectedApp;
                CommandName = commandName;
                CommandBase = commandBase;
                Description = description;
                ValidValues = validValues;
            }
            public String CommandName { get; private set; }
            public int CommandBase { get; private set; }
            public String Description { get; private set; }
            public List<T> ValidValues { get; private set; }
            /// <summary>
            /// Types implementing IPacketArgumentValue need a parameterless constructor and convert
            /// themselves; enums map by number and other types go through Convert. E.g. for
            /// BandType a reply of 3 gives THIRD.
            /// </summary>
            private T ShortToType(short value)
            {
                T result = (T)Activator.CreateInstance(typeof(T));
                if (result is IPacketArgumentValue)
                {
                    (result as IPacketArgumentValue).PacketArgumentValue = value;
                    return result;
                }
                else if (typeof(T).IsEnum)
                {
                    return (T)Enum.ToObject(typeof(T), value);
                }
                else
                {
                    return (T)Convert.ChangeType(value, typeof(T));
                }
            }
            /// <summary>
            /// Enums parse case-insensitively here, but CheckType runs first and Enum.IsDefined
            /// accepts only the exact member name, so "THIRD" works while "third" and "3" are
            /// rejected.
            /// </summary>
            private T StringToType(string value)
            {
                T result = (T)Activator.CreateInstance(typeof(T));
                if (result is IPacketArgumentValue)
                {
                    (result as IPacketArgumentValue).CommandArgumentValue = value;
                    return result;
                }
                else if (typeof(T).IsEnum)
                {
                    return (T)Enum.Parse(typeof(T), value, true);
                }
                else
                {
                    return (T)Convert.ChangeType(value, typeof(T));
                }
            }
            private bool CheckType(string value)
            {
                if (typeof(T).IsEnum)
                {
                    return Enum.IsDefined(typeof(T), value);
                }
                return true;
            }

            /// <summary>
            /// Null when the reply is too short for PacketArgumentIndex; e.g. index 2 needs at
            /// least three values.
            /// </summary>
            private object GetValue()
            {
                SolreLin connection = SelectedApp.Connection;
                if (connection != null)
                {
                    short[] values = connection.SimpleRequest(CommandBase & 0xFF3F).ToArray();

                    if (values.Length > PacketArgumentIndex)
                    {
                        T result = ShortToType(values[PacketArgumentIndex]);
                        return result;
                    }
                }
                return null;
            }

            /// <summary>
            /// Same checks as SetValueCallBack, but every failure returns null; used by the module
            /// settings path. Order: name check, conversion, allowed list, and only then the write;
            /// the value the device sends back is returned.
            /// </summary>
            private object SetValue(string argument)
            {
                SolreLin connection = SelectedApp.Connection;
                if (argument != null)
                {
                    if (connection != null)
                    {
                        short[] packetArguments = new short[PacketArgumentCount];

                        T convertedValue;
                        try
                        {
                            if (!CheckType(argument))
                            {
                                return null;
                            }
                            convertedValue = StringToType(argument);

                            if (convertedValue == null)
                            {
                                return null;
                            }
                            // IPacketArgumentValue types give their own wire form, e.g.
                            // FFTWindowSizeValue sends the exponent; other types go through
                            // Convert.ToInt16, which throws when out of range and lands in the
                            // catch.
                            short convertedArgument = convertedValue is IPacketArgumentValue ? (convertedValue as IPacketArgumentValue).PacketArgumentValue :  Convert.ToInt16(convertedValue);

                            // E.g. count 4, index 1 and value 1 send [-1, 1, -1, -1].
                            for (int index = 0; index < packetArguments.Length; index++)
                            {
                                packetArguments[index] = index == PacketArgumentIndex ? convertedArgument : PacketArgumentDefaultValue;
                            }
                        }
                        catch
                        {
                            return null;
                        }

                        // Compared with Equals, so types such as FFTWindowSizeValue must override
                        // it; a value outside the list is rejected before anything is sent.
                        if (ValidValues != null && !ValidValues.Any(value => value.Equals(convertedValue)))
                        {
                            return null;
                        }
                        // The reply's value at the same index is taken as what the device now
                        // uses.
                        short[] values = connection.SimpleRequest(CommandBase & 0xFF3F | 0x0040, packetArguments).ToArray();

                        if (values.Length > PacketArgumentIndex)
                        {
                            convertedValue = ShortToType(values[PacketArgumentIndex]);
                            return convertedValue;
                        }
                    }
                }
                return null;
            }

            private CommandResult GetValueCallBack(IEnumerable<string> args)
            {
                object result = GetValue();
                // A null from GetValue is not a T, so a missing reply becomes a failed result.
                if (result is T)
                {
                    return new CommandResult(result.ToString());
                }

                return new CommandResult(false);
            }

            /// <summary>
            /// Only the first argument is used. A missing, undeclared, unconvertible or disallowed
            /// value gives INVALID_ARGUMENTS, success returns the value the device applied as text,
            /// and a short reply gives a plain failure.
            /// </summary>
            private CommandResult SetValueCallBack(IEnumerable<string> args)
            {

                SolreLin connection = SelectedApp.Connection;
                string? argument = args.FirstOrDefault();
                if (argument != null)
                {
                    if (connection != null)
                    {
                        short[] packetArguments = new short[PacketArgumentCount];

                        T convertedValue = default(T);
                        try
                        {
                            if (!CheckType(argument))
                            {
                                return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                            }
                                convertedValue = StringToType(argument);

                            if (convertedValue == null)
                            {
                                return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                            }
                            short convertedArgument = convertedValue is IPacketArgumentValue ? (convertedValue as IPacketArgumentValue).PacketArgumentValue  : Convert.ToInt16(convertedValue);

                            for (int index = 0; index < packetArguments.Length; index++)
                            {
                                packetArguments[index] = index == PacketArgumentIndex ? convertedArgument : PacketArgumentDefaultValue;
                            }
                        }
                        catch
                        {
                            convertedValue = default(T);
                            return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                        }

                        if (ValidValues != null && !ValidValues.Any(value => value.Equals(convertedValue)))
                        {
                            return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                        }
                        short[] values = connection.SimpleRequest(CommandBase & 0xFF3F | 0x0040, packetArguments).ToArray();

                        if (values.Length > PacketArgumentIndex)
                        {
                            convertedValue = ShortToType(values[PacketArgumentIndex]);
                            return new CommandResult(convertedValue.ToString());
                        }
                    }
                }
                else
                {
                    return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                }
                return new CommandResult(false);
            }

            public IEnumerable<CommandDefinition> GeneralCommands { get => new CommandDefinition[] { };  }

            public String ValidValuesDescription
            {
                get
                {
                    string commandDetail = "";
                    if (ValidValues != null)
                    {
                        // E.g. " (can be OCTAVE,THIRD)" for the small band type list.
                        commandDetail = " (can be " + String.Join(',', ValidValues.Select(value => value.ToString())) + ")";
                    }
                    return commandDetail;
                }
            }

            /// <summary>
            /// One argument per handler; Commands uses it as the getter's return value and as the
            /// setter's single required argument.
            /// </summary>
            public IEnumerable<ModuleSettingsArgument> Arguments { get => new List<ModuleSettingsArgument>() {
                
                new ModuleSettingsArgument(this.CommandName, this.Description, ValidValuesDescription)
            }; }

            public IEnumerable<CommandDefinition> Commands
            {
                get
                {
                    List<ModuleSettingsArgument> arguments = Arguments.ToList();

                    IEnumerable<CommandDefinition> commands = new List<CommandDefinition>
                    {
                        new CommandDefinition("get "+CommandName,GetValueCallBack){
                            Hint = "request " + Description,
                            ReturnValue = Arguments.Select(argument => argument.GetterParameter).FirstOrDefault(),
                            MaxArguments = 0
                        },
                        new CommandDefinition("set "+CommandName, SetValueCallBack){
                            Hint = "change " + Description,
                            RequiredArguments = arguments.Select(argument => argument.SetterParameter),
                            MinArguments = arguments.Count,
                            MaxArguments = arguments.Count
                        }
                    };
                    return commands;
                }
            }

            /// <summary>
            /// Module settings path: reading queries the device and gives null on failure, while
            /// writing ignores the outcome, so callers read Value again to see what was applied.
            /// </summary>
            public string Value
            {
                get
                {
                    object result = GetValue();
                    if (result is T)
                    {
                        return result.ToString();
                    }
                    return null;
                }
                set
                {
                    SetValue(value.ToString());
                }
            }

            public string Name { get => CommandName; }

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
