namespace BelneTia.AppFeatures.Types
{
    /// <summary>
    /// wrapper which takes a string based type attribute and turns it into
    /// a numeric key for the packet type attribute.
    /// </summary>
    internal interface IPacketArgumentValue
    {
        /// <summary>
        /// The numeric short value "translated" from the commandArgumentType value
        /// </summary>
        short PacketArgumentValue { get; set; }

        /// <summary>
        /// The related object value "matching" the commandArgumentString
        /// </summary>
        object ObjectValue { get; set; }

        /// <summary>
        /// The requested string based value for the type attribute
        /// </summary>
        string CommandArgumentValue { get; set; }

        /// <summary>
        /// Flag to indicate if the reverse key value mapping was successful or not
        /// </summary>
        bool ValueValid { get; }
    }
}
