namespace BelneTia.Commands
{
    /// <summary>
    /// One shared settings object that results hand back, possibly changed, after a command runs.
    /// It switches how commands are shown and dispatched.
    /// </summary>
    public class CommandSettings
    {
        /// <summary>
        /// Allow to set a full path separator - always good to be flexible, if we ever need it, especially for 
        /// deep nested paths in the remote server - such as skinned droplets and so on. If for instance a module wants
        /// to work with . and _ this might be needed - at least in this context.
        /// </summary>
        public char Separator { get; set; }

        /// <summary>
        /// Broadcast mode means that the commands are sent to all sessions at the same time - at least
        /// this is the approach.
        /// </summary>
        public bool BroadcastMode { get; set; }
    }
}
