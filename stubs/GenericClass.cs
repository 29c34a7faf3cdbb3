// Stand-in for the host platform's call classes (Telvirex.TWS.GenericClass): a call, its legs and their users.
using System;
using Telvirex.TWS.Constants;

namespace Telvirex.TWS.GenericClass
{
    public class CGenericUser
    {
        public string m_UserDisplay;
        public string m_publicUserNumber;
    }

    public class CGenericConnection
    {
        public string m_connectionId;
        public string m_deviceNumber;
        public string m_connectionDirection;
        public CGenericUser[] m_Users;
        public CGenericUser genericLastRedirectedUser;
        public string m_userGuid;
        public string m_domainGuid;
        public EConnectionState m_currentState;
        public EStateReason m_currentReason;
    }

    public class CGenericMediaDeviceEvent
    {
        public bool _success;
        public EGenericMediaDeviceEventType _eventType;
        public CGenericCCo _cco;
    }

    public class CGenericCCo
    {
        public string m_ccoId;
        public ECCoState m_ccoState;
        public CGenericConnection[] m_Connections;

        /// <summary>The first leg that is held or holding; -1 when none.</summary>
        public static int GetIndexOfHeldConnection(CGenericCCo cco)
        {
            return IndexOfLegIn(cco, EConnectionState.HELD, EConnectionState.HOLDING);
        }

        /// <summary>The first leg that is ringing or answered; -1 when none.</summary>
        public static int GetIndexOfActiveConnection(CGenericCCo cco)
        {
            return IndexOfLegIn(cco, EConnectionState.DELIVERED, EConnectionState.ESTABLISHED);
        }

        public static CGenericConnection GetActiveConnection(CGenericCCo cco)
        {
            int index = GetIndexOfActiveConnection(cco);
            return index < 0 ? null : cco.m_Connections[index];
        }

        public static bool IsOnLikelyHeldState(CGenericCCo cco)
        {
            return GetIndexOfLikelyHeldConnection(cco) >= 0;
        }

        public static int GetIndexOfLikelyHeldConnection(CGenericCCo cco)
        {
            return GetIndexOfHeldConnection(cco);
        }

        static int IndexOfLegIn(CGenericCCo cco, params EConnectionState[] states)
        {
            if (cco == null || cco.m_Connections == null)
            {
                return -1;
            }
            return Array.FindIndex(cco.m_Connections, c => c != null && Array.IndexOf(states, c.m_currentState) >= 0);
        }
    }
}
