/*
 * Declares ConnectionState as a DataContract enum with serializable members, and ChatType in the
 * EventsWS namespace.
 */
using System.Runtime.Serialization;
namespace Hubs
{
    [DataContract]
    public enum ConnectionState
    {
        /// <summary>
        /// Disconnected is the first member, so it is the default value.
        /// </summary>
        [EnumMember()]
        Disconnected,
        [EnumMember()]
        Connecting,
        [EnumMember()]
        Connected,
    }
}
namespace EventsWS
{
    /// <summary>
    /// Chat kinds: staff, group and single.
    /// </summary>
    public enum ChatType
    {
        [EnumMember()]
        StaffChat,
        [EnumMember()]
        GroupChat,
        [EnumMember()]
        SingleChat,
    }
}
