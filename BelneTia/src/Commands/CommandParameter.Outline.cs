using System;
using System.Collections.Generic;

namespace BelneTia.Commands
{
    /// <summary>
    /// Describes one argument, or a return value, by its name, its expected data type and, for
    /// lists, the allowed choices.
    /// </summary>
    public class CommandParameter
    {
        /// <summary>
        /// This tells the frontend how to read or check a value. The handler still receives every
        /// argument as a plain string.
        /// </summary>
        public enum ParameterType
        {
            INT,      // INTEGER
            FLOAT,    // FLOATING POINT NUMBER
            TEXT,     // TEXT INPUT
            JSON,     // JSON DATA
            /// <summary>
            /// Only for LIST does ValidValues carry meaning. The other types leave the choices
            /// open.
            /// </summary>
            LIST      // A LIST OF VALUES WHERE THE COMMAND ALLOWS A SELECTION
        }

        /// <summary>
        /// The data type of the parameter and what the command expects. text, int, json etc.
        /// </summary>
        public ParameterType Type { get; }

        /// <summary>
        /// The name of the field we expect for this parameter. lat, long, temperature etc.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Optional descriptive text for the parameter object.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Only necessary if the parameter is using the type list. This can be used to pre define and restrict 
        /// arguments for a command.
        /// </summary>
        public IEnumerable<string> ValidValues { get; }
    }
}
