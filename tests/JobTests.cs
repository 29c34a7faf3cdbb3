using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Telvirex.Host;
using Telvirex.Script;
using Telvirex.TWS.Constants;
using Telvirex.TWS.Context;
using Telvirex.TWS.GenericClass;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvirex.Tests
{
    /// <summary>
    /// Each job of the script, started the way the host starts it on example/platform.json, judged by
    /// what the trace shows the PBX and the media server doing; then the branches the jobs rest on.
    /// </summary>
    public class JobTests
    {
        const string Domain = "0d000000-0000-0000-0000-000000000001";

        /// <summary>
        /// Builds a user guid by appending the device number to a fixed prefix. For 1004 this gives
        /// 00000000-0000-0000-0000-000000001004; the last group only has twelve digits when the
        /// number has four.
        /// </summary>
        static string User(int device)
        {
            return "00000000-0000-0000-0000-00000000" + device;
        }

        /// <summary>Loads a data file, lets the test change it, and runs one incoming call; returns the trace.</summary>
        static string Call(string device, string caller, Action<CPlatformData> change = null, string data = "platform.json")
        {
            // Load must come first because CContext.Load replaces Data, Controllers and Services.
            // A change made before it would be lost, and media channels claimed in change stay
            // taken for the call because the new media proxy is built by Load.
            Load(data);
            change?.Invoke(CContext.Data);
            return Traced(() => Program.Start(device, caller, null));
        }

        static void Load(string data)
        {
            CContext.Load(Path.Combine(AppContext.BaseDirectory, data));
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

        static void InOrder(string trace, params string[] lines)
        {
            int at = 0;
            foreach (string line in lines)
            {
                // Each search starts where the previous line was found, so the lines must appear
                // in the given order. For a trace "a b", InOrder(trace, "b", "a") fails because
                // "a" is not found at or after index 2. A repeated line may match the same
                // occurrence twice, since the search starts at, not after, the last match.
                at = trace.IndexOf(line, at, StringComparison.Ordinal);
                Assert.True(at >= 0, "missing, or out of order: " + line + "\n" + trace);
            }
        }

        // Immediate forward

        [Fact]
        public void ImmediateRuleDivertsAtOnceToForwardNumber()
        {
            Assert.Matches("PBX: call .* diverted from 1001 to 1009", Call("1001", "1500"));
        }

        [Fact]
        public void CallerLongerThanInternalLengthIsExternalAndSkipsInternalRule()
        {
            string external = Call("1001", "0612345678");
            Assert.Contains("FindTheRule: No Rule Found", external);
            Assert.DoesNotContain("PBX:", external);
            Assert.Contains("diverted from 1001 to 1009", Call("1001", "15000", d => d.Domains[0].DialingPlan.InternalLength = 5));
            Assert.DoesNotContain("PBX:", Call("1001", "15000", d => d.Domains[0].DialingPlan = null));
        }

        // No-reply forward

        [Fact]
        public void NoReplyDivertsAfterWaitWhileStillRinging()
        {
            InOrder(Call("1002", "1500"), "Waiting now 3000ms", "diverted from 1002 to 1009");
        }

        [Fact]
        public void NoReplyCallClearedDuringWaitIsNotDiverted()
        {
            string trace = Call("1002", "1500", d => Task.Delay(1000).ContinueWith(_ => d.Calls["1002"].Clear()));
            Assert.Contains("The script won't be executed - connection cleared", trace);
            Assert.DoesNotContain("PBX:", trace);
        }

        // Busy forward

        [Fact]
        public void BusyDivertsWhenDeviceHoldsAnotherCall()
        {
            Assert.Contains("diverted from 1003 to 1009", Call("1003", "1500"));
        }

        [Fact]
        public void BusyWithoutHeldCallIsNotDiverted()
        {
            // Putting the device's first call into CONNECTED leaves no call on 1003 in a held
            // state, which the busy branch needs before it diverts.
            string trace = Call("1003", "1500", d => d.Calls["1003"][0].m_ccoState = ECCoState.CONNECTED);
            Assert.Contains("The line is not occupied", trace);
            Assert.DoesNotContain("PBX:", trace);
        }

        // Announcement then transfer

        [Fact]
        public void AnnouncementIsPlayedThenCallerTransferred()
        {
            InOrder(Call("1004", "1500"), "diverted from 1004 to 3901", "MEDIA 3901: play sounds/closed.wav", "MEDIA 3901: 1500 transferred to 1009");
        }

        [Fact]
        public void TransferGoesToForwardPersonsDeviceElseActualOutNumber()
        {
            Assert.Contains("1500 transferred to 1009", Call("1004", "1500", d => d.Rules[User(1004)][0].ForwardNumber = "1019"));
            string actualOut = Call("1004", "1500", d =>
            {
                d.Rules[User(1004)][0].ForwardPersonGuid = null;
                d.Rules[User(1004)][0].ForwardNumber = "ActualOutNumber";
            });
            Assert.Contains("1500 transferred to 0144556677", actualOut);
        }

        [Fact]
        public void TransferVerificationWaitsForTargetToAnswer()
        {
            const string answered = "cco.state = HOLDING - conn[0].state = HOLDING - conn[1].state = ESTABLISHED";
            string verified = Call("1004", "1500", d => d.Parameters["TRANSFERVERIFICATION"] = "true");
            InOrder(verified, answered, "1500 transferred to 1009");
            string unverified = Call("1004", "1500");
            InOrder(unverified, "cco.state = HOLDING - conn[0].state = HOLDING - conn[1].state = DELIVERED", "1500 transferred to 1009");
            Assert.DoesNotContain(answered, unverified);
        }

        [Fact]
        public void NoFreeMediaChannelDivertsDirectly()
        {
            string trace = Call("1004", "1500", d =>
            {
                // Each call marks one free channel of the domain as taken in the freshly loaded
                // media proxy, so the script finds none left. It must then divert straight to 1009
                // without any MEDIA 39.. line.
                CContext.Services.Media(Domain).TWS_GetFreeChannelSessionId(Domain, "other");
                CContext.Services.Media(Domain).TWS_GetFreeChannelSessionId(Domain, "other");
            });
            Assert.Contains("diverted from 1004 to 1009", trace);
            Assert.DoesNotContain("MEDIA 39", trace);
        }

        // Announcement then hang up

        [Fact]
        public void VoiceTransferPlaysThenClears()
        {
            string trace = Call("1005", "1500");
            InOrder(trace, "diverted from 1005 to 3901", "play sounds/closed.wav", "MEDIA 3901: call from 1500 cleared");
            Assert.DoesNotContain("transferred", trace);
        }

        // Announcement then voicemail

        [Fact]
        public void VoicemailScriptTakesTheChannelAfterAnnouncement()
        {
            string trace = Call("1006", "1500");
            InOrder(trace, "play sounds/closed.wav", "VOICEMAIL: takes channel MSR3901");
            Assert.DoesNotContain("transferred", trace);
        }

        [Fact]
        public void VoicemailNotAuthorisedUsesFacilityPrefixElseDivertsDirectly()
        {
            // Emptying the MAL list and setting it to null are both expected to make the script
            // transfer to the facility prefix followed by the device, *341006. With
            // FACILITYFORWARDTOMSG also emptied, the script is expected to divert 1006 straight to
            // 1009 without using a channel.
            Assert.Contains("1500 transferred to *341006", Call("1006", "1500", d => d.Authorizations["MAL"].Clear()));
            Assert.Contains("1500 transferred to *341006", Call("1006", "1500", d => d.Authorizations["MAL"] = null));
            string noPrefix = Call("1006", "1500", d =>
            {
                d.Authorizations["MAL"].Clear();
                d.Parameters["FACILITYFORWARDTOMSG"] = "";
            });
            Assert.Contains("diverted from 1006 to 1009", noPrefix);
            Assert.DoesNotContain("MEDIA 39", noPrefix);
        }

        // Preset announcement

        [Fact]
        public void PresetAnnouncementIsFollowedByUsersOwn()
        {
            InOrder(Call("1007", "1500"), "play sounds/preset_absent.wav", "play sounds/1007_absent.wav", "1500 transferred to 1009");
            // Removing the simple preset file must not change what is heard: the absent preset
            // still plays first, then the user's own announcement.
            string noSimplePreset = Call("1007", "1500", d => d.MediaFiles.RemoveAll(f => f.Path == "sounds/preset_simple.wav"));
            InOrder(noSimplePreset, "play sounds/preset_absent.wav", "play sounds/1007_absent.wav", "1500 transferred to 1009");
        }

        [Fact]
        public void ReferencingFileIsFollowedByUsersOwnOnlyWhenItsReferenceIsPreset()
        {
            // Points user 1007's rule at the first media file, given state "absent" and a
            // reference guid ending in the digit referenced, for example ...000000000003 for 3.
            // The concatenation only forms a valid guid for a single digit. Reference 3 is
            // expected to be followed by 1007_absent.wav, and reference 1 is not.
            Action<CPlatformData> referencing(int referenced) => d =>
            {
                d.MediaFiles[0].MediaReferenceGuid = "0f000000-0000-0000-0000-00000000000" + referenced;
                d.MediaFiles[0].State = "absent";
                d.Rules[User(1007)][0].ForwardMediaFileGuid = d.MediaFiles[0].Guid;
            };
            InOrder(Call("1007", "1500", referencing(3)), "play sounds/closed.wav", "play sounds/1007_absent.wav", "transferred to 1009");
            string toUserFile = Call("1007", "1500", referencing(1));
            Assert.DoesNotContain("1007_absent", toUserFile);
            Assert.Contains("transferred to 1009", toUserFile);
        }

        // Failed transfer

        [Fact]
        public void FailedTransferTriesEmergencyNumberThenAnnouncesAndClears()
        {
            string trace = Call("1008", "1500", d => d.Parameters["EMERGENCYNUMBERCALLTIMES"] = "3");
            Assert.Equal(3, Regex.Matches(trace, "0188888888 cannot be reached").Count);
            InOrder(trace, "0199999999 cannot be reached", "play sounds/TWS_RulesServer_CorspNotAvailEndComm.wav", "MEDIA 3901: call from 1500 cleared");
            Assert.DoesNotContain("transferred", trace);
        }

        [Fact]
        public void ReachableEmergencyNumberTakesTheCaller()
        {
            // Clearing UserParameters makes every GetValue fall back to the global parameters, and
            // the test then expects the caller to be transferred to 9 instead of hearing the
            // closing announcement.
            string trace = Call("1008", "1500", d => d.UserParameters.Clear());
            InOrder(trace, "0199999999 cannot be reached", "MEDIA 3901: 1500 transferred to 9");
            Assert.DoesNotContain("CorspNotAvailEndComm", trace);
        }

        // Red list

        [Fact]
        public void RedListedCallerSkipsAnnouncement()
        {
            string trace = Call("1004", "0611111111");
            Assert.Contains("diverted from 1004 to 1009", trace);
            Assert.DoesNotContain("MEDIA 39", trace);
        }

        [Fact]
        public void RedListIsIgnoredWhenConsiderRedListIsOff()
        {
            // The target-typed new() replaces user 1004's whole parameter map with one entry, so
            // only CONSIDERREDLIST differs from the global values.
            string trace = Call("1004", "0611111111", d => d.UserParameters[User(1004)] = new() { ["CONSIDERREDLIST"] = "false" });
            InOrder(trace, "diverted from 1004 to 3901", "play sounds/closed.wav", "0611111111 transferred to 1009");
        }

        // Circular forward

        [Fact]
        public void CircularForwardIsNotApplied()
        {
            string trace = Call("1011", "1500");
            Assert.Contains("Rule is not applied because risk of circular rules", trace);
            Assert.DoesNotContain("PBX:", trace);
        }

        [Fact]
        public void CircularCheckFollowsChainUpToCircularLevel()
        {
            // With CIRCULARLEVEL 1, the call on 1011 is expected to be diverted to 1012 instead of
            // being refused. Data is then reloaded so the direct checks below see the file's own
            // parameters again, and ScriptGetParameters sets the domain before
            // DectectCircularForward is called.
            Assert.Contains("diverted from 1011 to 1012", Call("1011", "1500", d => d.Parameters["CIRCULARLEVEL"] = "1"));
            Load("platform.json");
            TWS_MainScriptRUL script = new TWS_MainScriptRUL();
            Traced(() => script.ScriptGetParameters("DomainGuid=" + Domain));
            Assert.True(script.DectectCircularForward("1012", "1500", null));
            Assert.False(script.DectectCircularForward("1001", "1500", null));
        }

        // Guards

        [Fact]
        public void CallFromMediaChannelIsNotActedOnInFreshDomain()
        {
            // The data file mediaserver.json is used, and the caller 3901 is a media channel
            // number. The script must stop before touching the PBX.
            string trace = Call("2001", "3901", data: "mediaserver.json");
            Assert.Contains("Script aborted - it's a call from Mediaserver", trace);
            Assert.DoesNotContain("PBX:", trace);
        }

        [Fact]
        public void UnauthorisedUserOrMissingTickCountDivertsNothing()
        {
            string unauthorised = Call("1009", "1500");
            Assert.Contains("UnAuthorized: user is not in rules group", unauthorised);
            Assert.DoesNotContain("PBX:", unauthorised);

            Load("platform.json");
            // Here StartScript is called directly with the call and its parameters, bypassing
            // Program.Start, and the script is expected to log an exception and divert nothing.
            CGenericCCo call = Program.IncomingCall("1001", "1500", null);
            string noTicks = Traced(() => new TWS_MainScriptRUL().StartScript(Program.Parameters(call), call));
            Assert.Contains("Exception", noTicks);
            Assert.DoesNotContain("PBX:", noTicks);
        }

        // The public calls

        [Fact]
        public void ScriptGetParametersGivesEachKeyItsOwnValue()
        {
            TWS_MainScriptRUL script = new TWS_MainScriptRUL();
            // Twelve keys are given, and the eleven fields checked each hold their own key's
            // value. DomainGuid is given but its field is not among those compared.
            Traced(() => script.ScriptGetParameters("CallLogId=L;CnId=N;Id=I;User1Guid=G1;User1=U1;User2Guid=G2;User2=U2;UserGuid=UG;DomainGuid=DG;Device=D;State=S;CnDir=C"));
            Assert.Equal(new[] { "L", "N", "I", "G1", "U1", "G2", "U2", "UG", "D", "S", "C" },
                new[] { script._callLogId, script._cnId, script._id, script._callerNberGuid, script._callerNber, script._contactNberWhoDivertGuid, script._contactNberWhoDivert, script._userGuid, script._device, script._state, script._cnDir });
        }

        [Fact]
        public void VersionDialingPlanLengthAndMediaEvent()
        {
            Load("platform.json");
            CContext.Data.Domains[0].DialingPlan.InternalLength = 6;
            TWS_MainScriptRUL script = new TWS_MainScriptRUL();
            Assert.Equal("1.0.1", script.getVersion());
            Traced(() =>
            {
                script.ScriptGetParameters("DomainGuid=" + Domain);
                Assert.Equal(6, script.GetInternalDialingPlanLength());
                script.ScriptGetParameters("DomainGuid=0d000000-0000-0000-0000-0000000000ff");
                Assert.Equal(4, script.GetInternalDialingPlanLength());
                script.onMediaDeviceEvent(null);
            });
        }
    }
}
