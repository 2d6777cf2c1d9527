/*
 * Defines a value held as a short packet number, an object and a command-argument string, with a
 * read-only validity flag.
 */
using BelneTia.Commands;
using BelneTia.RemoteControl;

namespace BelneTia.AppFeatures.Types
{
    internal interface IPacketArgumentValue
    {
        public short PacketArgumentValue { get; set; }
        public object ObjectValue { get; set; }
        public string CommandArgumentValue { get; set; }
        public bool ValueValid { get; }
    }
}
