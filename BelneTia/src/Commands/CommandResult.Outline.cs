using System.Collections;
using System.Collections.Generic;

namespace BelneTia.Commands
{
    /// <summary>
    /// Carries what a handler produced, plus the settings that are in effect once it has run.
    /// </summary>
    public class CommandResult
    {
        /// <summary>
        /// The explicit numeric values make the codes stable if they are stored or compared as
        /// numbers, so reordering or inserting members should keep these values.
        /// </summary>
        public enum CommandResultStatus
        {
            /// <summary>
            /// OK is 0, which is also what default(CommandResultStatus) gives, so a result whose
            /// status was never set reads as successful.
            /// </summary>
            OK = 0x00,                      // command successful
            INVALID_ARGUMENTS = 0x01,       // the command expected other arguments that have been handed in
            /// <summary>
            /// The session layer accepted this request but answered badly. This differs from
            /// INVALID_REQUEST, where it refuses the request.
            /// </summary>
            REQUEST_FAILED    = 0x02,       // the request has been handed into the session layer but the request came back as incomplete or bad values
            INVALID_REQUEST   = 0x03,       // the session layer denied the request.
            NO_DATA           = 0x04        // Some where else we got nothing
        }

        /// <summary>
        /// The command result status after the command has finished.
        /// </summary>
        public CommandResultStatus Status { get; }

        /// <summary>
        /// The result value if any is available.
        /// </summary>
        public object Result { get; }

        /// <summary>
        /// Basic status informatoin to indicate what the result object means.
        /// </summary>
        public string StatusText { get; }
        
        /// <summary>
        /// An enumeration of all lines needed if we need to output multi line text. This is a special case to 
        /// not embedd line breaks in the Data object if not necessary
        /// </summary>
        public IEnumerable<string> OutputLines { get; }

        /// <summary>
        /// Gets the Output text, in case there is any
        /// </summary>
        public string Output { get; }

        /// <summary>
        /// Hold a reference to the called command.
        /// </summary>
        public CommandDefinition CalledCommand { get; set; }

        /// <summary>
        /// When the command has been executed, the used command settings might have changed, so we update it here.
        /// </summary>
        public CommandSettings CurrentCommandSettings { get; set; }
    }
}
