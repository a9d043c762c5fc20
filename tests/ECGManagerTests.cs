/*
 * These tests run the program's Main end to end against a loopback TCP listener that plays the
 * hub. Each Hub starts a listener on a free port, runs Main on a task with that port, accepts its
 * connection and feeds typed commands through Console.In. Messages go out as one XML line each.
 * Replies are flattened to space-separated strings so they can be compared. EcgRunning scans
 * /proc, so the process checks need Linux. The last test skips the network: it calls
 * ProcessCapSureMsg on an unconnected ClientConnection and reads its private fields by reflection.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace ECGManager.Tests
{
    public class ECGManagerTests
    {
        /// <summary>
        /// The script path is taken relative to the test binaries' folder, four directories up, so
        /// it does not depend on the working directory.
        /// </summary>
        static readonly string EcgProgram = Path.GetFullPath("../../../../stubs/ecgprogram.sh", AppContext.BaseDirectory);

        /// <summary>A loopback hub that runs the program's Main against itself.</summary>
        sealed class Hub : IDisposable
        {
            readonly TcpClient _client;
            readonly StreamReader _reader;
            readonly Task _main;

            /// <summary>
            /// Main reads Console.In once when it starts, so the input must be set first. With the
            /// default empty text, the command thread meets end of input at once.
            /// </summary>
            public Hub(string ecgProgram, string typed = "")
            {
                Console.SetIn(new StringReader(typed));
                // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
                // and passed to Main as its third argument.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
                // Main runs on a pool task because it blocks until the connection's reader thread
                // ends, while this thread must accept the connection.
                _main = Task.Run(() => ECGManager.Main(new[] { "ECG", "127.0.0.1", port, ecgProgram }));
                _client = listener.AcceptTcpClient();
                listener.Stop();
                // With a ten-second receive timeout, a missing reply makes Read throw instead of
                // hanging the test run.
                _client.ReceiveTimeout = 10000;
                _reader = new StreamReader(_client.GetStream());
                // The program's first line is its subKey, the first argument given to Main.
                Assert.Equal("ECG", _reader.ReadLine());
            }

            public void Send(string line) => _client.GetStream().Write(Encoding.UTF8.GetBytes(line + "\n"));

            /// <summary>The next message: its command, endpoints and members, space-separated.</summary>
            public string Read()
            {
                XElement msg = XElement.Parse(_reader.ReadLine());
                // Attributes come first (command, source, destination), then element values, e.g.
                // "CreatePatientResp ECG GM OPERATION_SUCCESS". An empty element still adds a
                // space, as in "StartStopEndpointReq ECG GM ENC Start ".
                return string.Join(" ", msg.Attributes().Select(a => a.Value).Concat(msg.Elements().Select(e => e.Value)));
            }

            /// <summary>
            /// This is false if Main has not returned within ten seconds.
            /// </summary>
            public bool Ended => _main.Wait(10000);

            public void Dispose()
            {
                // Closing the socket ends the program's read loop, so Main should return. The test
                // fails if it does not within ten seconds.
                _client.Close();
                Assert.True(Ended);
            }
        }

        /// <summary>
        /// The body becomes the message's child elements, one per member.
        /// </summary>
        static string Msg(string command, string body = "") =>
            $"<CapSureRemoteMsg CommandId=\"{command}\" SourceEndpoint=\"GM\" DestinationEndpoint=\"ECG\">{body}</CapSureRemoteMsg>";

        static string Patient(string name) =>
            Msg("CreatePatientReq", $"<Name>{name}</Name><Number>7</Number><Gender>F</Gender><Birthdate>1970-01-02</Birthdate>"
                                  + "<LoggedInUserName>nurse</LoggedInUserName><ReferringPhys>Dr Lee</ReferringPhys>");

        /// <summary>
        /// /proc/&lt;pid&gt;/cmdline holds the process's arguments, so a patient name passed to the
        /// ECG program shows up there. Entries that vanish or have no cmdline raise IOException and
        /// count as not matching.
        /// </summary>
        static bool EcgRunning(string patient) => Directory.GetDirectories("/proc").Any(dir =>
        {
            try { return File.ReadAllText(dir + "/cmdline").Contains(patient); }
            catch (IOException) { return false; }
        });

        [Fact]
        public void CreatePatientReqOpensTheEcgProgramAndAnswers()
        {
            using (Hub hub = new Hub(EcgProgram))
            {
                hub.Send(Patient("Ann"));
                Assert.Equal("CreatePatientResp ECG GM OPERATION_SUCCESS", hub.Read());
                Assert.True(EcgRunning("Ann"));

                hub.Send(Patient("Bea"));
                Assert.Equal("CreatePatientResp ECG GM OPERATION_SUCCESS", hub.Read());
                // A second patient stops the first program. SpinUntil polls because the killed
                // process can stay in /proc briefly.
                Assert.True(SpinWait.SpinUntil(() => !EcgRunning("Ann"), 10000));
                Assert.True(EcgRunning("Bea"));
                // Shutting down ends Main, so the Dispose check on Ended passes. Its replies are
                // left unread.
                hub.Send(Msg("EPShutdownReq"));
            }
            // Process.Start throws Win32Exception for a missing file, which
            // ProcessCreatePatientReqCmd turns into false and the reply into OPERATION_FAILURE.
            using (Hub hub = new Hub("/nonexistent/ecgprogram"))
            {
                hub.Send(Patient("Cy"));
                Assert.Equal("CreatePatientResp ECG GM OPERATION_FAILURE", hub.Read());
            }
        }

        [Fact]
        public void GetWorkFlowStatusReqAnswersEcgStatus()
        {
            using Hub hub = new Hub(EcgProgram);
            hub.Send(Msg("GetWorkFlowStatusReq"));
            // This answer goes to ENC, not back to the GM sender.
            Assert.Equal("ECGStatusResp ECG ENC OPERATION_SUCCESS", hub.Read());
        }

        [Fact]
        public void EPShutdownReqStopsTheEcgProgramAndEnds()
        {
            using Hub hub = new Hub(EcgProgram);
            hub.Send(Patient("Dee"));
            Assert.Equal("CreatePatientResp ECG GM OPERATION_SUCCESS", hub.Read());
            hub.Send(Msg("EPShutdownReq"));
            // The response comes first, then the notification, and then Main returns without the
            // socket being closed.
            Assert.Equal("EPShutdownResp GM ECG", hub.Read());
            Assert.Equal("EPShutdownNotif ECG ECG ECG", hub.Read());
            Assert.True(hub.Ended);
            Assert.True(SpinWait.SpinUntil(() => !EcgRunning("Dee"), 10000));
        }

        [Fact]
        public void PingEndpointReqIsAnsweredAfterMalformedLines()
        {
            using Hub hub = new Hub(EcgProgram);
            // These lines are an unterminated element, an unknown command id, and a 7-byte line
            // that does not start with '<', which is shorter than the 22-byte binary header. None
            // of them may end the connection, so the ping that follows must still be answered.
            hub.Send("<CapSureRemoteMsg CommandId=\"PingEndpointReq\"");
            hub.Send(Msg("NoSuchCommand"));
            hub.Send("\u0001\u0002short");
            hub.Send(Msg("PingEndpointReq", "<_appEndpoint>ECG</_appEndpoint>"));
            Assert.Equal("PingEndpointResp ECG GM OPERATION_SUCCESS ECG true", hub.Read());
        }

        [Fact]
        public void TypedCommandsSendTheirMessages()
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // These are wrong in four ways: an unknown name, a value outside the enum, a missing
            // argument, and Pause, which is not an EndpointStartStopAction. They send nothing, so
            // the reads line up with sends alone.
            string[] wrong = { "SendNothing", "SendPingEndpointReq XYZ", "SendPingEndpointReq", "SendStartStopEndpointReq ENC Pause" };
            // Some typed names differ from the command they send: SendECGStatusNotify sends
            // ECGStatusNotif, and SendIsEncounterConnectionOnCallReq sends IsEncounterOnCallReq.
            string[] sends =
            {
                "SendECGStatusResp OPERATION_FAILURE", "SendECGStatusNotify OPERATION_FAILURE", "SendIsEncounterConnectionOnCallReq",
                "SendIsEndpointRunningReq MDW", "SendStartStopEndpointReq ENC Start", "SendEnterpriseConnectionReq",
                "SendPingEndpointReq GM", "SendIsMercuryAudioReceiveReadyReq", "SendIsEncounterConnectCloudBasedReq", "SendMercuryDisconnectMsg"
            };
            using Hub hub = new Hub(EcgProgram, string.Join("\n", wrong.Concat(sends)));
            Assert.Equal(new[]
            {
                "ECGStatusResp ECG ENC OPERATION_FAILURE", "ECGStatusNotif ECG ENC OPERATION_FAILURE", "IsEncounterOnCallReq ECG ECG OPERATION_SUCCESS",
                "IsEndpointRunningReq ECG GM MDW", "StartStopEndpointReq ECG GM ENC Start ", "EnterpriseConnectionReq ECG ECG OPERATION_SUCCESS",
                "PingEndpointReq ECG GM GM", "IsMercuryAudioReceiveReadyReq ECG ECG OPERATION_SUCCESS",
                "IsEncounterConnectCloudBasedReq ECG ECG OPERATION_SUCCESS", "MercuryDisconnectMsg ECG ECG OPERATION_SUCCESS"
            }, sends.Select(_ => hub.Read()));
            // Each wrong line prints exactly one usage line, and that listing starts with
            // SendECGStatusResp, so this count checks that all four were rejected.
            Assert.Equal(wrong.Length, output.ToString().Split('\n').Count(line => line.StartsWith("usage: SendECGStatusResp")));
        }

        [Fact]
        public void ResponsesAndNotificationsKeepTheirState()
        {
            // Port 0 is never used because Connect is not called. Messages are handled on the test
            // thread.
            ClientConnection connection = new ClientConnection("ECG", "127.0.0.1", 0);
            object Receive(string command, string body, string field)
            {
                bool close = false;
                connection.ProcessCapSureMsg(Encoding.UTF8.GetBytes(Msg(command, body)), ref close);
                return typeof(ClientConnection).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
            }

            // For example, _isCloudBased false gives ConnType Enterprise, and true gives Cloud.
            Assert.Equal("Enterprise", Receive("IsEncounterConnectCloudBasedResp", "<_isCloudBased>false</_isCloudBased>", "ConnType").ToString());
            Assert.Equal("Cloud", Receive("IsEncounterConnectCloudBasedResp", "<_isCloudBased>true</_isCloudBased>", "ConnType").ToString());

            Assert.True((bool)Receive("IsEncounterOnCallResp", "<_isOnCall>true</_isOnCall>", "IsOnCall"));
            // A later notification overwrites the value the response set.
            Assert.False((bool)Receive("EncounterConnectionCallStatusNotif", "<_isOnCall>false</_isOnCall>", "IsOnCall"));

            // Entries print in the KeyValuePair form "[endpoint, flag]".
            string Running(string command, string body) => string.Join(",", ((IEnumerable)Receive(command, body, "RunningEndpoints")).Cast<object>());
            Assert.Equal("[ENC, True]", Running("IsEndpointRunningResp", "<_appEndpoint>ENC</_appEndpoint><_isRunning>true</_isRunning>"));
            // A successful Start adds MDW as running, and a successful Stop marks ENC false. A
            // failed Stop leaves MDW unchanged.
            Assert.Equal("[ENC, True],[MDW, True]", Running("StartStopEndpointResp", "<_status>OPERATION_SUCCESS</_status><_appEndpoint>MDW</_appEndpoint><_action>Start</_action>"));
            Assert.Equal("[ENC, False],[MDW, True]", Running("StartStopEndpointResp", "<_status>OPERATION_SUCCESS</_status><_appEndpoint>ENC</_appEndpoint><_action>Stop</_action>"));
            Assert.Equal("[ENC, False],[MDW, True]", Running("StartStopEndpointResp", "<_status>OPERATION_FAILURE</_status><_appEndpoint>MDW</_appEndpoint><_action>Stop</_action>"));
        }
    }
}
