using System;
using System.IO;
using Telvirex.Host;
using Telvirex.TWS.Context;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvirex.Tests
{
    /// <summary>Each job of the script, started the way the host starts it, judged by the trace.</summary>
    public class JobTests
    {
        /// <summary>Loads a data file, lets the test change it, and runs one incoming call; returns the trace.</summary>
        static string Call(string device, string caller, Action<CPlatformData> change = null, string data = "platform.json")
        {
            CContext.Load(Path.Combine(AppContext.BaseDirectory, data));
            change?.Invoke(CContext.Data);
            return Traced(() => Program.Start(device, caller, null));
        }

        static string Traced(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter trace = new StringWriter();
            Console.SetOut(trace);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return trace.ToString();
        }

        [Fact]
        public void ImmediateRuleDivertsAtOnceToForwardNumber()
        {
            Assert.Matches("PBX: call .* diverted from 1001 to 1009", Call("1001", "1500"));
        }

        [Fact]
        public void CallFromMediaChannelIsNotActedOnInFreshDomain()
        {
            string trace = Call("2001", "3901", data: "mediaserver.json");
            Assert.Contains("Script aborted - it's a call from Mediaserver", trace);
            Assert.DoesNotContain("PBX:", trace);
        }
    }
}
