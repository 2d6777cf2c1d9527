/*
 * Describes a named, typed command argument with an optional description and an optional set of
 * allowed values.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelneTia.Commands
{
    public class CommandParameter
    {
        public enum ParameterType
        {
            INT,
            FLOAT,
            TEXT,
            JSON,
            LIST
        }

        public ParameterType Type { get; private set; }
        public string Name { get; private set; }
        public string Description { get; set; }

        // If set, parameters need to match at least one of the listed ones.
        public IEnumerable<string> ValidValues { get; private set; }

        public CommandParameter(ParameterType type, string name)
        {
            this.Type = type;
            this.Name = name;
        }

        /// <summary>
        /// Rejects null or empty arguments. When ValidValues is set, the argument must equal one
        /// entry exactly, using case-sensitive ordinal comparison.
        /// </summary>
        private bool Check(string argument)
        {
            if ((argument == null) || (argument.Length == 0))
            {
                return false;
            }
            if ((ValidValues != null) && !(ValidValues.Any(value => value.Equals(argument))))
            {
                return false;
            }

            return true;
        }
    }
}
