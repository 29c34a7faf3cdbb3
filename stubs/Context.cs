// Stand-in for the host platform's context (Telvirex.TWS.Context): the controllers answer from the
// platform data that the host loads from one JSON file, and the services hand out the PBX toolkit
// and media server stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telvirex.TWS.Constants;
using Telvirex.TWS.Database;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Proxies.Common;

namespace Telvirex.TWS.Context
{
    public class CDomain
    {
        public string Guid { get; set; }
        /// <summary>None: the domain has no dialing plan.</summary>
        public CDialingPlan DialingPlan { get; set; }
        public List<string> MediaChannels { get; set; } = new List<string>();
    }

    /// <summary>All the platform holds, as the data file gives it. Keys of the user maps are user guids.</summary>
    public class CPlatformData
    {
        public List<CDomain> Domains { get; set; } = new List<CDomain>();
        public List<CContact> Contacts { get; set; } = new List<CContact>();
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, Dictionary<string, string>> UserParameters { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>Application key (RUL, MAL) to the user guids authorised for it.</summary>
        public Dictionary<string, List<string>> Authorizations { get; set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, List<CRule>> Rules { get; set; } = new Dictionary<string, List<CRule>>();
        public List<CMediaFile> MediaFiles { get; set; } = new List<CMediaFile>();
        public Dictionary<string, string> ActualOutNumbers { get; set; } = new Dictionary<string, string>();
        public List<string> Unreachable { get; set; } = new List<string>();
        /// <summary>Device number to the calls now on it.</summary>
        public Dictionary<string, List<CGenericCCo>> Calls { get; set; } = new Dictionary<string, List<CGenericCCo>>();
        public Dictionary<string, List<string>> RedLists { get; set; } = new Dictionary<string, List<string>>();
    }

    public static class CContext
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

        public static CPlatformData Data { get; private set; } = new CPlatformData();
        public static CControllers Controllers { get; private set; } = new CControllers();
        public static CServices Services { get; private set; } = new CServices();
        public static CDatabase Database { get; } = new CDatabase();

        /// <summary>Replaces the whole platform with the data file's.</summary>
        public static void Load(string path)
        {
            Data = JsonSerializer.Deserialize<CPlatformData>(File.ReadAllText(path), JsonOptions);
            Controllers = new CControllers();
            Services = new CServices();
        }
    }

    public class CDatabase
    {
        public IQueryable<T> Queryable<T>()
        {
            return CContext.Data.Contacts.OfType<T>().AsQueryable();
        }
    }

    public class CServices
    {
        readonly CMediaServerProxy _media = new CMediaServerProxy();
        readonly CToolkitProxy _toolkit = new CToolkitProxy();

        public CMediaServerProxy Media(string domainGuid)
        {
            return _media;
        }

        public CToolkitProxy Toolkit(string domainGuid)
        {
            return _toolkit;
        }
    }

    public class CControllers
    {
        public CParametersController Parameters { get; } = new CParametersController();
        public CTokensController Tokens { get; } = new CTokensController();
        public CAuthorizationsController Authorizations { get; } = new CAuthorizationsController();
        public CRulesController Rules { get; } = new CRulesController();
        public CUserController User { get; } = new CUserController();
        public CMediaFilesController MediaFiles { get; } = new CMediaFilesController();
        public CContactsController Contacts { get; } = new CContactsController();
        public CDialingPlanController DialingPlan { get; } = new CDialingPlanController();
    }

    public class CParametersController
    {
        /// <summary>The user's own value, else the global one, else defaultValue.</summary>
        public T GetValue<T>(string name, T defaultValue, string userGuid, string appGuid)
        {
            string value = null;
            if (userGuid == null || !CContext.Data.UserParameters.TryGetValue(userGuid, out Dictionary<string, string> own) || !own.TryGetValue(name, out value))
            {
                CContext.Data.Parameters.TryGetValue(name, out value);
            }
            return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class CToken
    {
        public string Guid { get; set; }
    }

    public class CTokensController
    {
        readonly Dictionary<string, CToken> _tokens = new Dictionary<string, CToken>();

        public CToken GetTokenByUser(string userGuid)
        {
            if (!_tokens.ContainsKey(userGuid))
            {
                _tokens[userGuid] = new CToken { Guid = System.Guid.NewGuid().ToString() };
            }
            return _tokens[userGuid];
        }
    }

    public class CAuthorizationsController
    {
        /// <summary>The user guids listed for the application; null when the data file gives it no list.</summary>
        public string[] GetAuthorizedUsersGuidsBySomething(string appGuid, EGuidType type)
        {
            return CContext.Data.Authorizations.TryGetValue(appGuid, out List<string> users) ? users?.ToArray() : new string[0];
        }
    }

    public class CRulesController
    {
        /// <summary>The user's first rule whose type fits the caller's number type.</summary>
        public CResult<CRule> FindTheRuleForRULScript(string userGuid, DateTime date, string callerNumber, string divertingNumber, ENumMapNumberType numberType)
        {
            CResult<CRule> result = new CResult<CRule>();
            CRule rule = null;
            if (CContext.Data.Rules.TryGetValue(userGuid, out List<CRule> rules))
            {
                rule = rules.FirstOrDefault(r => r.ForwardType.ToString().EndsWith("_ALL") || r.ForwardType.ToString().EndsWith("_" + numberType));
            }
            if (rule == null)
            {
                result.ErrorMessage = "no rule fits a " + numberType + " caller for user " + userGuid;
                return result;
            }
            rule.ForwardMediaFile = CContext.Data.MediaFiles.FirstOrDefault(f => f.Guid == rule.ForwardMediaFileGuid);
            rule.ForwardPerson = CContext.Data.Contacts.FirstOrDefault(c => c.Guid == rule.ForwardPersonGuid);
            result.Result = rule;
            return result;
        }

        /// <summary>The forward person's device number when a person is set, else forwardNumber.</summary>
        public string GetOfficialForwardNumber(string userGuid, string forwardPersonGuid, CContact forwardPerson, string forwardNumber, string forwardPhoneType, bool forwardToVoiceMail)
        {
            return forwardPerson != null && forwardPerson.Devices.Count > 0 ? forwardPerson.Devices[0].Number : forwardNumber;
        }
    }

    public class CUserController
    {
        public string GetActualOutNumber(string userGuid)
        {
            return CContext.Data.ActualOutNumbers.GetValueOrDefault(userGuid);
        }
    }

    public class CMediaFilesController
    {
        public CResult<CMediaFile> GetMediaInfo(string guid)
        {
            return Found(f => f.Guid == guid, guid);
        }

        /// <summary>The shared preset announcement for a state.</summary>
        public CResult<CMediaFile> GetDefaultTELVIREXAnnouncement(string userGuid, string state, bool active)
        {
            return Found(f => f.MediaType == EMediaTWSType.TELVIREX_PRESET && (f.State ?? "") == (state ?? ""), "preset " + state);
        }

        /// <summary>The user's own announcement for a state.</summary>
        public CResult<CMediaFile> GetDefaultUserTELVIREXAnnouncement(string userGuid, string state, bool active)
        {
            return Found(f => f.UserGuid == userGuid && f.State == state, userGuid + " " + state);
        }

        /// <summary>The file whose name, less folder and extension, is name.</summary>
        public CResult<CMediaFile> GetTelvirexMediaByName(string name, string userGuid, string language)
        {
            return Found(f => Path.GetFileNameWithoutExtension(f.Path) == name, name);
        }

        static CResult<CMediaFile> Found(Func<CMediaFile, bool> match, string what)
        {
            CResult<CMediaFile> result = new CResult<CMediaFile> { Result = CContext.Data.MediaFiles.FirstOrDefault(match) };
            if (result.Result == null)
            {
                result.ErrorMessage = "no media file " + what;
            }
            return result;
        }
    }

    public class CContactsController
    {
        public CContact[] GetByPhoneNumber(string number, string domainGuid, bool withDevices)
        {
            return CContext.Data.Contacts.Where(c => c.DomainGuid == domainGuid && c.Devices.Any(d => d.Number == number)).ToArray();
        }
    }

    public class CDialingPlanController
    {
        public CDialingPlan GetByDomain(string domainGuid, bool withRules)
        {
            return CContext.Data.Domains.FirstOrDefault(d => d.Guid == domainGuid)?.DialingPlan;
        }

        /// <summary>The number without separators.</summary>
        public string NormalizeNumber(string domainGuid, string number, EDialingPlanRuleType type, EDialingPlanRuleDirection direction, bool withPrefix)
        {
            return string.Concat(number.Where(c => " .-/()".IndexOf(c) < 0));
        }
    }
}
