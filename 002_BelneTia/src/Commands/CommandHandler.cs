using System.Collections.Generic;
using System.Dynamic;
using BelneTia.RemoteControl;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;

namespace BelneTia.Commands
{
    /// <summary>
    /// This class handles all the commands given into the terminal. 
    /// </summary>
    public class CommandHandler
    {
        /// <summary>
        /// Every input produces the "Terminate" error with empty data.
        /// </summary>
        public CommandResult HandleCommand(string input)
        {
            return new CommandResult
            {
                Data = new { },
                PrintableError = "Terminate"
            };
        }

        public ICommands CommandClient { get; }

        public CommandSettings CurrentCommandSettings { get; }

        public bool UseAdvancedCommands { get; }

        public bool UseStorageCommands { get; }

        /// <summary>
        /// Plain records serialized with lowercase names matching the chat API JSON fields.
        /// </summary>
        public class AIAssistant: ICommands
        {
            public AIAssistant()
            {
            }

            public class AIFunctionCall
            {
                public string name { get; set; }

                public Dictionary<string, string> arguments { get; set; }
            }

            public class AIToolCall
            {
                public AIFunctionCall function { get; set; }
            }

            public class AIChatMessage
            {
                public string role { get; set; }
                public string content { get; set; }
                public IEnumerable<AIToolCall> tool_calls { get; set; }
            }

            public class AIChatRequest
            {
                public string model { get; set; }
                public IEnumerable<AIChatMessage> messages { get; set; }
                public IEnumerable<PydanticEntry> tools { get; set; }
            }

            public class AIChatResponse
            {
                public string model { get; set; }
                public string created_at { get; set; }
                public AIChatMessage message { get; set; }
            }

            /// <summary>
            /// Getter-only with no constructor, so these stay null after deserialization and
            /// serialize as null.
            /// </summary>
            public class PydanticProperty
            {
                public string type { get; }
                public string description { get; }
            }
            public class PydanticParameters
            {
                public string type { get; }
                public IEnumerable<string> required { get; }
                public Dictionary<string, PydanticProperty> properties { get; }
            }
            public class PydanticFunction
            {
                public string name { get; }
                public string description { get; }
                public PydanticParameters Parameters { get; }
            }
            public class PydanticEntry
            {
                public string type { get; }
                public PydanticFunction function { get; }
            }

            /// <summary>
            /// Settable at runtime; nothing shown reads it.
            /// </summary>
            public bool AISafeMode { get; set; }
            public string Model { get; }

            public IEnumerable<CommandDefinition> Commands {  get; }
        }


        public class CommandRequest
        {
            public CommandDefinition Command { get; }
            public IEnumerable<string> Arguments { get; }
            

            /// <summary>
            /// Ignores Arguments and always reports "Done" with empty data.
            /// </summary>
            public CommandResult Run()
            {
                
                return new CommandResult()
                {
                    Data = new { },
                    PrintableError = "Done"
                };
            }
        }
    }
}
