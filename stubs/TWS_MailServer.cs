// Stand-in for the voicemail script (TWS_MailServer) that the host platform runs on a media channel.
using Telvirex.TWS.Logger;
using Telvirex.TWS.Proxies.Common;

namespace Telvirex.Script
{
    public class TWS_MailServer
    {
        /// <summary>Takes over the channel named by the last segment of parameters, MSR=&lt;id&gt;.</summary>
        public void StartScript(string parameters, CMediaServerProxy media)
        {
            string[] segments = parameters.Split(';');
            TWS_Logger.ClTrace.WriteLine("VOICEMAIL: takes channel {0}", segments[segments.Length - 1].Split('=')[1]);
        }
    }
}
