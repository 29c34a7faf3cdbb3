// Stand-ins for the host platform's two service proxies (Telvirex.TWS.Proxies.Common): the PBX toolkit,
// which holds the calls on each device and diverts them, and the media server, whose channels each take
// one call through answer, play, consultation, transfer, reconnect and clear. A method's int is 0 on
// success, else an EError code.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Telvirex.TWS.Constants;
using Telvirex.TWS.Context;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Logger;

namespace Telvirex.TWS.Proxies.Common
{
    public class CToolkitProxy
    {
        public CGenericCCo[] TWS_QueryCCosByDevice(string token, string device)
        {
            return CContext.Data.Calls.TryGetValue(device, out List<CGenericCCo> calls) ? calls.ToArray() : new CGenericCCo[0];
        }

        public int TWS_DivertCall(string token, string connectionId, string device, string to)
        {
            return Divert(device, to, c => c.m_Connections.Any(l => l.m_connectionId == connectionId));
        }

        public int TWS_DivertCallQueued(string token, string device, string to)
        {
            return Divert(device, to, c => c.m_ccoState == ECCoState.ALERTING);
        }

        public int TWS_SetMessageLight(string token, string device, bool on)
        {
            TWS_Logger.ClTrace.WriteLine("PBX: message light of {0} {1}", device, on ? "on" : "off");
            return 0;
        }

        /// <summary>Takes the call off the device; a media channel number as target hands it to that channel.</summary>
        int Divert(string device, string to, System.Predicate<CGenericCCo> which)
        {
            CContext.Data.Calls.TryGetValue(device, out List<CGenericCCo> calls);
            CGenericCCo call = calls?.Find(which);
            if (call == null)
            {
                return (int)EError.FAILED;
            }
            calls.Remove(call);
            TWS_Logger.ClTrace.WriteLine("PBX: call {0} diverted from {1} to {2}", call.m_ccoId, device, to);
            CContext.Services.Media(call.m_Connections[0].m_domainGuid).Receive(to, call);
            return 0;
        }
    }

    public class CMediaServerProxy
    {
        class CChannel
        {
            public string Id, Number, DomainGuid, CallId;
            public bool Taken;
            public ECCoState State;
            /// <summary>The caller's leg first, then the consultation leg, if any.</summary>
            public List<CGenericConnection> Legs = new List<CGenericConnection>();
        }

        readonly List<CChannel> _channels;

        public CMediaServerProxy()
        {
            _channels = CContext.Data.Domains.SelectMany(d => d.MediaChannels.Select(n => new CChannel { Id = "MSR" + n, Number = n, DomainGuid = d.Guid })).ToList();
        }

        CChannel Channel(string id)
        {
            return _channels.First(c => c.Id == id);
        }

        /// <summary>A call diverted to a channel's number: its caller's leg rings there.</summary>
        public void Receive(string number, CGenericCCo call)
        {
            CChannel channel = _channels.Find(c => c.Number == number);
            if (channel != null)
            {
                CGenericConnection leg = call.m_Connections[0];
                channel.CallId = call.m_ccoId;
                channel.State = ECCoState.ALERTING;
                channel.Legs = new List<CGenericConnection> { new CGenericConnection { m_connectionId = leg.m_connectionId, m_deviceNumber = leg.m_Users[0].m_publicUserNumber, m_Users = leg.m_Users, m_currentState = EConnectionState.DELIVERED } };
            }
        }

        public string[] TWS_GetMediaDeviceNumberListByDomain(string domainGuid)
        {
            return _channels.Where(c => c.DomainGuid == domainGuid).Select(c => c.Number).ToArray();
        }

        public string TWS_GetFreeChannelSessionId(string domainGuid, string application)
        {
            CChannel channel = _channels.Find(c => c.DomainGuid == domainGuid && !c.Taken);
            if (channel == null)
            {
                return "";
            }
            channel.Taken = true;
            return channel.Id;
        }

        public string TWS_GetDeviceNumberToCall(string id)
        {
            return Channel(id).Number;
        }

        public int TWS_AcceptCallFrom(string id, string caller, string device)
        {
            return 0;
        }

        public CGenericMediaDeviceEvent[] TWS_WaitForACallEvent(string id, EConnectionState state, int milliseconds)
        {
            CChannel channel = Channel(id);
            return channel.Legs.Count == 0 ? new CGenericMediaDeviceEvent[0] : Event(id, true, EGenericMediaDeviceEventType.DEVICE_CONNECTION_DELIVERED);
        }

        public int TWS_AnswerCallQueuedAndWaitForEstablished(string id)
        {
            CChannel channel = Channel(id);
            if (channel.Legs.Count == 0)
            {
                return (int)EError.FAILED;
            }
            channel.Legs[0].m_currentState = EConnectionState.ESTABLISHED;
            channel.State = ECCoState.CONNECTED;
            return 0;
        }

        public int TWS_StartPlay(string id, string path)
        {
            TWS_Logger.ClTrace.WriteLine("MEDIA {0}: play {1}", Channel(id).Number, path);
            return 0;
        }

        /// <summary>The play ends while the call is there; once it is gone, the connection is cleared.</summary>
        public CGenericMediaDeviceEvent[] TWS_WaitForVoiceEvent(string id, EGenericVoiceEvent voiceEvent, int milliseconds)
        {
            bool held = Channel(id).Legs.Count > 0;
            return Event(id, held, held ? EGenericMediaDeviceEventType.PLAY_STOPED : EGenericMediaDeviceEventType.DEVICE_CONNECTION_CLEARED);
        }

        public CGenericMediaDeviceEvent[] TWS_WaitForVoiceEventInternal(string id, EGenericVoiceEvent voiceEvent, int milliseconds)
        {
            return TWS_WaitForVoiceEvent(id, voiceEvent, milliseconds);
        }

        public CGenericMediaDeviceEvent[] TWS_WaitForCallEvent(string id, int milliseconds)
        {
            bool held = Channel(id).Legs.Count > 0;
            return Event(id, held, held ? EGenericMediaDeviceEventType.DEVICE_CONNECTION_DELIVERED : EGenericMediaDeviceEventType.DEVICE_CONNECTION_CLEARED);
        }

        public CGenericMediaDeviceEvent[] TWS_WaitForCallEventInternal(string id, int milliseconds)
        {
            return TWS_WaitForCallEvent(id, milliseconds);
        }

        CGenericMediaDeviceEvent[] Event(string id, bool success, EGenericMediaDeviceEventType type)
        {
            return new[] { new CGenericMediaDeviceEvent { _success = success, _eventType = type, _cco = Copy(Channel(id)) } };
        }

        static CGenericCCo Copy(CChannel channel)
        {
            CGenericCCo call = new CGenericCCo { m_ccoId = channel.CallId, m_ccoState = channel.State, m_Connections = channel.Legs.ToArray() };
            return JsonSerializer.Deserialize<CGenericCCo>(JsonSerializer.Serialize(call, CContext.JsonOptions), CContext.JsonOptions);
        }

        public ECCoState TWS_GetDeviceState(string id)
        {
            return Channel(id).State;
        }

        /// <summary>A copy of the channel's call; a ringing consultation leg is answered from then on.</summary>
        public CGenericCCo TWS_QueryCCo(string id)
        {
            CChannel channel = Channel(id);
            CGenericCCo copy = Copy(channel);
            foreach (CGenericConnection leg in channel.Legs.Skip(1).Where(l => l.m_currentState == EConnectionState.DELIVERED))
            {
                leg.m_currentState = EConnectionState.ESTABLISHED;
            }
            return copy;
        }

        public int TWS_ConsultationCallActiveAndWaitForDelivered(string id, string to, int milliseconds)
        {
            return Consult(id, to, EConnectionState.DELIVERED);
        }

        public int TWS_ConsultationCallActiveAndWaitForEstablished(string id, string to, int milliseconds)
        {
            return Consult(id, to, EConnectionState.ESTABLISHED);
        }

        /// <summary>Holds the caller and calls the target, which rings unless it cannot be reached.</summary>
        int Consult(string id, string to, EConnectionState state)
        {
            CChannel channel = Channel(id);
            if (channel.Legs.Count == 0)
            {
                return (int)EError.FAILED;
            }
            channel.Legs[0].m_currentState = EConnectionState.HOLDING;
            channel.State = ECCoState.HOLDING;
            if (CContext.Data.Unreachable.Contains(to))
            {
                TWS_Logger.ClTrace.WriteLine("MEDIA {0}: {1} cannot be reached", channel.Number, to);
                return (int)EError.NOT_ESTABLISHED;
            }
            CGenericUser target = new CGenericUser { m_UserDisplay = to, m_publicUserNumber = to };
            channel.Legs.Add(new CGenericConnection { m_connectionId = channel.Id + "-" + to, m_deviceNumber = to, m_Users = new[] { target }, m_currentState = state });
            return 0;
        }

        /// <summary>Joins the held caller to the answered or ringing target and frees the channel.</summary>
        public int TWS_TransferCallActive(string id)
        {
            CChannel channel = Channel(id);
            CGenericCCo call = Copy(channel);
            int held = CGenericCCo.GetIndexOfHeldConnection(call), active = CGenericCCo.GetIndexOfActiveConnection(call);
            if (held < 0 || active < 0)
            {
                return (int)EError.FAILED;
            }
            TWS_Logger.ClTrace.WriteLine("MEDIA {0}: {1} transferred to {2}", channel.Number, channel.Legs[held].m_deviceNumber, channel.Legs[active].m_deviceNumber);
            Free(channel);
            return 0;
        }

        public int TWS_ReconnectCallActiveAndWaitForEstablished(string id, int milliseconds)
        {
            CChannel channel = Channel(id);
            if (channel.Legs.Count == 0)
            {
                return (int)EError.FAILED;
            }
            channel.Legs.RemoveRange(1, channel.Legs.Count - 1);
            channel.Legs[0].m_currentState = EConnectionState.ESTABLISHED;
            channel.State = ECCoState.CONNECTED;
            return 0;
        }

        /// <summary>Drops the consultation leg if any, else the caller's, which frees the channel.</summary>
        public int TWS_ClearConnectionActive(string id)
        {
            CChannel channel = Channel(id);
            if (channel.Legs.Count > 1)
            {
                TWS_Logger.ClTrace.WriteLine("MEDIA {0}: call to {1} cleared", channel.Number, channel.Legs[1].m_deviceNumber);
                channel.Legs.RemoveAt(1);
                return 0;
            }
            TWS_Logger.ClTrace.WriteLine("MEDIA {0}: call from {1} cleared", channel.Number, channel.Legs.Select(l => l.m_deviceNumber).FirstOrDefault());
            Free(channel);
            return 0;
        }

        static void Free(CChannel channel)
        {
            channel.Legs.Clear();
            channel.State = ECCoState.NULL;
            channel.CallId = null;
            channel.Taken = false;
        }
    }
}
