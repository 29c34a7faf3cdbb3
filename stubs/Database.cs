// Stand-in for the host platform's data classes (Telvirex.TWS.Database), read from the platform data file.
using System.Collections.Generic;
using Telvirex.TWS.Constants;

namespace Telvirex.TWS.Database
{
    public class CDevice
    {
        public string Number { get; set; }
        public EProtocol Protocole { get; set; }
        public EMediaProtocol MediaProtocole { get; set; }
    }

    public class CContact
    {
        public string Guid { get; set; }
        public string DomainGuid { get; set; }
        public List<CDevice> Devices { get; set; } = new List<CDevice>();
    }

    public class CMediaFile
    {
        public string Guid { get; set; }
        public string Path { get; set; }
        /// <summary>In milliseconds.</summary>
        public int Duration { get; set; }
        public EMediaTWSType MediaType { get; set; }
        public string MediaReferenceGuid { get; set; }
        public string State { get; set; }
        /// <summary>The user whose own announcement this is; none for a shared file.</summary>
        public string UserGuid { get; set; }
    }

    public class CRule
    {
        public string Name { get; set; }
        public EForwardType ForwardType { get; set; }
        public string ForwardNumber { get; set; }
        public string ForwardPersonGuid { get; set; }
        public CContact ForwardPerson { get; set; }
        public string ForwardPhoneType { get; set; }
        public bool ForwardToVoiceMail { get; set; }
        public string ForwardMediaFileGuid { get; set; }
        public CMediaFile ForwardMediaFile { get; set; }
    }

    public class CDialingPlan
    {
        public int InternalLength { get; set; }
    }

    public class CResult
    {
        public string ErrorMessage { get; set; }

        public bool Ok
        {
            get { return string.IsNullOrEmpty(ErrorMessage); }
        }
    }

    public class CResult<T> : CResult
    {
        public T Result { get; set; }
    }
}
