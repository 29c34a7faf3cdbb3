/*
 * Decides, for one incoming call to an authorized user, whether and when to forward it under the
 * user's forwarding rule. StartScript reads call data from a parameter string and, when given, a
 * live call object. It loads the user's settings, classes the caller as internal or external,
 * finds a rule and rejects forward chains that loop back. Immediate rules forward at once,
 * no-reply rules poll the device's calls in 3-second slots until the wait runs out, and busy rules
 * forward only when the device also has a holding call. Forwarding either diverts the call
 * directly or sends it to a media-server channel that plays the rule's message and then clears,
 * transfers (falling back to the emergency number) or hands over to voice mail. Per-call state
 * sits in instance fields set by StartScript, while the media-device number cache is static and
 * shared.
 */
using System;

using Telvirex.TWS.Context;

using Telvirex.TWS.Constants;
using Telvirex.TWS.Database;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Logger;
using Telvirex.TWS.Proxies.Common;

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Telvirex.Script
{
    /// <summary>
    /// Summary description for TWS_MainScriptRUL.
    /// </summary>
    public class TWS_MainScriptRUL : MarshalByRefObject
    {
        /// <summary>
        /// Call identifiers. The parsed parameter string sets them first, then the live call
        /// object, when one is given, overwrites _id, _state, _device, _cnDir and _cnId. Values
        /// taken from the call object hold enum names as text for _state and _cnDir.
        /// </summary>
        public string _device;
        public string _id;
        public string _state;
        public string _cnDir;
        public string _cnId;
        public string _callLogId;

        
        /// <summary>
        /// Re-reads the CONSIDERREDLIST parameter for this user and application on every access,
        /// passing the last value as the default, and stores the answer back in _considerRedList,
        /// which starts as true. StartScript reads it only after _userGuid and _app are set.
        /// </summary>
        bool ConsiderRedList 
        { 
            get 
            {
                _considerRedList = CContext.Controllers.Parameters.GetValue("CONSIDERREDLIST", _considerRedList, _userGuid, _app);
                return _considerRedList;
            }
        }

        /// <summary>
        /// Index of the connection whose fields the call-object overload copies. It comes only from
        /// the ConnIndex entry of the parameter string and stays 0 when that entry is missing.
        /// </summary>
        int _connIndex;
        
        /// <summary>
        /// Calling party number: the display text of the connection's first user, or User1 from the
        /// parameters. It drives the internal/external decision, the media-device check, the rule
        /// lookup, the caller comparison in the no-reply poll and every trace prefix.
        /// </summary>
        public string _callerNber;        
        public string _callerNberGuid;

        /// <summary>
        /// Display text of the last user who redirected the call, or User2 from the parameters. The
        /// rule lookup and the circular-forward check receive it as the second calling number.
        /// </summary>
        public string _contactNberWhoDivert;        
        public string _contactNberWhoDivertGuid;

        /// <summary>
        /// Guid of the user whose device received the call. Authorization, parameter values, rule
        /// lookup, token lookup and contact loading are all keyed by it.
        /// </summary>
        public string _userGuid;
        /// <summary>
        /// Toolkit token for _userGuid, filled on first use by GetTokenGuid and reused by every
        /// later toolkit call of this instance.
        /// </summary>
        string _userTokenGuid;
        /// <summary>
        /// RedList entry of the parameter string. When it is true and ConsiderRedList is also true,
        /// StartScript skips the message path and diverts the call directly.
        /// </summary>
        bool _redList;

        /// <summary>
        /// Contact record of the called user. StartScript loads it only when the user is in the RUL
        /// authorized list and stops when it stays null. TWS_DivertCall, TWS_DivertCallQueued,
        /// TWS_QueryCCosByDevice and NormalizeNumber dereference it, so they depend on that load.
        /// </summary>
        CContact _userTWSObj;
        /// <summary>
        /// INTERNAL or EXTERNAL, set in StartScript from the caller number's length. Every hop of
        /// DectectCircularForward reuses it unchanged.
        /// </summary>
        ENumMapNumberType _userNumType;
        string _domainGuid;
        /// <summary>
        /// Moment used for the rule lookup in StartScript. DectectCircularForward evaluates each
        /// hop's rule at this same moment, so all hops are judged against one point in time.
        /// </summary>
        DateTime _theDate; 

        /// <summary>
        /// Session id of the media-server channel taken in PlayMessageAndTransferTo. The transfer,
        /// reconnect and clearing helpers all act on this session.
        /// </summary>
        string _msrId;
        /// <summary>
        /// Number that reaches the channel, used as the divert target for the caller.
        /// TWS_TransferOnState and TWS_TransferEstablished run their follow-up transfer checks only
        /// when it is not empty.
        /// </summary>
        string _msrNumber;
	
	/// <summary>
	/// Application guid for RUL. StartScript parses it before the first parameter read, and it is
	/// passed with every GetValue call.
	/// </summary>
	string _app;

        string version = "1.0.1";
        /// <summary>
        /// Emergency fallback number. StartScript overwrites it from EMERGENCYNUMBER, using this
        /// value as the default. TransferToENumber falls back to "9" again when the setting comes
        /// back empty.
        /// </summary>
        string _ENBER = "9";
        /// <summary>
        /// Number of transfer attempts to the emergency number, read from EMERGENCYNUMBERCALLTIMES.
        /// With the default 2, TransferToENumber tries at most twice and clears the call after an
        /// announcement on the second failure.
        /// </summary>
        int _ENBERCALLTIMES = 2;
        /// <summary>
        /// Read from TRANSFERVERIFICATION and passed as isEstablished to TWS_TransferOnState. When
        /// true, that method waits for the target to reach ESTABLISHED instead of DELIVERED before
        /// it treats the transfer as done.
        /// </summary>
        bool _TRANSFERVERIFICATION = false;
        EVoiceMailType _VOICEMAILTYPE;
        /// <summary>
        /// Maximum number of forward hops DectectCircularForward follows. With 2 it detects only
        /// chains that return to the original device within two rules.
        /// </summary>
        int _CIRCULARLEVEL = 2;
        
        /// <summary>
        /// StartScript reads the parameter in seconds and stores milliseconds here, so during the
        /// no-reply wait the default is 15000.
        /// </summary>
        int _WAITTIMENOREPLY = 15;  // default 15 secondes
        
        /// <summary>
        /// Dial prefix put before the user's first device number when voice mail is reached through
        /// an external facility. An empty prefix, combined with no MAL authorization, makes
        /// PlayMessageAndTransferTo return -251.
        /// </summary>
        string _FACILITYFORWARDTOMSG = "*34";
        bool _considerRedList = true;

        /// <summary>
        /// Media-server device numbers per domain guid, shared by every instance in the process.
        /// All reads and writes after creation lock on the dictionary itself.
        /// </summary>
        static Dictionary<string, List<string>> _domainDevicesNumberDic;

        EProtocol _userDefaultProtocole;
        EMediaProtocol _userDefaultMediaProtocole;
        /// <summary>
        /// DeleteTmpRecord loops until this becomes true, then deletes each recording path below
        /// that differs from FileToRecStored.
        /// </summary>
        bool _startDelete = false;
        string FileToRecMp3, FileToRecWav, FileToRecSpx, FileToRecStored;

        /// <summary>
        /// Creates the shared cache the first time an instance is built. Later instances reuse the
        /// same dictionary and the numbers already cached in it.
        /// </summary>
        public TWS_MainScriptRUL()
        {
            if (_domainDevicesNumberDic == null)
            {
                _domainDevicesNumberDic = new Dictionary<string, List<string>>();
            }
        }

        /// <summary>
        /// Copies call data from the connection at connIndex of the live call object, overwriting
        /// what the parameter string set; an index outside m_Connections throws, which StartScript
        /// catches. _callerNber gets the first user's display text and _contactNberWhoDivert the
        /// last redirected user's display text, but only when the call object carries them.
        /// Otherwise the parsed values stay.
        /// </summary>
        public void ScriptGetParameters(int connIndex, CGenericCCo cco)
        {
            _id = cco.m_ccoId;
            _state = cco.m_ccoState.ToString();
            _device = cco.m_Connections[connIndex].m_deviceNumber;
            _cnDir = cco.m_Connections[connIndex].m_connectionDirection.ToString();
            _cnId = cco.m_Connections[connIndex].m_connectionId;
		if(cco.m_Connections[connIndex].m_Users!=null && cco.m_Connections[connIndex].m_Users.Length > 0 )
		{
			_callerNber = cco.m_Connections[connIndex].m_Users[0].m_UserDisplay;
		}
            // The redirecting user is copied only when the user list exists as well, even though
            // it is read from genericLastRedirectedUser.
            if (cco.m_Connections[connIndex].m_Users != null && cco.m_Connections[connIndex].genericLastRedirectedUser != null)
            {
                _contactNberWhoDivert = cco.m_Connections[connIndex].genericLastRedirectedUser.m_UserDisplay;
            }

            _userGuid = cco.m_Connections[connIndex].m_userGuid;
            _domainGuid = cco.m_Connections[connIndex].m_domainGuid;

            TWS_Logger.ClTrace.WriteLine("m_Id: {0}", _id);
            TWS_Logger.ClTrace.WriteLine("m_Device: {0}", _device);
            TWS_Logger.ClTrace.WriteLine("m_State: {0}", _state);
            TWS_Logger.ClTrace.WriteLine("m_CnDir: {0}", _cnDir);
            TWS_Logger.ClTrace.WriteLine("m_User: {0}", _callerNber);
            TWS_Logger.ClTrace.WriteLine("m_User2: {0}", _contactNberWhoDivert);
            TWS_Logger.ClTrace.WriteLine("m_UserGuid= {0}", _userGuid);
            TWS_Logger.ClTrace.WriteLine("m_DomainGuid= {0}", _domainGuid);
        }

        /// <summary>
        /// Parses "Key=Value" entries separated by ';', for example
        /// "CnId=12;Device=1234;ConnIndex=1". Each entry is matched by substring search in a fixed
        /// order and the first key found wins, so CallLogId and CnId are tested before Id, and
        /// User1Guid and User2Guid before User1 and User2. The value is the text between the first
        /// and second '='. A matched entry without '=' throws. Entries matching no key, such as the
        /// trailing tick count StartScript reads, are ignored.
        /// </summary>
        public void ScriptGetParameters(string parameters)
        {
            string[] parametersList = parameters.Split(";".ToCharArray());
            string[] parameter;
            TWS_Logger.ClTrace.WriteLine("");
            for (int i = 0; i < parametersList.Length; i++)
            {
                string p = parametersList[i];
                if (p.IndexOf("CallLogId") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _callLogId = parameter[1];
                }
                else if (p.IndexOf("CnId") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _cnId = parameter[1];
                }
                else if (p.IndexOf("Device") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _device = parameter[1];
                }
                else if (p.IndexOf("State") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _state = parameter[1];
                }
                else if (p.IndexOf("Id") >= 0)
                {
                    // Reached only for entries without CallLogId or CnId, since both contain "Id".
                    parameter = p.Split("=".ToCharArray());
                    _id = parameter[1];
                }
                else if (p.IndexOf("CnDir") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _cnDir = parameter[1];
                }
                else if (p.IndexOf("User1Guid") >= 0)
                {
                    // This test must stay before the User1 test, because "User1" also occurs
                    // inside "User1Guid"; the same holds for User2Guid and User2.
                    parameter = p.Split("=".ToCharArray());
                    _callerNberGuid = parameter[1];
                }
                else if (p.IndexOf("User1") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _callerNber = parameter[1];
                }
                else if (p.IndexOf("User2Guid") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _contactNberWhoDivertGuid = parameter[1];
                }
                else if (p.IndexOf("User2") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _contactNberWhoDivert = parameter[1];
                }
                else if (p.IndexOf("UserGuid") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _userGuid = parameter[1];
                }
                else if (p.IndexOf("DomainGuid") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    _domainGuid = parameter[1];
                }
                else if (p.IndexOf("ConnIndex") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    // Convert.ToInt32 throws on a non-numeric value. The exception ends
                    // StartScript through its outer catch, before any rule is read.
                    _connIndex = Convert.ToInt32(parameter[1]);
                }
                else if (p.IndexOf("RedList") >= 0)
                {
                    parameter = p.Split("=".ToCharArray());
                    // Convert.ToBoolean accepts "True" or "False" in any letter case; other text
                    // throws into StartScript's catch.
                    _redList = Convert.ToBoolean(parameter[1]);
                }
            }

            TWS_Logger.ClTrace.WriteLine("m_Id: {0}", _id);
            TWS_Logger.ClTrace.WriteLine("m_CnId: {0}", _cnId);
            TWS_Logger.ClTrace.WriteLine("m_CallLogId: {0}", _callLogId);
            TWS_Logger.ClTrace.WriteLine("m_Device: {0}", _device);
            TWS_Logger.ClTrace.WriteLine("m_State: {0}", _state);
            TWS_Logger.ClTrace.WriteLine("m_CnDir: {0}", _cnDir);
            TWS_Logger.ClTrace.WriteLine("m_User: {0}", _callerNber);
            TWS_Logger.ClTrace.WriteLine("m_User2: {0}", _contactNberWhoDivert);
            TWS_Logger.ClTrace.WriteLine("m_UserGuid= {0}", _userGuid);
            TWS_Logger.ClTrace.WriteLine("m_DomainGuid= {0}", _domainGuid);
            TWS_Logger.ClTrace.WriteLine("m_connIdex= {0}", _connIndex);
            TWS_Logger.ClTrace.WriteLine("m_redList= {0}", _redList);
        }

        public string getVersion()
        {
            return version;
        }

        /// <summary>
        /// Only writes an empty trace line; the event object is not inspected.
        /// </summary>
        public void onMediaDeviceEvent(object objEvent)
        {
            TWS_Logger.ClTrace.WriteLine("");
        }

        /// <summary>
        /// Returns the token guid for _userGuid, fetching it once and caching it in _userTokenGuid.
        /// Nothing is fetched while _userGuid is blank. A failed lookup is logged and the cached
        /// value, possibly null, is returned, so the next call tries the lookup again.
        /// </summary>
        string GetTokenGuid()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_userTokenGuid) && !string.IsNullOrWhiteSpace(_userGuid))
                {
                    _userTokenGuid = CContext.Controllers.Tokens.GetTokenByUser(_userGuid).Guid;
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("{0}", ex.Message);
            }

            return _userTokenGuid;
        }

        /// <summary>
        /// The device-number lists are cached in a static dictionary shared by every instance,
        /// keyed by this instance's _domainGuid. The domainGuid argument is only parsed: a value
        /// that is not a GUID throws, and the method returns false. When the cached list is empty,
        /// this call starts a fetch, waits up to 500 ms for it, and answers from the list then; a
        /// fetch still running after that answers false here and serves later calls. If the service
        /// returns no numbers, the list stays empty and every call fetches again.
        /// </summary>
        bool IsDeviceNumberInMediaDevicesList(string domainGuid, string deviceNumber)
        {
            bool result = false;
            bool hasToFill = false;
            try
            {
                Guid g = new Guid(domainGuid);

                if(_domainDevicesNumberDic == null)
                {
                    _domainDevicesNumberDic = new Dictionary<string,List<string>>();
                }
                lock (_domainDevicesNumberDic)
                {
                    if (!_domainDevicesNumberDic.ContainsKey(_domainGuid))
                    {
                        _domainDevicesNumberDic.Add(_domainGuid, new List<string>());
                    }
                    if (_domainDevicesNumberDic[_domainGuid] == null || _domainDevicesNumberDic[_domainGuid].Count == 0)
                    {
                        hasToFill = true;
                    }
                    else
                    {
                        result = _domainDevicesNumberDic[_domainGuid].Contains(deviceNumber);
                    }
                }

                if (hasToFill)
                {
                    // Runs on a pool thread with the domain guid as its state. Exceptions are
                    // caught and logged inside the action, so the task never faults and the Wait
                    // below does not rethrow them.
                    Action<object> actionInit = (obj) =>
                    {
                        try
                        {
                            string[] devices = CContext.Services.Media(obj as string).TWS_GetMediaDeviceNumberListByDomain((obj as string));

                            if (devices != null && devices.Length > 0)
                            {
                                lock (_domainDevicesNumberDic)
                                {
                                    // Appends under the same lock the readers use. A result that
                                    // arrives after the 500 ms wait still lands in the shared list
                                    // for later calls.
                                    _domainDevicesNumberDic[_domainGuid].AddRange(devices);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TWS_Logger.CLogger.Error(ex);
                        }
                    };

                    Task initTask = new Task(actionInit, _domainGuid);

                    initTask.Start();
                    // Waits at most 500 ms, then answers from the numbers fetched so far.
                    initTask.Wait(500);
                    lock (_domainDevicesNumberDic)
                    {
                        result = _domainDevicesNumberDic[_domainGuid].Contains(deviceNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Entry point for one call event; obj is used as the call object only when it is a
        /// CGenericCCo. The order is: parameters, authorization, per-user settings, caller
        /// classification, media-device check, rule lookup, circular check, and then the rule's
        /// forward type decides whether to forward. Any exception is written to the event log and
        /// the trace. The early returns for unauthorized users and media-server callers skip the
        /// closing trace lines, and the circular-rule return writes its own.
        /// </summary>
        public void StartScript(string parameters, object obj)
        {
            CGenericCCo cco = null;
            CGenericCCo[] ccos;
            bool forwardToVT = false;
            long tick1 = 0, tick2 = 0;
            TimeSpan tsp;
            DateTime t1, t2;
            string userId = string.Empty;

            CRule rule = null;
            CResult<CRule> res;
            int error;
            string[] authorizedGuids;
            List<string> authorizedUsersGuid = null;

            TWS_Logger.ClTrace.WriteLine("");
            if (obj is CGenericCCo)
            {
                cco = (CGenericCCo)obj;
            }
            try
            {
                if (cco != null)
                {
                    // The string parameters are read first because they set _connIndex, which picks
                    // the connection used for the live call object. Values found on the call
                    // object then replace the parsed ones.
                    ScriptGetParameters(parameters);
                    ScriptGetParameters(_connIndex, cco);
                }
                else
                {
                    // Without a live call object, only the parsed parameter values are used.
                    ScriptGetParameters(parameters);
                }

                string[] parametersList = parameters.Split(";".ToCharArray());
                // The last ';' entry must be a tick count, and a non-numeric value throws into the
                // outer catch. It serves only the duration trace after the rule lookup.
                tick1 = Convert.ToInt64(parametersList[parametersList.Length - 1]);

                // _app must be set here because every parameter read below passes it.
                _app = CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.RUL);
                // Check that the agent is authorized for this service
                authorizedGuids = CContext.Controllers.Authorizations.GetAuthorizedUsersGuidsBySomething(CTwsApplicationsGuids.RUL, EGuidType.USER);

                if (authorizedGuids != null)
                {
                    authorizedUsersGuid = new List<string>(authorizedGuids);
                }
                if (authorizedUsersGuid != null && authorizedUsersGuid.Count > 0)
                {
                    // Find returns null when the user is not in the list. The check below treats
                    // that the same as an empty list, and _userTWSObj then stays null.
                    userId = authorizedUsersGuid.Find(s => s == _userGuid);
                }


                if (userId != null && userId != string.Empty)
                {
                    _userTWSObj = CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.Guid == _userGuid);
                }
                // _userTWSObj is null both for users outside the RUL authorized list and for
                // authorized users without a contact record. Either case ends the script here.
                if (_userTWSObj == null)
                {
                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  UnAuthorized: user is not in rules group");
                    return;
                }

                // Time before reading for the RULES
                t1 = DateTime.Now;

                // Each setting is read for this user and application, with the field's current
                // value as the default, so unset parameters keep the values declared on the
                // fields.
                _TRANSFERVERIFICATION = CContext.Controllers.Parameters.GetValue("TRANSFERVERIFICATION", _TRANSFERVERIFICATION, _userGuid, _app);

                _ENBER = CContext.Controllers.Parameters.GetValue("EMERGENCYNUMBER", _ENBER, _userGuid, _app);
                _ENBERCALLTIMES = CContext.Controllers.Parameters.GetValue("EMERGENCYNUMBERCALLTIMES", _ENBERCALLTIMES, _userGuid, _app);
                _CIRCULARLEVEL = CContext.Controllers.Parameters.GetValue("CIRCULARLEVEL", _CIRCULARLEVEL, _userGuid, _app);
                // The parameter is in seconds and is multiplied to milliseconds here; for example,
                // 20 becomes 20000, which the no-reply schedule then splits into 3000 ms slots.
                _WAITTIMENOREPLY = 1000 * CContext.Controllers.Parameters.GetValue("WAITTIMENOREPLY", _WAITTIMENOREPLY, _userGuid, _app);
                _FACILITYFORWARDTOMSG = CContext.Controllers.Parameters.GetValue("FACILITYFORWARDTOMSG", _FACILITYFORWARDTOMSG, _userGuid, _app);


                // Time after reading for the RULES
                t2 = DateTime.Now;

                tsp = t2 - t1;
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  getting params took " + tsp.TotalSeconds + " s");

                // A caller number that is empty after removing '*' characters, or whose full
                // length exceeds the internal dialing plan length, counts as external. With the
                // default length 4, "1234" is internal, "*1234" (length 5) is external, and "**"
                // is external. A null _callerNber throws here into the outer catch.
                if (string.IsNullOrEmpty(_callerNber.Trim(new char[] { '*' })) || _callerNber.Length > GetInternalDialingPlanLength())
                {
                    _userNumType = ENumMapNumberType.EXTERNAL;
                }
                else
                {
                    _userNumType = ENumMapNumberType.INTERNAL;
                }
                // Only internal callers are compared with the domain's media-device numbers. A
                // match stops the script without forwarding. A failure of the check itself is
                // logged and the script goes on as if no match was found.
                if (_userNumType == ENumMapNumberType.INTERNAL)
                {
                    try
                    {
                        if (IsDeviceNumberInMediaDevicesList(_domainGuid, _callerNber))
                        {
                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Script aborted - it's a call from Mediaserver");
                            return;
                        }
                    }
                    catch (Exception exIsDeviceNumberInMediaDevicesList)
                    {
                        TWS_Logger.ClTraceEvt.WriteEvt("usrDev=" + _device + "-contactNber=" + _callerNber + " - IsDeviceNumberInMediaDevicesList - device {3} - Exception : {0}\n{1}\n{2}", EventLogEntryType.Error,
                            exIsDeviceNumberInMediaDevicesList.Message, exIsDeviceNumberInMediaDevicesList.Source, exIsDeviceNumberInMediaDevicesList.StackTrace, _device);
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - IsDeviceNumberInMediaDevicesList - device {3} - Exception: {0}\n{1}\n{2}",
                            exIsDeviceNumberInMediaDevicesList.Message, exIsDeviceNumberInMediaDevicesList.Source, exIsDeviceNumberInMediaDevicesList.StackTrace, _device);
                    }
                }

                _theDate = DateTime.Now;

                // Finds the rule for this user, moment, caller, redirecting number and number
                // type. A null result, or a null Result inside it, means no rule and ends with the
                // "No Rule Found" trace.
                res = CContext.Controllers.Rules.FindTheRuleForRULScript(_userGuid, _theDate, _callerNber, _contactNberWhoDivert, _userNumType);
                if (res != null)
                    rule = res.Result;

                tick2 = DateTime.Now.Ticks;
                // Time from the tick value given as the last parameter until now, converted
                // through TimeSpan ticks.
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Durée = {0} ms", new TimeSpan(tick2 - tick1).TotalMilliseconds);

                if (rule != null)
                {
                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Valid Rule Found: {0} - {1} should be forwarded to {2}", rule.Name, _callerNber, rule.ForwardNumber);
                }

                if (rule != null)
                {
                    // Detection that it is not a circurlar redirection
                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  DectectCircularForward : device = {0} - user = {1} - user2 = {2} - circularLevel = {3}", _device, _callerNber, _contactNberWhoDivert, _CIRCULARLEVEL);

                    // Time before evaluate 
                    t1 = DateTime.Now;

                    // True when following the forward chain from _device leads back to it within
                    // _CIRCULARLEVEL hops. The rule is then not applied at all.
                    bool result = DectectCircularForward(_device, _callerNber, _contactNberWhoDivert);

                    // Time after evaluate 
                    t2 = DateTime.Now;

                    tsp = t2 - t1;
                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  getting circulard forward took " + tsp.TotalSeconds + " s");

                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  DectectCircularForward : device = {0} - result = {1}", _device, result);

                    if (result)
                    {
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  {0} - Rule is not applied because risk of circular rules", _device);
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - .......-------------------------------........");
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - .......::::: TWS RulesServer END ::::::.......");
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - .......-------------------------------........");
                        return;
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  device {0} - ForwardType: type is {1}", _device, rule.ForwardType.ToString());
                        // Only the timing part of the type matters here: IMMEDIATE types forward
                        // at once, NOREPLY types after the wait, BUSY types only when the line is
                        // in use, and any other type leaves forwardToVT false.
                        switch (rule.ForwardType)
                        {
                            case EForwardType.IMMEDIATE_INTERNAL:
                            case EForwardType.IMMEDIATE_EXTERNAL:
                            case EForwardType.IMMEDIATE_ALL:
                                forwardToVT = true;
                                break;
                            case EForwardType.NOREPLY_INTERNAL:
                            case EForwardType.NOREPLY_EXTERNAL:
                            case EForwardType.NOREPLY_ALL:
                                #region on no reply
                                {
                                    int[] timeToWait;
                                    // Splits the wait into 3000 ms slots, with a shorter last slot
                                    // for the remainder. 15000 gives 5 slots of 3000; 10000 gives
                                    // 4 slots of 3000, 3000, 3000 and 1000; 0 gives no slot, so
                                    // nothing is polled and the call is not forwarded.
                                    int period = _WAITTIMENOREPLY / 3000;

                                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Waiting {0}ms before excuting the script : TWS_WaitForNoAnswer", _WAITTIMENOREPLY);

                                    if (_WAITTIMENOREPLY % 3000 != 0)
                                    {
                                        period = period + 1;
                                    }
                                    timeToWait = new int[period];
                                    // filll the tabular
                                    if (period > 0)
                                    {
                                        for (int i = 0; i < period - 1; i++)
                                        {
                                            timeToWait[i] = 3000;
                                        }

                                        if (_WAITTIMENOREPLY % 3000 != 0)
                                        {
                                            timeToWait[period - 1] = _WAITTIMENOREPLY % 3000;
                                        }
                                        else if (_WAITTIMENOREPLY != 0)
                                        {
                                            timeToWait[period - 1] = 3000;
                                        }
                                        else
                                        {
                                            timeToWait[period - 1] = 0;
                                        }
                                    }

                                    // Set when a poll shows the call has gone or its connection
                                    // has left the listed ringing and connected states. Polling
                                    // then stops without forwarding.
                                    bool isCcoFindToBeHandled = false;
                                    for (int i = 0; timeToWait != null && i < timeToWait.Length; i++)
                                    {
                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Waiting now {0}ms and continue", timeToWait[i]);
                                        // Each slot sleeps first and then reads all calls on the
                                        // device, so the user gets the full slot time to answer
                                        // before each check.
                                        System.Threading.Thread.Sleep(timeToWait[i]);

                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  TWS_QueryCCosByDevice({0},{1})", _device, _id);
                                        // Returns null when _device is not one of the user's
                                        // devices; the else branch below treats that like a
                                        // released call.
                                        ccos = TWS_QueryCCosByDevice(_device);
                                        if (ccos != null && ccos.Length > 0)
                                        {
                                            for (int j = 0; j < ccos.Length; j++)
                                            {
                                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  TWS_QueryConnection return ({0})", ccos[j].m_ccoState);

                                                // Forwarding is considered only in the last slot,
                                                // the first one where (i + 1) * 3000 reaches the
                                                // wait. With 10000 that is slot index 3 (12000 >=
                                                // 10000), while index 2 gives 9000. The call must
                                                // still be ALERTING, and its connection with our
                                                // _cnId must show the caller's number as the first
                                                // user's public number.
                                                if (((i + 1) * 3000 >= _WAITTIMENOREPLY) && ccos[j].m_ccoState == ECCoState.ALERTING)
                                                {
                                                    if (ccos[j].m_Connections != null && ccos[j].m_Connections.Length > 0)
                                                    {
                                                        foreach (CGenericConnection conn in ccos[j].m_Connections)
                                                        {
                                                            if (conn.m_connectionId == _cnId)
                                                            {
                                                                if (conn.m_Users != null && conn.m_Users.Length > 0)
                                                                {
                                                                    if (conn.m_Users[0].m_publicUserNumber == _callerNber)
                                                                    {
                                                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Executing the script now");
                                                                        forwardToVT = true;
                                                                        // This break leaves only the connection loop. The
                                                                        // remaining checks for this call object still run
                                                                        // before forwardToVT ends the slot loop.
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // A call object in the NULL state means the call has
                                                // gone. The break skips the other call objects, and
                                                // the slot loop then stops without forwarding.
                                                if (ccos[j].m_ccoState == ECCoState.NULL)
                                                {
                                                    isCcoFindToBeHandled = true;
                                                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  The script won't be executed - connection cleared");
                                                    break;
                                                }
                                                else if (ccos[j].m_Connections != null && ccos[j].m_Connections.Length > 0)
                                                {
                                                    foreach (CGenericConnection conn in ccos[j].m_Connections)
                                                    {
                                                        if (conn.m_connectionId == _cnId)
                                                        {
                                                            // Our connection in any state outside this list
                                                            // marks the call as handled elsewhere. The break
                                                            // leaves only the connection loop, and the slot loop
                                                            // ends once all call objects are checked.
                                                            if (conn.m_currentState != EConnectionState.ACTIVE
                                                                && conn.m_currentState != EConnectionState.DELIVERED
                                                                && conn.m_currentState != EConnectionState.FAR_END_QUEUED
                                                                && conn.m_currentState != EConnectionState.FAR_END_CONFERENCE_HELD
                                                                && conn.m_currentState != EConnectionState.CONFERENCE_COMPLETED
                                                                && conn.m_currentState != EConnectionState.FAR_END_CONFERENCE_COMPLETED)
                                                            {
                                                                isCcoFindToBeHandled = true;
                                                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  The script won't be executed - connection not delivered");
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }

                                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  The script won't be executed, for the instant");
                                            }

                                            // forwardToVT is tested first, so it wins over a
                                            // cleared or undelivered call seen on another call
                                            // object in the same poll.
                                            if (forwardToVT)
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                if (isCcoFindToBeHandled)
                                                {
                                                    break;
                                                }
                                                // Moves on to the next slot. After the last slot the
                                                // loop ends on its own with forwardToVT still false.
                                                continue;
                                            }

                                        }
                                        else
                                        {
                                            // cco is released
                                            isCcoFindToBeHandled = true;
                                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  cco = null - The script won't be executed - connection cleared");
                                            break;
                                        }
                                    }
                                    #endregion
                                    break;
                                }
                            case EForwardType.BUSY_INTERNAL:
                            case EForwardType.BUSY_EXTERNAL:
                            case EForwardType.BUSY_ALL:
                                #region busy forward
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  TWS_QueryCCosByDevice({0},{1})", _device, _id);
                                // Busy means at least two calls on the device, this call (_id)
                                // still ALERTING, and some call on the device in the HOLDING
                                // state. Only then is the call forwarded. The break inside exits
                                // the switch and so skips the "not occupied" trace.
                                ccos = TWS_QueryCCosByDevice(_device);
                                if (ccos != null && ccos.Length >= 2)
                                {
                                    if (ccos.Any(c => c.m_ccoId == _id && c.m_ccoState == ECCoState.ALERTING))
                                    {
                                        if (ccos.Any(c => c.m_ccoState == ECCoState.HOLDING))
                                        {
                                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  The line is occupied : Executing the script now");
                                            forwardToVT = true;
                                            break;
                                        }
                                    }
                                }
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  The line is not occupied : The script won't be executed");
                                #endregion
                                break;
                            default:
                                break;
                        }

                        if (forwardToVT)
                        {
                            // Records whether the message path took the call. When it did, any
                            // failure has already led to a direct divert, so no second divert
                            // follows.
                            bool messageHandled = false;
                            if (!string.IsNullOrWhiteSpace(rule.ForwardMediaFileGuid))
                            {
                                // The message path needs a media file on the rule. It is skipped
                                // only when the red-list parameter is on and the call carries
                                // RedList=true, in which case the call is diverted directly.
                                if (!ConsiderRedList || !_redList)
                                {
                                    // Case-insensitive comparison with the VoiceTransfer name.
                                    // When it matches, the media channel is cleared after the
                                    // message instead of transferring or reaching voice mail.
                                    bool clearConn = rule.ForwardNumber.ToLower() == ETWSGlobalName.VoiceTransfer.ToString().ToLower();
                                    error = PlayMessageAndTransferTo(rule, parameters, clearConn);
                                    if (error < 0)
                                    {
                                        try
                                        {
                                            // Enum.GetName returns null for a code without an
                                            // EError name, and the trace then shows an empty
                                            // value.
                                            TWS_Logger.ClTrace.WriteLine("PlayMessageAndTransferTo get error {0}", Enum.GetName(typeof(EError), error));
                                        }
                                        catch (Exception exDisconnect)
                                        {
                                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  Can't join MEDIAServices: {0}", exDisconnect.Message);
                                        }
                                        TWS_DivertCall(_cnId, _device, rule.ForwardNumber);
                                    }
                                    messageHandled = true;
                                }

                            }
                            if (!messageHandled)
                            {
                                // Direct divert for rules without a media file, for red-listed
                                // calls, and for every forward type that set forwardToVT.
                                TWS_DivertCall(_cnId, _device, rule.ForwardNumber);
                            }
                        }
                    }
                }
                else
                {
                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  FindTheRule: No Rule Found");
                }
            }
            catch (Exception e)
            {
                TWS_Logger.ClTraceEvt.WriteEvt("usrDev=" + _device + "-contactNber=" + _callerNber + " -  device {3} - Exception : {0}\n{1}\n{2}", EventLogEntryType.Error, e.Message, e.Source, e.StackTrace, _device);

                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " -  device {3} - Exception: {0}\n{1}\n{2}", e.Message, e.Source, e.StackTrace, _device);
            }
            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - .......-------------------------------........");
            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - .......::::: TWS RulesServer END ::::::.......");
            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - .......-------------------------------........");
            TWS_Logger.ClTrace.WriteLine("");
        }

        /// <summary>
        /// Moves the caller to a free media-server channel and plays the rule's message. It then
        /// clears the channel, transfers the caller to the rule's target, or hands over to voice
        /// mail. Returns 1 when it gets through these steps. Negative results: -251 when voice mail
        /// is unavailable, -4 when no channel is free, -1 on a missing DELIVERED event or an
        /// exception, -1000 when the channel reports its connection cleared during playback, or the
        /// failing media call's own code.
        /// </summary>
        private int PlayMessageAndTransferTo(CRule rule, string parameters, bool clearConn)
        {
            int error = 0;
            CContact userVmUnderIvr = null;
            bool serviceUnavailable = false;

            try
            {
                // Voice-mail availability is checked before any channel is taken. The user needs
                // MAL authorization and a contact record, or a facility prefix must be set.
                // Clearing rules skip this check.
                if (!clearConn && rule.ForwardToVoiceMail)
                {
                    string[] authorizedGuids = CContext.Controllers.Authorizations.GetAuthorizedUsersGuidsBySomething(CTwsApplicationsGuids.MAL, EGuidType.USER);
                    List<string> authorizedUsersGuid = authorizedGuids == null ? null : new List<string>(authorizedGuids);

                    string userId = string.Empty;

                    if (authorizedUsersGuid != null && authorizedUsersGuid.Count > 0)
                    {
                        userId = authorizedUsersGuid.Find(s => s == _userGuid);
                    }


                    if (userId != null && userId != string.Empty)
                    {
                        userVmUnderIvr = CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.Guid == _userGuid);
                    }
                    serviceUnavailable = (userVmUnderIvr == null && string.IsNullOrEmpty(_FACILITYFORWARDTOMSG));
                    if (serviceUnavailable)
                    {
                        return -251;
                    }
                }

                string msgPath = string.Empty;
                string transferTo = string.Empty;

                if (!string.IsNullOrEmpty(rule.ForwardMediaFileGuid) && rule.ForwardMediaFile != null)
                {
                    msgPath = rule.ForwardMediaFile.Path;
                }

                // Resolves the transfer target from the rule's person, number, phone type and
                // voice-mail flag. The ActualOutNumber name is then replaced by the user's current
                // out number.
                transferTo = CContext.Controllers.Rules.GetOfficialForwardNumber(_userGuid, rule.ForwardPersonGuid, rule.ForwardPerson, rule.ForwardNumber, rule.ForwardPhoneType, rule.ForwardToVoiceMail);

                // define the outnumber of the agent if the transfer number is the actual out number
                if (transferTo == ETWSGlobalName.ActualOutNumber.ToString())
                {
                    transferTo = CContext.Controllers.User.GetActualOutNumber(_userGuid);
                }


                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - (msg = {0}, transferTo = {1})", msgPath, transferTo);

                // Reserves a free channel for the domain. A null or empty id means none is free,
                // and the method returns -4 without diverting the caller.
                _msrId = CContext.Services.Media(_domainGuid).TWS_GetFreeChannelSessionId(_domainGuid, "TWS-RUL");

                if (_msrId != null && _msrId != string.Empty)
                {
                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_GetFreeVoiceDeviceId(TWS-RUL) result {0}", _msrId);

                    _msrNumber = CContext.Services.Media(_domainGuid).TWS_GetDeviceNumberToCall(_msrId);
                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_GetDeviceNumber result {0}", _msrNumber);

                    // Prepares the channel to accept the caller's call from _device. The divert
                    // below then moves the caller's connection to the channel's number, and a
                    // negative code from either step is returned unchanged.
                    error = CContext.Services.Media(_domainGuid).TWS_AcceptCallFrom(_msrId, _callerNber, _device);
                    if (error < 0)
                    {
                        return error;
                    }
                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_DivertCall: device = {0} - msrNber = {1}", _device, _msrNumber);

                    error = TWS_DivertCall(_cnId, _device, _msrNumber);
                    if (error < 0)
                        return error;

                    // After a 1 s pause, waits up to 10 s for the channel's DELIVERED event. A
                    // missing or unsuccessful event returns -1, with the caller already diverted
                    // to the channel.
                    System.Threading.Thread.Sleep(1000);
                    CGenericMediaDeviceEvent[] genAnswerEvt = CContext.Services.Media(_domainGuid).TWS_WaitForACallEvent(_msrId, EConnectionState.DELIVERED, 10000);
                    if (genAnswerEvt == null || genAnswerEvt.Length <= 0 || !genAnswerEvt[0]._success)
                    {
                        return -1;
                    }

                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_AnswerCallQueuedAndWaitForEstablished");
                    // Answers the queued caller on the channel and waits until the call is
                    // established. A negative code is returned unchanged.
                    error = CContext.Services.Media(_domainGuid).TWS_AnswerCallQueuedAndWaitForEstablished(_msrId);
                    if (error < 0)
                    {
                        return error;
                    }

                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_StartPlay: {0}", msgPath);
                    // Playback is waited on only when it starts. Otherwise the method sleeps 1 s
                    // and goes straight to the clear, transfer or voice-mail step.
                    int resPlay = CContext.Services.Media(_domainGuid).TWS_StartPlay(_msrId, msgPath);
                    if (resPlay >= 0)
                    {
                        int iDuration = Convert.ToInt32(rule.ForwardMediaFile.Duration);
                        // Duration is compared against elapsed milliseconds, and a zero duration
                        // falls back to 30000.
                        iDuration = iDuration == 0 ? 30000 : iDuration;

                        DateTime t1 = DateTime.Now;
                        DateTime t2 = DateTime.Now;
                        CGenericMediaDeviceEvent[] ev = null;
                        // Waits in 10 s chunks for playback to end, until an event arrives or the
                        // duration has passed. An unsuccessful PLAY_STOPED event is discarded and
                        // waiting resumes. A cleared connection returns -1000. Any other event,
                        // successful or not, ends the loop. A chunk with no event repeats only
                        // while the duration lasts.
                        while (ev == null && (t2 - t1).Duration().TotalMilliseconds < iDuration)
                        {
                            ev = CContext.Services.Media(_domainGuid).TWS_WaitForVoiceEvent(_msrId, EGenericVoiceEvent.STOP_PLAY, 10000);
                            if (ev != null && ev.Length > 0 && !ev[0]._success && ev[0]._eventType == EGenericMediaDeviceEventType.PLAY_STOPED)
                            {
                                ev = null;
                            }
                            else
                            {
                                if (ev == null || ev.Length <= 0 || !ev[0]._success)
                                {
                                    if (ev != null && ev.Length > 0 && ev[0] != null && !ev[0]._success && ev[0]._eventType == EGenericMediaDeviceEventType.DEVICE_CONNECTION_CLEARED)
                                    {
                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_StartPlay - WaitForVoiceEvent(stopPlay) - no success - clearEvent");
                                        return -1000;
                                    }

                                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_StartPlay - WaitForVoiceEvent(stopPlay) - no success");
                                }
                                t2 = DateTime.Now;
                            }
                        }

                        // A second announcement can follow preset messages. This applies when the
                        // rule's media is itself a TELVIREX_PRESET, or when it references another
                        // media and has a State; in the reference case the referenced media's type
                        // decides.
                        if (rule.ForwardMediaFile.MediaType == EMediaTWSType.TELVIREX_PRESET
                            ||
                            (
                                !string.IsNullOrEmpty(rule.ForwardMediaFile.MediaReferenceGuid)
                                && !string.IsNullOrEmpty(rule.ForwardMediaFile.State)
                            )
                            )
                        {
                            TWS_Logger.ClTrace.WriteLine("PRESET");
                            CMediaFile referencedAnnouncement = null;
                            if (rule.ForwardMediaFile.MediaType != EMediaTWSType.TELVIREX_PRESET)
                            {
                                CResult<CMediaFile> res = CContext.Controllers.MediaFiles.GetMediaInfo(rule.ForwardMediaFile.MediaReferenceGuid);

                                if (res != null && res.Ok)
                                {
                                    referencedAnnouncement = res.Result;
                                }
                                else if (res!=null)
                                {
                                    TWS_Logger.ClTrace.WriteLine("Get Referenced Announcement({0})-> err {1}", _userGuid, res.ErrorMessage);
                                }
                            }
                            if (rule.ForwardMediaFile.MediaType == EMediaTWSType.TELVIREX_PRESET
                                || (referencedAnnouncement != null && referencedAnnouncement.MediaType == EMediaTWSType.TELVIREX_PRESET)
                                )
                            {
                                CMediaFile simple = null;
                                // The user's default simple announcement. When the rule already
                                // uses exactly that media, no second announcement is played.
                                CResult<CMediaFile> res = CContext.Controllers.MediaFiles.GetDefaultTELVIREXAnnouncement(_userGuid, "", true);
                                if (res != null && res.Ok)
                                {
                                    simple = res.Result;
                                }
                                else if (res!=null)
                                {
                                    TWS_Logger.ClTrace.WriteLine("GetDefaultTELVIREXAnnouncement({0})-> simple - err {1}", _userGuid, res.ErrorMessage);
                                }

                                // Also entered when no default simple announcement is found, since
                                // the comparison then cannot match.
                                if (simple == null || rule.ForwardMediaFile.Guid != simple.Guid)
                                {
                                    System.Threading.Thread.Sleep(500);

                                    CMediaFile userFirstLast = null;
                                    // After a 0.5 s pause, looks up the user's own announcement
                                    // for the State of the rule's media and plays it when it has a
                                    // path.
                                    res = CContext.Controllers.MediaFiles.GetDefaultUserTELVIREXAnnouncement(_userGuid, rule.ForwardMediaFile.State, true);
                                    if (res != null && res.Ok)
                                    {
                                        userFirstLast = res.Result;
                                    }
                                    else if (res!=null)
                                    {
                                        TWS_Logger.ClTrace.WriteLine("GetDefaultUserTELVIREXAnnouncement({0})-> simple - err {1}", _userGuid, res.ErrorMessage);
                                    }

                                    if (userFirstLast != null && !string.IsNullOrEmpty(userFirstLast.Path))
                                    {
                                        msgPath = userFirstLast.Path;

                                        TWS_Logger.ClTrace.WriteLine("TWS_MailServer()->StartScript()-> PlayMedia DefaultUserTELVIREXAnnouncement({0})", msgPath);
                                        int errorTmp = CContext.Services.Media(_domainGuid).TWS_StartPlay(_msrId, msgPath);
                                        System.Threading.Thread.Sleep(1000);
                                        // Start codes -2010 and -200 skip the wait. Any other
                                        // code, including other negative ones, waits for the stop
                                        // event.
                                        if (errorTmp != -2010 && errorTmp != -200)
                                        {
                                            ev = null;
                                            // Unlike the first wait, this loop has no overall time
                                            // limit. It repeats 10 s waits until an event other
                                            // than an unsuccessful PLAY_STOPED arrives, returning
                                            // -1000 on a cleared connection.
                                            while (ev == null)
                                            {
                                                ev = CContext.Services.Media(_domainGuid).TWS_WaitForVoiceEvent(_msrId, EGenericVoiceEvent.STOP_PLAY, 10000);
                                                if (ev != null && ev.Length > 0 && !ev[0]._success && ev[0]._eventType == EGenericMediaDeviceEventType.PLAY_STOPED)
                                                {
                                                    ev = null;
                                                }
                                                else
                                                {
                                                    if (ev == null || ev.Length <= 0 || !ev[0]._success)
                                                    {
                                                        if (ev != null && ev.Length > 0 && ev[0] != null && !ev[0]._success && ev[0]._eventType == EGenericMediaDeviceEventType.DEVICE_CONNECTION_CLEARED)
                                                        {
                                                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_StartPlay - WaitForVoiceEvent(stopPlay) - no success - clearEvent");
                                                            return -1000;
                                                        }
                                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_StartPlay - WaitForVoiceEvent(stopPlay) - no success");
                                                    }
                                                    t2 = DateTime.Now;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            TWS_Logger.ClTrace.WriteLine("GetDefaultUserTELVIREXAnnouncement({0})->  no success {1}", _userGuid, errorTmp);
                                        }

                                    }
                                    else
                                    {
                                        TWS_Logger.ClTrace.WriteLine("GetDefaultUserTELVIREXAnnouncement({0})-> no success", _userGuid);
                                    }
                                }
                                else
                                {
                                    TWS_Logger.ClTrace.WriteLine("GetDefaultUserTELVIREXAnnouncement({0})-> user didn't active his first-lastname announcement", _userGuid);
                                }
                            }
                        }
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1000);
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_StartPlay - return {0}", Enum.GetName(typeof(EError), resPlay));
                    }

                    // Final step on the channel: clear it for voice-transfer rules, transfer to
                    // the target (falling back to the emergency number) for ordinary rules, or
                    // reach voice mail.
                    if (clearConn)
                    {
                        CContext.Services.Media(_domainGuid).TWS_ClearConnectionActive(_msrId);
                    }
                    else if (!rule.ForwardToVoiceMail)
                    {
                        // true lets a failed transfer fall back to the emergency number through
                        // TransferToENumber. The transfer result is only traced and does not
                        // change the return value.
                        int resTmp = TWS_Transfer(_msrId, transferTo, true);
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_Transfer(id = {0}, szTo = {1}) -> result = {2})", _msrId, transferTo, resTmp);
                    }
                    else
                    {
                        // search if external MSG script
                        if (userVmUnderIvr == null)
                        {
                            // Always non-empty when this branch runs, because the up-front check
                            // already returned -251 for a user without MAL authorization and no
                            // prefix.
                            if (!string.IsNullOrEmpty(_FACILITYFORWARDTOMSG))
                            {
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - Transfer to the external voice mail 1...");

                                if (_userTWSObj != null && _userTWSObj.Devices.Count > 0 && _userTWSObj.Devices[0] != null)
                                {
                                    // With the default prefix "*34" and a first device "1234", the
                                    // target is "*341234". Without a device, the transfer goes to
                                    // the resolved forward number instead.
                                    transferTo = _FACILITYFORWARDTOMSG + _userTWSObj.Devices[0].Number;
                                }

                                int resTmp = TWS_Transfer(_msrId, transferTo, true);
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_Transfer(id = {0}, szTo = {1}) -> result = {2}", _msrId, transferTo, resTmp);
                            }
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);
                            // The channel id is appended as MSR=<id>, so the voice-mail script
                            // receives it along with the original parameters.
                            parameters += ";MSR=" + _msrId;

                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - Transfer to the TWS voice mail... - parameters sent {0}", parameters);
                            TWS_MailServer MSG = new TWS_MailServer();
                            MSG.StartScript(parameters, CContext.Services.Media(_domainGuid));
                        }
                    }
                }
                else
                {
                    return -4;
                }
                return 1;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - Exception: {0}\n{1}\n{2}", e.Message, e.Source, e.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// Transfers the channel's caller to the emergency number, retrying up to _ENBERCALLTIMES
        /// times until a transfer returns 0. After each failure it inspects the channel's call and
        /// reconnects held or still-delivered consultations. On the last attempt it clears the
        /// channel after an announcement. The loop value becomes the reconnect or clear code, so a
        /// 0 from either also ends the retries. An exception clears the channel without an
        /// announcement and returns the last result held.
        /// </summary>
        private int TransferToENumber()
        {
            int result = -1;
            string ENber = string.Empty;
            CGenericCCo cco = null;

            try
            {

                // An empty setting falls back to "9". Both go through the user's outgoing dialing
                // plan, which reads _userTWSObj.
                if (string.IsNullOrEmpty(_ENBER))
                {
                    ENber = NormalizeNumber("9");
                }
                else
                {
                    ENber = NormalizeNumber(_ENBER);
                }
                // With _ENBERCALLTIMES 2: attempt 0 fails and is reconnected, then attempt 1
                // fails, is reconnected, and the channel is cleared after the announcement. A
                // value of 0 makes no attempt and returns -1.
                for (int i =0;result != 0 && i < _ENBERCALLTIMES;i++)
                {
                    // An empty normalized number skips the transfer. The result keeps its previous
                    // value and still goes through the failure handling below.
                    if (!string.IsNullOrEmpty(ENber))
                    {
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_Transfer: {0}", ENber);
                        // false keeps TWS_Transfer from calling back into this method on failure.
                        result = TWS_Transfer(_msrId, ENber, false);
                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TWS_Transfer: {0} - result = {1}", ENber, result);
                    }

                    if (result < 0)
                    {
                        int myRes = -1;

                        cco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(_msrId);

                        if (cco != null && cco.m_Connections != null)
                        {
                            // The call is inspected only when it has two or more connections, or a
                            // single connection in a HOLDING call.
                            if ((cco.m_Connections.Length >= 2 || (cco.m_Connections.Length == 1 && cco.m_Connections[0] != null && cco.m_ccoState == ECCoState.HOLDING)))
                            {
                                if (cco.m_Connections.Length >= 2)
                                {
                                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco.state = {0} - conn[0].state = {1} - conn[1].state = {2} - conn.length = {3}", cco.m_ccoState, cco.m_Connections[0].m_currentState, cco.m_Connections[1].m_currentState, cco.m_Connections.Length);
                                }
                                else
                                {
                                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco.state = {0} - conn[0].state = {1} - conn.length = {2}", cco.m_ccoState, cco.m_Connections[0].m_currentState, cco.m_Connections.Length);
                                }

                                bool transferFailed = false;
                                bool isInDeliveredState = false;

                                // Scans from the last connection down and stops at the first
                                // finding. A HOLDING or HELD connection marks failure. A DELIVERED
                                // one marks failure and also triggers the wait below. A -29
                                // transfer result with a likely-held call marks failure on the
                                // first pass whatever connection j is.
                                for (int j = cco.m_Connections.Length - 1; j >= 0; j--)
                                {
                                    if (cco.m_Connections[j] != null)
                                    {
                                        if (cco.m_Connections[j].m_currentState == EConnectionState.HOLDING
                                            || cco.m_Connections[j].m_currentState == EConnectionState.HELD)
                                        {
                                            transferFailed = true;
                                            break;
                                        }
                                    }

                                    if (cco.m_Connections[j] != null && cco.m_Connections[j].m_currentState == EConnectionState.DELIVERED)
                                    {
                                        isInDeliveredState = transferFailed = true;
                                        break;
                                    }

                                    if (result == -29 && CGenericCCo.IsOnLikelyHeldState(cco))
                                    {
                                        transferFailed = true;
                                        break;
                                    }
                                }

                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - transferFailed={0} - isInDeliveredState={1}", transferFailed, isInDeliveredState);
                                if (isInDeliveredState)
                                {
                                    CGenericMediaDeviceEvent[] genActive = null;
                                    EConnectionState activeConnState = EConnectionState.DELIVERED;
                                    // Waits up to three 5 s call events while the active
                                    // connection stays DELIVERED. If the latest event's call has
                                    // more than one connection and the active one is ESTABLISHED,
                                    // the failure flag is cleared. No event sets the state to
                                    // NULL, which ends the wait.
                                    for (int kk = 0; kk < 3; kk++)
                                    {
                                        genActive = CContext.Services.Media(_domainGuid).TWS_WaitForCallEvent(_msrId, 5000);

                                        if (genActive != null && genActive.Length > 0)
                                        {
                                            for (int ii = 0; ii < genActive.Length; ii++)
                                            {
                                                CGenericConnection activeConn = CGenericCCo.GetActiveConnection(genActive[ii]._cco);
                                                if (activeConn != null)
                                                {
                                                    activeConnState = activeConn.m_currentState;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            activeConnState = EConnectionState.NULL;
                                        }
                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - activeConn status = {0}", activeConnState);
                                        if (genActive != null && genActive.Length > 0 && genActive[genActive.Length - 1]._cco != null && genActive[genActive.Length - 1]._cco.m_Connections != null && genActive[genActive.Length - 1]._cco.m_Connections.Length > 1 && activeConnState == EConnectionState.ESTABLISHED)
                                        {
                                            transferFailed = false;
                                        }

                                        if (activeConnState != EConnectionState.DELIVERED)
                                        {
                                            break;
                                        }
                                    }
                                }


                                // A single connection in a HOLDING call always counts as a
                                // failure, and it is the one failure where no reconnect is
                                // attempted.
                                if (cco.m_Connections.Length == 1 && cco.m_Connections[0] != null && cco.m_ccoState == ECCoState.HOLDING)
                                {
                                    transferFailed = true;
                                }
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - transferFailed={0}", transferFailed);
                                if (transferFailed)
                                {
                                    if (cco.m_Connections.Length != 1 || cco.m_Connections[0] == null || cco.m_ccoState != ECCoState.HOLDING)
                                    {
                                        // Reconnects the channel's held call, waiting up to 4 s
                                        // for it to be established, then pauses 0.5 s before the
                                        // next attempt.
                                        myRes = CContext.Services.Media(_domainGuid).TWS_ReconnectCallActiveAndWaitForEstablished(_msrId, 4000);
                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - ReconnectCallActiveAndWaitForEstablished() return {0}", (EError)myRes);
                                        System.Threading.Thread.Sleep(500);
                                    }

                                    // On the last attempt, the not-available announcement plays
                                    // and the channel's active connection is cleared.
                                    if (i + 1 == _ENBERCALLTIMES)
                                    {
                                        myRes = ClearConnectionActiveOfACallNotTransfered(_msrId, true);
                                    }
                                }
                            }
                            else if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 1)
                            {
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco.state = {0} - conn[0].state = {1}", cco.m_ccoState, cco.m_Connections[0].m_currentState);
                            }
                        }

                        // Covers a last attempt where no failure pattern ran, so myRes stayed -1;
                        // the announcement and clear still happen then.
                        if (i + 1 == _ENBERCALLTIMES && myRes == -1)
                        {
                            myRes = ClearConnectionActiveOfACallNotTransfered(_msrId, true);
                        }
                        // result becomes the reconnect or clear code, or -1 when neither ran; only
                        // 0 stops the retries.
                        result = myRes;
                    }
                }
            }
            catch (Exception e)
            {
                ClearConnectionActiveOfACallNotTransfered(_msrId, false);
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - Exception: {0}\n{1}\n{2}", e.Message, e.Source, e.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// After a 0.5 s pause, transfers the channel's caller to szTo through TWS_TransferOnState,
        /// checking the transfer according to TRANSFERVERIFICATION. When that fails and
        /// doENberTransferIfNot is true, it inspects the channel's call. If the call matches a
        /// failure pattern, it reconnects the caller and falls back to TransferToENumber, whose
        /// result is returned. A failure matching no pattern returns the original negative code. An
        /// exception clears the _msrId channel without an announcement and returns -1.
        /// </summary>
        private int TWS_Transfer(string msrId, string szTo, bool doENberTransferIfNot)
        {
            try
            {
                System.Threading.Thread.Sleep(500);
                int result = TWS_TransferOnState(msrId, szTo, _TRANSFERVERIFICATION);
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - result = {0} - doenber = {1}", (EError)result, doENberTransferIfNot.ToString());

                if (result < 0)
                {
                    if (doENberTransferIfNot)
                    {
                        CGenericCCo cco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);
                        if (cco != null && cco.m_Connections != null)
                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - transfer Failed - cco.length={0} - ccoState={1}", cco.m_Connections.Length, cco.m_ccoState);

                        if (cco != null && cco.m_Connections != null)
                        {
                            // Inspected only with two or more connections, or a single connection
                            // in a HOLDING or INITIATED call.
                            if ((cco.m_Connections.Length >= 2 || (cco.m_Connections.Length == 1 && cco.m_Connections[0] != null && (cco.m_ccoState == ECCoState.HOLDING || cco.m_ccoState == ECCoState.INITIATED))))
                            {
                                bool transferFailed = false;

                                // Scans from the last connection down and stops at the first
                                // failure. A connection fails when it is HOLDING, or CLEARED with
                                // reason NORMAL; a lone connection also fails when CLEARED or
                                // ESTABLISHED. With two or more connections, failure also covers:
                                // result -28 with connection 1 CLEARED and 0 DELIVERED, or
                                // connection 0 whenever 1 is DELIVERED. With exactly two, it
                                // covers a CLEARED connection whose partner is HELD or QUEUED, or
                                // connection 0 CLEARED with 1 NULL.
                                for (int i = cco.m_Connections.Length - 1; i >= 0; i--)
                                {
                                    bool curTransferFailed = false;

                                    if (cco.m_Connections[i] != null)
                                    {
                                        if (cco.m_Connections[i].m_currentState == EConnectionState.HOLDING
                                            || (cco.m_Connections[i].m_currentState == EConnectionState.CLEARED && cco.m_Connections[i].m_currentReason == EStateReason.NORMAL))
                                        {
                                            curTransferFailed = true;
                                        }
                                        else
                                        {
                                            if (cco.m_Connections.Length == 1)
                                            {
                                                if (cco.m_Connections[i].m_currentState == EConnectionState.CLEARED || cco.m_Connections[i].m_currentState == EConnectionState.ESTABLISHED)
                                                {
                                                    curTransferFailed = true;
                                                }
                                            }
                                            if (cco.m_Connections.Length >= 2 && ((result == -28 && cco.m_Connections[i].m_currentState == EConnectionState.CLEARED && i == 1 && cco.m_Connections[0].m_currentState == EConnectionState.DELIVERED)
                                                || (i == 0 && cco.m_Connections[1].m_currentState == EConnectionState.DELIVERED)
                                                || (cco.m_Connections.Length == 2 && cco.m_Connections[i].m_currentState == EConnectionState.CLEARED &&
                                                    ((i == 0 && cco.m_Connections[1].m_currentState == EConnectionState.NULL)
                                                    || (i == 1 && (cco.m_Connections[0].m_currentState == EConnectionState.HELD || cco.m_Connections[0].m_currentState == EConnectionState.QUEUED))
                                                    || (i == 0 && (cco.m_Connections[1].m_currentState == EConnectionState.HELD || cco.m_Connections[1].m_currentState == EConnectionState.QUEUED))))))
                                            {
                                                curTransferFailed = true;
                                            }
                                        }
                                    }

                                    if (curTransferFailed)
                                    {
                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - transfer Failed");
                                        transferFailed = true;
                                        break;
                                    }

                                }
                                if (transferFailed)
                                {
                                    // A lone connection in a HOLDING call is not reconnected.
                                    // Every other failure first reconnects the caller, waiting up
                                    // to 4 s, then pauses 0.5 s.
                                    if (cco.m_Connections.Length != 1 || cco.m_Connections[0] == null || cco.m_ccoState != ECCoState.HOLDING)
                                    {
                                        int myResult = CContext.Services.Media(_domainGuid).TWS_ReconnectCallActiveAndWaitForEstablished(msrId, 4000);

                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - ReconnectCallActiveAndWaitForEstablished() return {0}", (EError)myResult);
                                        System.Threading.Thread.Sleep(500);
                                    }
                                    // A fresh query is taken only for the trace below; the
                                    // fallback itself works from its own queries.
                                    cco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);

                                    if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 2)
                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco.state = {0} - conn[0].state = {1} - conn[1].state = {2}", cco.m_ccoState, cco.m_Connections[0].m_currentState, cco.m_Connections[1].m_currentState);

                                    else if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 1)
                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco.state = {0} - conn[0].state = {1}", cco.m_ccoState, cco.m_Connections[0].m_currentState);

                                    // Falls back to the emergency number, and its result replaces
                                    // this transfer's result.
                                    result = TransferToENumber();
                                }
                            }
                            else
                            {
                                if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 1)
                                {
                                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco.state = {0} - conn[0].state = {1}", cco.m_ccoState, cco.m_Connections[0].m_currentState);
                                }
                            }
                        }

                    }
                }
                return result;
            }
            catch (Exception e)
            {
                ClearConnectionActiveOfACallNotTransfered(_msrId, false);
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - Exception: {0}\r\n{1}\r\n{2}", e.Message, e.Source, e.StackTrace);
                TWS_Logger.ClTraceEvt.WriteEvt("usrDev=" + _device + "-contactNber=" + _callerNber + " - Exception: {0}\r\n{1}\r\n{2}", EventLogEntryType.Error, e.Message, e.Source, e.StackTrace);
                return -1;
            }
        }


        /// <summary>
        /// Places a consultation call from the channel to szTo and, when _msrNumber is set,
        /// completes the transfer by inspecting the channel's call. isEstablished makes
        /// ESTABLISHED, rather than DELIVERED, the state the target must reach. Without _msrNumber,
        /// the consultation result is returned as is. Otherwise the result starts at -5 and can
        /// become 0 when a new single connection is cleared, the transfer call's code, or -29 when
        /// one connection is left after the transfer step.
        /// </summary>
        private int TWS_TransferOnState(string msrId, string szTo, bool isEstablished = false)
        {
            EConnectionState connStateWaitFor = isEstablished ? EConnectionState.ESTABLISHED : EConnectionState.DELIVERED;
            ECCoState status = ECCoState.NULL;
            int tmpResult = 0;

            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - ({0}, {1})", msrId, szTo);

            // Snapshot taken before the consultation. Its first connection id lets the
            // single-connection check below tell a new connection from the original one.
            CGenericCCo tmpCco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);


            // Waits up to 15 s for the consultation target to be delivered, even in established
            // mode; the wait for establishment happens in the polling loop below.
            tmpResult = CContext.Services.Media(_domainGuid).TWS_ConsultationCallActiveAndWaitForDelivered(msrId, szTo, 15000);

            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - ({0}, {1}) - ConsultationCallActiveAndWaitFor{3} result = {2}", msrId, szTo, ((EError)tmpResult).ToString(), connStateWaitFor);

            status = CContext.Services.Media(_domainGuid).TWS_GetDeviceState(msrId);

            System.Threading.Thread.Sleep(200);

            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - ({0}, {1}) - devState = {2} - tmpResult = {3}", msrId, szTo, status, tmpResult);


            if (!string.IsNullOrEmpty(_msrNumber))
            {
                {
                    {
                        // From here the consultation result appears only in the traces. -5 stays
                        // the result when no branch below sets another value.
                        tmpResult = -5;

                        CGenericCCo cco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);

                        if (cco != null && cco.m_Connections != null)
                        {
                            if (cco.m_Connections.Length >= 2 && cco.m_Connections[0] != null && cco.m_Connections[1] != null)
                            {
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - CCo.ccoState = {0} - conn[0].state = {1} - conn[1].state = {2}", cco.m_ccoState.ToString(), cco.m_Connections[0].m_currentState.ToString(), cco.m_Connections[1].m_currentState.ToString());
                            }
                            else if (cco.m_Connections.Length >= 1 && cco.m_Connections[0] != null)
                            {
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - CCo.ccoState = {0} - conn[0].state = {1}", cco.m_ccoState.ToString(), cco.m_Connections[0].m_currentState.ToString());
                            }
                            else
                            {
                                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - CCo.ccoState = {0}", cco.m_ccoState.ToString());
                            }
                        }
                        else
                        {
                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco = null");
                        }

                        // In established mode, polls every 2.5 s, up to 5 times (12.5 s in all),
                        // while a held connection exists and the active one is still DELIVERED.
                        if (isEstablished && cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 2)
                        {
                            int loop = 0;
                            int indexOfHeldConn = CGenericCCo.GetIndexOfHeldConnection(cco);
                            int indexOfActConn = CGenericCCo.GetIndexOfActiveConnection(cco);
                            while (indexOfActConn > -1 && indexOfHeldConn > -1 && cco.m_Connections[indexOfActConn].m_currentState == EConnectionState.DELIVERED && loop < 5)
                            {
                                loop++;
                                System.Threading.Thread.Sleep(2500);
                                cco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);

                                indexOfHeldConn = CGenericCCo.GetIndexOfHeldConnection(cco);
                                indexOfActConn = CGenericCCo.GetIndexOfActiveConnection(cco);
                            }
                        }


                        if (cco != null && cco.m_Connections != null && cco.m_Connections.Length == 1)
                        {
                            // A single connection whose id differs from the snapshot's first
                            // connection, in a HOLDING or ALERTING call, is cleared without an
                            // announcement and counted as done with 0.
                            if (tmpCco != null && tmpCco.m_Connections != null && tmpCco.m_Connections[0] != null && tmpCco.m_Connections[0].m_connectionId != cco.m_Connections[0].m_connectionId && (cco.m_ccoState == ECCoState.HOLDING || cco.m_ccoState == ECCoState.ALERTING))
                            {
                                ClearConnectionActiveOfACallNotTransfered(msrId, false);
                                tmpResult = 0;
                            }
                        }

                        else if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 2)
                        {
                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco.state = {0} - conn[0].state = {1} - conn[1].state = {2}", cco.m_ccoState, cco.m_Connections[0].m_currentState, cco.m_Connections[1].m_currentState);
                            int indexOfHeldConnection = CGenericCCo.GetIndexOfHeldConnection(cco);
                            int indexOfActiveConnection = CGenericCCo.GetIndexOfActiveConnection(cco);

                            // Transfers only when there are both an active and a held connection
                            // and the active one is not HOLDING, HELD or QUEUED. In established
                            // mode the active one must also have left DELIVERED.
                            if (indexOfActiveConnection > -1 && indexOfHeldConnection > -1
                                && (!isEstablished || cco.m_Connections[indexOfActiveConnection].m_currentState != EConnectionState.DELIVERED)
                                && cco.m_Connections[indexOfActiveConnection].m_currentState != EConnectionState.HOLDING
                                && cco.m_Connections[indexOfActiveConnection].m_currentState != EConnectionState.HELD
                                && cco.m_Connections[indexOfActiveConnection].m_currentState != EConnectionState.QUEUED
                                )
                            {//if ISEstablished  spcific case -coach/conseiller-> supervisor wait 
                                int numberOfTry = 0;
                                int transferResult = -5;
                                // Calls TWS_TransferCallActive while the result is -5, with a 2 s
                                // pause and a fresh query after each call. When exactly two
                                // connections remain, one CLEARED and the other in the awaited
                                // state, the result is set back to -5 and the call repeats.
                                // numberOfTry++ >= 10 breaks after the 11th call, so there are at
                                // most 11 calls and about 22 s of pauses.
                                while (transferResult == -5)
                                {
                                    transferResult = CContext.Services.Media(_domainGuid).TWS_TransferCallActive(msrId);

                                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - TransferCall - res = {0}", transferResult);

                                    System.Threading.Thread.Sleep(2000);
                                    cco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);
                                    if (cco != null && cco.m_Connections != null && cco.m_Connections.Length == 2 && cco.m_Connections[0] != null && cco.m_Connections[1] != null)
                                    {
                                        EConnectionState st1 = cco.m_Connections[0].m_currentState;
                                        EConnectionState st2 = cco.m_Connections[1].m_currentState;

                                        if ((st1 == EConnectionState.CLEARED && st2 == connStateWaitFor) || (st2 == EConnectionState.CLEARED && st1 == connStateWaitFor))
                                        {
                                            transferResult = -5;
                                        }
                                    }
                                    if (numberOfTry++ >= 10)
                                    {
                                        break;
                                    }
                                }
                                tmpResult = transferResult;
                            }
                            // One connection left after the transfer step gives -29.
                            // TransferToENumber checks that code together with
                            // IsOnLikelyHeldState.
                            if (cco != null && cco.m_Connections != null && cco.m_Connections.Length == 1 && cco.m_Connections[0] != null)
                            {
                                tmpResult = -29;
                            }

                            if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 2)
                            {
                                // Two or more connections are still present, so the channel's
                                // active connection is cleared when one side is delivered or
                                // established and the other is waiting. -5 means no such pattern.
                                // The caller is then reconnected, and the clearing is tried once
                                // more if two or more connections remain.
                                int clear = ClearConnectionActiveOfDoubleCallNotTransfered(msrId, cco);
                                if (clear == -5)
                                {
                                    int result = CContext.Services.Media(_domainGuid).TWS_ReconnectCallActiveAndWaitForEstablished(msrId, 4000);
                                    TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - ReconnectCallActiveAndWaitForEstablished() return {0}", (EError)result);
                                    System.Threading.Thread.Sleep(500);

                                    cco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);

                                    if (cco != null && cco.m_Connections != null && cco.m_Connections.Length > 1)
                                    {
                                        ClearConnectionActiveOfDoubleCallNotTransfered(msrId, cco);
                                    }
                                    else if (cco != null && cco.m_Connections != null && cco.m_Connections.Length == 1)
                                    {
                                        TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - after Reconnect - cco.state = {0} - conn[0].state = {1} ", cco.m_ccoState, cco.m_Connections[0].m_currentState);
                                    }


                                }
                            }
                        }
                        else if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 1)
                        {
                            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - cco.state = {0} - conn[0].state = {1}", cco.m_ccoState, cco.m_Connections[0].m_currentState);
                        }
                    }
                }

            }
            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - ({0}, {1}) - devState = {2} - Result = {3}", msrId, szTo, status, tmpResult);

            return tmpResult;
        }

        /// <summary>
        /// Transfers to szTo only once the consultation has settled. It waits up to 10 s for
        /// establishment, then reads up to five 10 s call events while the result stays -28, and
        /// forces -28 after the fifth read. -1000 comes from a last event other than DELIVERED, and
        /// -29 from an active connection that is HOLDING, HELD or CLEARED. 0 runs the transfer step
        /// when _msrNumber is set; that step can still end in -29 when only one connection is left.
        /// </summary>
        private int TWS_TransferEstablished(string msrId, string szTo)
        {
            ECCoState status = ECCoState.NULL;
            int tmpResult=0;
            int Waitfor = 0;
            CGenericMediaDeviceEvent[] mediaEvent = null;
            TWS_Logger.ClTrace.WriteLine("({0}, {1})", msrId, szTo);

            tmpResult = CContext.Services.Media(_domainGuid).TWS_ConsultationCallActiveAndWaitForEstablished(msrId, szTo, 10000);

            TWS_Logger.ClTrace.WriteLine("ConsultationCallActiveAndWaitForEstablished result = {0}", ((EError)tmpResult).ToString());

            // A 0 is turned into -28 so the event loop below runs at least once to confirm the
            // state.
            if (tmpResult == 0)
            {
                tmpResult = -28;
            }
            while (tmpResult == -28)
            {
                Waitfor++;
                mediaEvent = CContext.Services.Media(_domainGuid).TWS_WaitForCallEventInternal(msrId, 10000);
                tmpResult = 0;

                // Keeps waiting (-28) when there is no event, when the last event is an
                // unsuccessful DELIVERED, or when a successful event's call has a single
                // connection not yet CLEARED. An empty event array passes every test and leaves 0.
                if (mediaEvent == null || (mediaEvent.Length > 0 && mediaEvent[mediaEvent.Length - 1] != null && !mediaEvent[mediaEvent.Length - 1]._success && mediaEvent[mediaEvent.Length - 1]._eventType == EGenericMediaDeviceEventType.DEVICE_CONNECTION_DELIVERED) ||
                    (mediaEvent.Length > 0 && mediaEvent[mediaEvent.Length - 1] != null && mediaEvent[mediaEvent.Length - 1]._success && mediaEvent[mediaEvent.Length - 1]._cco != null && mediaEvent[mediaEvent.Length - 1]._cco.m_Connections != null && mediaEvent[mediaEvent.Length - 1]._cco.m_Connections.Length == 1 && mediaEvent[mediaEvent.Length - 1]._cco.m_Connections[0].m_currentState != EConnectionState.CLEARED))
                {
                    tmpResult = -28;
                }
                else if (mediaEvent != null && mediaEvent.Length > 0 && mediaEvent[mediaEvent.Length - 1] != null && mediaEvent[mediaEvent.Length - 1]._eventType != EGenericMediaDeviceEventType.DEVICE_CONNECTION_DELIVERED)
                {
                    tmpResult = -1000;
                }
                else if (mediaEvent != null && mediaEvent.Length > 0)
                {
                    CGenericConnection _conn = CGenericCCo.GetActiveConnection(mediaEvent[mediaEvent.Length - 1]._cco);

                    if (_conn != null && _conn.m_currentState == EConnectionState.DELIVERED)
                    {
                        tmpResult = -28;
                    }
                    else if (_conn != null)
                    {
                        // Case when there is a hold, a transfer to external number failled and both agents goes on holding state
                        if (_conn.m_currentState == EConnectionState.HOLDING || _conn.m_currentState == EConnectionState.HELD || _conn.m_currentState == EConnectionState.CLEARED)
                        {
                            tmpResult = -29;
                        }
                    }
                }

                if (mediaEvent != null && mediaEvent.Length > 0 && mediaEvent[0]._cco != null)
                    TWS_Logger.ClTrace.WriteLine("WaitForCallEventInternal result = {0} - cco.state = {1}", ((EError)tmpResult).ToString(), mediaEvent[0]._cco.m_ccoState);
                else if (mediaEvent != null && mediaEvent.Length > 0)
                    TWS_Logger.ClTrace.WriteLine("WaitForCallEventInternal result = {0} - success = {1}", ((EError)tmpResult).ToString(), mediaEvent[0]._success);
                else
                    TWS_Logger.ClTrace.WriteLine("WaitForCallEventInternal result = {0}", ((EError)tmpResult).ToString());

                // After five reads the result is set to -28 whatever the last read gave, so the
                // transfer step below is skipped.
                if (Waitfor == 5)
                {
                    tmpResult = -28;

                    break;
                }
            }

            status = CContext.Services.Media(_domainGuid).TWS_GetDeviceState(msrId);
            TWS_Logger.ClTrace.WriteLine("({0}, {1}) - devState = {2} - tmpResult = {3}", msrId, szTo, status, tmpResult);

            if (!string.IsNullOrEmpty(_msrNumber) && tmpResult == 0)
            {
                {
                    tmpResult = -5;


                    CGenericCCo cco = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);
                    TWS_Logger.ClTrace.WriteLine("cco.state = {0} - conn.length = {1}", cco.m_ccoState, cco.m_Connections.Length);
                    if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 2)
                    {
                        TWS_Logger.ClTrace.WriteLine("cco.state = {0} - conn[0].state = {1} - conn[1].state = {2}", cco.m_ccoState, cco.m_Connections[0].m_currentState, cco.m_Connections[1].m_currentState);

                        int indexOfHeldConnection = CGenericCCo.GetIndexOfHeldConnection(cco);
                        int indexOfActiveConnection = CGenericCCo.GetIndexOfActiveConnection(cco);

                        if (indexOfActiveConnection > -1 && indexOfHeldConnection > -1 &&
                        cco.m_Connections[indexOfActiveConnection].m_currentState != EConnectionState.HOLDING && cco.m_Connections[indexOfActiveConnection].m_currentState != EConnectionState.HELD)
                        {
                            // Transfers the active connection. If two or more connections still
                            // exist 0.5 s later and the call is not NULL, the caller is
                            // reconnected.
                            tmpResult = CContext.Services.Media(_domainGuid).TWS_TransferCallActive(msrId);
                            TWS_Logger.ClTrace.WriteLine("TransferCall - res = {0}", tmpResult);
                            System.Threading.Thread.Sleep(500);
                            CGenericCCo cco2 = CContext.Services.Media(_domainGuid).TWS_QueryCCo(msrId);
                            if (cco2 != null && cco2.m_Connections != null && cco2.m_Connections.Length >= 2 && cco2.m_ccoState != ECCoState.NULL)
                            {
                                int Res = CContext.Services.Media(_domainGuid).TWS_ReconnectCallActiveAndWaitForEstablished(msrId, 4000);
                                TWS_Logger.ClTrace.WriteLine("ReconnectCallActiveAndWaitForEstablished() return {0}", (EError)Res);
                                System.Threading.Thread.Sleep(500);
                            }
                            if (cco2 != null && cco2.m_Connections != null && cco2.m_Connections.Length == 1 && cco2.m_Connections[0] != null)
                            {
                                tmpResult = -29;
                            }
                        }
                        else if (indexOfHeldConnection == -1)
                        {
                            // No held connection: when one side is delivered or established and
                            // the other is queued, null, holding or held, the caller is
                            // reconnected and the channel cleared without an announcement.
                            EConnectionState connState0 = cco.m_Connections[0].m_currentState;
                            EConnectionState connState1 = cco.m_Connections[1].m_currentState;
                            if (((connState0 == EConnectionState.DELIVERED || connState0 == EConnectionState.ESTABLISHED) && (connState1 == EConnectionState.QUEUED || connState1 == EConnectionState.NULL || connState1 == EConnectionState.HOLDING || connState1 == EConnectionState.HELD))
                                || ((connState1 == EConnectionState.DELIVERED || connState1 == EConnectionState.ESTABLISHED) && (connState0 == EConnectionState.QUEUED || connState0 == EConnectionState.NULL || connState0 == EConnectionState.HOLDING || connState0 == EConnectionState.HELD))
                                )
                            {
                                int Res = CContext.Services.Media(_domainGuid).TWS_ReconnectCallActiveAndWaitForEstablished(msrId, 4000);
                                TWS_Logger.ClTrace.WriteLine("ReconnectCallActiveAndWaitForEstablished() to clear return {0}", (EError)Res);
                                System.Threading.Thread.Sleep(500);

                                ClearConnectionActiveOfACallNotTransfered(msrId, false);
                            }
                        }
                    }
                    else if (cco != null && cco.m_Connections != null && cco.m_Connections.Length >= 1)
                    {
                        TWS_Logger.ClTrace.WriteLine("cco.state = {0} - conn[0].state = {1}", cco.m_ccoState, cco.m_Connections[0].m_currentState);
                    }
                }

            }
            TWS_Logger.ClTrace.WriteLine("({0}, {1}) - devState = {2} - Result = {3}", msrId, szTo, status, tmpResult);

            return tmpResult;
        }

        /// <summary>
        /// Expects a call with at least two connections and looks only at the first two. When one
        /// is DELIVERED or ESTABLISHED and the other QUEUED, NULL, HOLDING or HELD, it clears the
        /// channel's active connection and returns that code. Otherwise it returns -5 and changes
        /// nothing; callers take -5 as the signal to reconnect and try again.
        /// </summary>
        private int ClearConnectionActiveOfDoubleCallNotTransfered(string msrId, CGenericCCo ccoTmp)
        {
            int result = -5;

            EConnectionState connState0 = ccoTmp.m_Connections[0].m_currentState;
            EConnectionState connState1 = ccoTmp.m_Connections[1].m_currentState;

            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - length=2 - cco.state = {0} - conn[0].state = {1} - conn[1].state = {2}", ccoTmp.m_ccoState, connState0, connState1);
            if (((connState0 == EConnectionState.DELIVERED || connState0 == EConnectionState.ESTABLISHED) && (connState1 == EConnectionState.QUEUED || connState1 == EConnectionState.NULL || connState1 == EConnectionState.HOLDING || connState1 == EConnectionState.HELD))
                || ((connState1 == EConnectionState.DELIVERED || connState1 == EConnectionState.ESTABLISHED) && (connState0 == EConnectionState.QUEUED || connState0 == EConnectionState.NULL || connState0 == EConnectionState.HOLDING || connState0 == EConnectionState.HELD))
                )
            {
                int indexOfClearedConn = -1;
                // Connection 0 is checked last, so it is chosen when both connections are in a
                // waiting state.
                if (connState1 == EConnectionState.QUEUED || connState1 == EConnectionState.NULL || connState1 == EConnectionState.HOLDING || connState1 == EConnectionState.HELD)
                {
                    indexOfClearedConn = 1;
                }
                if (connState0 == EConnectionState.QUEUED || connState0 == EConnectionState.NULL || connState0 == EConnectionState.HOLDING || connState0 == EConnectionState.HELD)
                {
                    indexOfClearedConn = 0;
                }
                if (indexOfClearedConn == -1)
                {
                    result = ClearConnectionActiveOfACallNotTransfered(msrId, false);
                }
                else
                {
                    result = CContext.Services.Media(_domainGuid).TWS_ClearConnectionActive(msrId);
                }
            }
            return result;
        }

        /// <summary>
        /// Same as the two-argument form, without an announcement.
        /// </summary>
        private int ClearConnectionActiveOfACallNotTransfered(string id)
        {
            return ClearConnectionActiveOfACallNotTransfered(id, false);
        }

        /// <summary>
        /// Waits 0.5 s, optionally plays the not-available announcement and waits for it to end,
        /// then clears the channel's active connection and returns the clear code. A failed
        /// announcement does not prevent the clearing.
        /// </summary>
        private int ClearConnectionActiveOfACallNotTransfered(string id, bool play)
        {
            System.Threading.Thread.Sleep(500);
            if (play)
            {
                PlayFileAnnonceAndWait(id, "TWS_RulesServer_CorspNotAvailEndComm");
            }
            int result = CContext.Services.Media(_domainGuid).TWS_ClearConnectionActive(id);
            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - ClearConnectionActive() return {0}", (EError)result);
            return result;
        }

        /// <summary>
        /// Plays the named announcement on channel id and waits up to 12 s for it to stop. A failed
        /// lookup returns the lookup's own result, which may be null. A failed start or a missing
        /// stop event returns a result with ErrorMessage set. The pause before waiting is 300 ms
        /// when the announcement's Duration is under 1000, otherwise 1 s.
        /// </summary>
        private CResult PlayFileAnnonceAndWait(string id, string name)
        {
            CResult res = new CResult();

            string kPath;

            CResult<CMediaFile> announce = CContext.Controllers.MediaFiles.GetTelvirexMediaByName(name, _userGuid, string.Empty);
            if (announce != null && announce.Result != null && announce.Ok)
            {
                kPath = announce.Result.Path;
            }
            else
            {
                return announce;
            }


            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - StartPlay({0})", kPath);
            if (CContext.Services.Media(_domainGuid).TWS_StartPlay(id, kPath) < 0)
            {
                res.ErrorMessage = "can't play";
                return res;
            }

            if (announce.Result.Duration < 1000)
            {
                System.Threading.Thread.Sleep(300);
            }
            else
            {
                System.Threading.Thread.Sleep(1000);
            }

            CGenericMediaDeviceEvent[] ev = CContext.Services.Media(_domainGuid).TWS_WaitForVoiceEventInternal(id, EGenericVoiceEvent.STOP_PLAY, 12000);

            if (ev == null || ev.Length <= 0 || !ev[0]._success)
            {
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - WaitForVoiceEvent(stopPlay) - no success");
                res.ErrorMessage = "no success for waitEvent";
            }
            return res;
        }

        /// <summary>
        /// Loops until _startDelete is true, waits 10 s more, then deletes each of the three
        /// recording files that exists and is not the stored path. An exception is traced and ends
        /// the method, so the files after a failed delete remain.
        /// </summary>
        private void DeleteTmpRecord()
        {
            try
            {

                do
                {
                } while (!_startDelete);
                System.Threading.Thread.Sleep(10000);

                if (FileToRecMp3 != string.Empty && FileToRecMp3 != FileToRecStored)
                {
                    if (System.IO.File.Exists(FileToRecMp3))
                    {
                        System.IO.File.Delete(FileToRecMp3);
                    }
                }
                if (FileToRecWav != string.Empty && FileToRecWav != FileToRecStored)
                {
                    if (System.IO.File.Exists(FileToRecWav))
                    {
                        System.IO.File.Delete(FileToRecWav);
                    }
                }
                if (FileToRecSpx != string.Empty && FileToRecSpx != FileToRecStored)
                {
                    if (System.IO.File.Exists(FileToRecSpx))
                    {
                        System.IO.File.Delete(FileToRecSpx);
                    }
                }
            }
            catch (Exception Ex)
            {
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - Exception: {0}\n{1}\n{2}", Ex.Message, Ex.Source, Ex.StackTrace);
            }
        }

        #region AddedForRULES

        /// <summary>
        /// Follows the forward chain from originalDev for at most _CIRCULARLEVEL hops and returns
        /// true when a hop's forward number equals originalDev. Each hop takes the first contact
        /// owning the current number, finds that contact's rule for the same callers, moment and
        /// number type, and resolves its forward number. The walk stops with false when no contact,
        /// guid or rule is found. With level 2, 1000 → 2000 → 1000 returns true on the second hop,
        /// while 1000 → 2000 → 3000 → 1000 returns false.
        /// </summary>
        public bool DectectCircularForward(string originalDev, string callingDev, string callingDev2)
        {
            string origContactGuid;
            string callingDevForward = callingDev;
            string callingDevForward2 = callingDev2;
            string currDev = originalDev;
            string forwardDev;
            CRule forwardRule = null;

            for (int i = 0; i < _CIRCULARLEVEL; i++)
            {
                CContact[] contacts = CContext.Controllers.Contacts.GetByPhoneNumber(currDev, _domainGuid, true);
                if (contacts == null || contacts.Length <= 0)
                {
                    break;
                }

                origContactGuid = contacts[0].Guid;
                if (origContactGuid == null || origContactGuid == string.Empty)
                {
                    break;
                }
                forwardRule = null;
                // A result that is not Ok ends the walk as "no rule", and its error message is
                // logged as a warning.
                CResult<CRule> res = CContext.Controllers.Rules.FindTheRuleForRULScript(origContactGuid, _theDate, callingDevForward, callingDevForward2, _userNumType);
                if (res != null && res.Ok)
                    forwardRule = res.Result;
                else if (res !=null)
                    TWS_Logger.CLogger.Warn("usrDev=" + _device + "-contactNber=" + _callerNber + " - No rule for this user cause " + res.ErrorMessage);
                if (forwardRule == null)
                    break;

                forwardDev = CContext.Controllers.Rules.GetOfficialForwardNumber(origContactGuid, forwardRule.ForwardPersonGuid, forwardRule.ForwardPerson, forwardRule.ForwardNumber, forwardRule.ForwardPhoneType, forwardRule.ForwardToVoiceMail);

                if (forwardDev == originalDev)
                    return true;

                currDev = forwardDev;
            }
            return false;
        }

        // Internal Dialing Plan Length
        public int GetInternalDialingPlanLength()
        {
            // Falls back to 4 digits when the domain has no dialing plan. StartScript compares the
            // caller number's length against this value.
            int length = 4;//by default

            CDialingPlan dpTWS = CContext.Controllers.DialingPlan.GetByDomain(_domainGuid, true);
            if (dpTWS != null)
            {
                length = dpTWS.InternalLength;
            }
            else
            {
                TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - FAILED - CDialngPlan = null");
            }

            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - return {0}", length);

            return length;
        }

        /// <summary>
        /// Copies the protocols of the user's first device. With no user loaded, the fields keep
        /// their earlier values.
        /// </summary>
        void InitContextByUser()
        {
            if (_userTWSObj != null)
            {
                _userDefaultProtocole = _userTWSObj.Devices[0].Protocole;
                _userDefaultMediaProtocole = _userTWSObj.Devices[0].MediaProtocole;
            }
        }

        /// <summary>
        /// Applies the common outgoing rules of the user's dialing plan to szTo. The domain comes
        /// from the contact record, not from _domainGuid.
        /// </summary>
        string NormalizeNumber(string szTo)
        {
            return CContext.Controllers.DialingPlan.NormalizeNumber(_userTWSObj.DomainGuid, szTo, EDialingPlanRuleType.COMMON, EDialingPlanRuleDirection.OUT, true);
        }

        /// <summary>
        /// Diverts call szCall from szDevice to szTo through the domain's toolkit, using the user's
        /// token. Only devices belonging to the loaded user are accepted; any other device returns
        /// -1 without contacting the toolkit.
        /// </summary>
        private int TWS_DivertCall(string szCall, string szDevice, string szTo)
        {
            //szCall= Call.ID,
            //szDevice = Final device which await you phone call,
            //szTo = target where redirecting the call

            int result = -1;
            bool isInList = false;
            foreach (CDevice dev in _userTWSObj.Devices)
            {
                if (dev.Number == szDevice)
                {
                    isInList = true;
                    break;
                }
            }
            if (!isInList)
            {
                return result;
            }
            // GetTokenGuid can return null or empty after a failed lookup, and the toolkit call is
            // still made with that value.
            result = CContext.Services.Toolkit(_domainGuid).TWS_DivertCall(GetTokenGuid(), szCall, szDevice, szTo);
            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - Toolkit->({0}, {1}, {2}) return {3}", szCall, szDevice, szTo, result);
            return result;
        }

        /// <summary>
        /// Same device check as TWS_DivertCall, then diverts the queued call on szDevice to szTo;
        /// no call id is passed.
        /// </summary>
        private int TWS_DivertCallQueued(string szDevice, string szTo)
        {
            //szDevice = Final device which await you phone call,
            //szTo = target where redirecting the call
            int result = -1;

            bool isInList = false;
            foreach (CDevice dev in _userTWSObj.Devices)
            {
                if (dev.Number == szDevice)
                {
                    isInList = true;
                    break;
                }
            }
            if (!isInList)
            {
                return result;
            }


            result = CContext.Services.Toolkit(_domainGuid).TWS_DivertCallQueued(GetTokenGuid(), szDevice, szTo);
            TWS_Logger.ClTrace.WriteLine("usrDev=" + _device + "-contactNber=" + _callerNber + " - Toolkit->({0}, {1}) return {2}", szDevice, szTo, result);
            return result;
        }

        /// <summary>
        /// Lists the call objects on szDevice through the toolkit, or returns null for a device the
        /// user does not own. The no-reply and busy checks in StartScript treat null as no calls.
        /// </summary>
        private CGenericCCo[] TWS_QueryCCosByDevice(string szDevice)
        {
            bool isInList = false;
            foreach (CDevice dev in _userTWSObj.Devices)
            {
                if (dev.Number == szDevice)
                {
                    isInList = true;
                    break;
                }
            }
            if (!isInList)
            {
                return null;
            }
            return CContext.Services.Toolkit(_domainGuid).TWS_QueryCCosByDevice(GetTokenGuid(), szDevice);
        }

        /// <summary>
        /// Returns 0 without contacting the toolkit when both the protocol and the media protocol
        /// of the user's first device are NULL. Otherwise it sets the message light on _device.
        /// </summary>
        private int TWS_SetMessageLight(bool bState)
        {
            InitContextByUser();
            if (_userDefaultMediaProtocole == EMediaProtocol.NULL
                && _userDefaultProtocole == EProtocol.NULL)
            {
                return 0;
            }
            return CContext.Services.Toolkit(_domainGuid).TWS_SetMessageLight(GetTokenGuid(), _device, bState);
        }
        #endregion
    }
}
