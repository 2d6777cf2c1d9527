/*
 * Declares the contracts the features implement. IModuleFeature links a feature to its
 * ModuleDefinition, and IModuleSettings exposes a named text value that the get and set module
 * settings commands read and write. ModuleSettingsArgument turns a setting's name and descriptions
 * into the parameters shown for its get and set commands.
 */
using BelneTia.Commands;

namespace BelneTia
{
    public partial class AppHandler
    {
        public interface IModuleSettings
        {
            string Name { get; }
            string Value { get; set; }
        }

        public interface IModuleFeature
        {
            ModuleDefinition SelectedModule { get; set; }
        }

        public class ModuleSettingsArgument
        {
            public string Name { get; }
            public string Description { get; }
            public string ValidValueDescription { get; }
            public ModuleSettingsArgument(string name, string description, string validValueDescription)
            {
                Name = name;
                Description = description;
                ValidValueDescription = validValueDescription;
            }

            public CommandParameter GetterParameter { get => new CommandParameter(CommandParameter.ParameterType.TEXT, Name) { Description = "the currently used " + Description }; }
            /// <summary>
            /// ValidValueDescription is appended as is, so it must bring its own leading space, as
            /// ValueSettingHandler's does.
            /// </summary>
            public CommandParameter SetterParameter { get => new CommandParameter(CommandParameter.ParameterType.TEXT, Name) { Description = "the new " + Description + ValidValueDescription }; }
        }
    }
}
