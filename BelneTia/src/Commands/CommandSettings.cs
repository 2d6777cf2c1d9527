/*
 * Formatting options: a path separator, space by default, and a broadcast flag.
 */
namespace BelneTia.Commands
{
    public class CommandSettings
    {
        public char Separator { get; set; } = ' ';
        public bool BroadcastMode { get; set; } = false;
    }
}
