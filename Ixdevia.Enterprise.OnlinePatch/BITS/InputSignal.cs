using System.Runtime.Serialization;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    /// <summary>
    /// A request for a download: NoSignal starts one, the others act on the current one.
    /// </summary>
    [DataContract]
    public enum InputSignal
    {
        [EnumMember]
        NoSignal,
        [EnumMember]
        Pause,
        [EnumMember]
        Resume,
        [EnumMember]
        Cancel,
        [EnumMember]
        Dispose,
        [EnumMember]
        Shutdown
    }
}
