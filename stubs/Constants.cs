// Stand-in for the host platform's constants (Telvirex.TWS.Constants): the values the script names,
// and the few the stand-ins need to tell a state apart.
namespace Telvirex.TWS.Constants
{
    public enum ECCoState { NULL, ALERTING, INITIATED, CONNECTED, HOLDING }

    public enum EConnectionState
    {
        NULL, ACTIVE, DELIVERED, ESTABLISHED, QUEUED, HOLDING, HELD, CLEARED,
        FAR_END_QUEUED, FAR_END_CONFERENCE_HELD, CONFERENCE_COMPLETED, FAR_END_CONFERENCE_COMPLETED
    }

    public enum EStateReason { NORMAL }

    public enum EForwardType
    {
        IMMEDIATE_INTERNAL, IMMEDIATE_EXTERNAL, IMMEDIATE_ALL,
        NOREPLY_INTERNAL, NOREPLY_EXTERNAL, NOREPLY_ALL,
        BUSY_INTERNAL, BUSY_EXTERNAL, BUSY_ALL
    }

    public enum ENumMapNumberType { INTERNAL, EXTERNAL }

    public enum EGuidType { USER }

    /// <summary>The codes below 0 that the script and the stand-ins return; 0 is success.</summary>
    public enum EError
    {
        SUCCESS = 0,
        FAILED = -1,
        NO_FREE_CHANNEL = -4,
        NOT_TRANSFERRED = -5,
        NOT_ESTABLISHED = -28,
        ONE_LEG_LEFT = -29,
        PLAY_REFUSED = -200,
        VOICEMAIL_UNAVAILABLE = -251,
        CALLER_CLEARED = -1000,
        PLAY_NOT_STARTED = -2010
    }

    public enum ETWSGlobalName { VoiceTransfer, ActualOutNumber }

    public enum EMediaTWSType { USER, TELVIREX_PRESET }

    public enum EGenericMediaDeviceEventType { DEVICE_CONNECTION_DELIVERED, DEVICE_CONNECTION_CLEARED, PLAY_STOPED }

    public enum EGenericVoiceEvent { STOP_PLAY }

    public enum EDialingPlanRuleType { COMMON }

    public enum EDialingPlanRuleDirection { OUT }

    public enum EProtocol { NULL }

    public enum EMediaProtocol { NULL }

    public enum EVoiceMailType { }

    /// <summary>The applications that users are authorised for, by key.</summary>
    public static class CTwsApplicationsGuids
    {
        public const string RUL = "RUL";
        public const string MAL = "MAL";

        public static string Parse(string application)
        {
            return application;
        }
    }
}
