// The host's part, as the rules server plays it: loads the platform data, builds the incoming call as
// the PBX reports it, puts it on the called device and starts one TWS_MainScriptRUL on it.
using System;
using System.Collections.Generic;
using System.Linq;
using Telvirex.Script;
using Telvirex.TWS.Constants;
using Telvirex.TWS.Context;
using Telvirex.TWS.Database;
using Telvirex.TWS.GenericClass;

namespace Telvirex.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Host <data.json> <called device> <caller number> [diverting number]");
                return 2;
            }
            // CContext.Load must run before Start, because IncomingCall reads both
            // CContext.Database and CContext.Data.
            CContext.Load(args[0]);
            // The fourth argument is optional; without it the diverting number is null and the
            // call has no redirected user.
            Start(args[1], args[2], args.Length > 3 ? args[3] : null);
            return 0;
        }

        /// <summary>One incoming call on device, on the platform loaded.</summary>
        public static void Start(string device, string caller, string diverting)
        {
            CGenericCCo call = IncomingCall(device, caller, diverting);
            TWS_MainScriptRUL script = new TWS_MainScriptRUL();
            Console.WriteLine("TWS_MainScriptRUL " + script.getVersion());
            // The current tick count is appended as the last segment, so the parameters end like
            // "...;RedList=False;<ticks>".
            script.StartScript(Parameters(call) + ";" + DateTime.Now.Ticks, call);
        }

        /// <summary>The call ringing on the device, put there at the PBX.</summary>
        public static CGenericCCo IncomingCall(string device, string caller, string diverting)
        {
            // The contact owning a device with this number gives the connection its user and
            // domain Guids.
            CContact owner = CContext.Database.Queryable<CContact>().First(c => c.Devices.Any(d => d.Number == device));
            CGenericUser callerUser = new CGenericUser { m_UserDisplay = caller, m_publicUserNumber = caller };
            // A null diverting number leaves genericLastRedirectedUser null, which Parameters
            // turns into an empty User2 value.
            CGenericUser divertingUser = diverting == null ? null : new CGenericUser { m_UserDisplay = diverting, m_publicUserNumber = diverting };
            CGenericConnection connection = new CGenericConnection
            {
                m_connectionId = Guid.NewGuid().ToString(),
                m_deviceNumber = device,
                m_connectionDirection = "INCOMING",
                m_Users = new[] { callerUser },
                genericLastRedirectedUser = divertingUser,
                m_userGuid = owner.Guid,
                m_domainGuid = owner.DomainGuid,
                m_currentState = EConnectionState.DELIVERED
            };
            // The call carries exactly one connection, which is why Parameters reads index 0 and
            // reports ConnIndex=0.
            CGenericCCo call = new CGenericCCo { m_ccoId = Guid.NewGuid().ToString(), m_ccoState = ECCoState.ALERTING, m_Connections = new[] { connection } };
            // The first call on a device creates its list, and any later call on that device is
            // appended to the same list.
            if (!CContext.Data.Calls.ContainsKey(device))
            {
                CContext.Data.Calls[device] = new List<CGenericCCo>();
            }
            CContext.Data.Calls[device].Add(call);
            return call;
        }

        /// <summary>The script's parameters for the call, without the closing tick count.</summary>
        public static string Parameters(CGenericCCo call)
        {
            CGenericConnection c = call.m_Connections[0];
            string caller = c.m_Users[0].m_publicUserNumber;
            // RedList is true only when the owner's user Guid has a list that contains the
            // caller's number; a missing list gives false.
            bool redList = CContext.Data.RedLists.TryGetValue(c.m_userGuid, out List<string> list) && list.Contains(caller);
            // For a call without a diverting number, the string holds ";User2=;UserGuid=", and the
            // bool prints as True or False.
            return "Id=" + call.m_ccoId + ";State=" + call.m_ccoState + ";Device=" + c.m_deviceNumber + ";CnId=" + c.m_connectionId
                + ";CnDir=" + c.m_connectionDirection + ";User1=" + caller + ";User2=" + c.genericLastRedirectedUser?.m_UserDisplay
                + ";UserGuid=" + c.m_userGuid + ";DomainGuid=" + c.m_domainGuid + ";ConnIndex=0;RedList=" + redList;
        }
    }
}
