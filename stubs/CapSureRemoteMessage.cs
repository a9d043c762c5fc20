// Stand-in for the outside message library CapSureRemoteMessage, which no registry serves: the members
// that src/ClientConnection.cs calls. A message on the wire is one line of UTF-8 XML,
// <CapSureRemoteMsg CommandId="..." SourceEndpoint="..." DestinationEndpoint="...">, with each further
// member of its class as a child element of the same name.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CapSureRemoteMessage
{
    public enum CapSureRemoteCmd
    {
        IsEncounterRunningReq, CloseEncounterConnectionReq, LoadEncounterConnectionReq, SetAnswerCallModeReq,
        EIMemoUpdateNotif, CCMDPostProcResp, CreatePatientReq, CreatePatientResp, GetWorkFlowStatusReq,
        ECGStatusResp, ECGStatusNotif, EPShutdownReq, EPShutdownResp, EPShutdownNotif, IsEncounterOnCallReq,
        IsEncounterOnCallResp, EncounterConnectionCallStatusNotif, IsEndpointRunningReq, IsEndpointRunningResp,
        StartStopEndpointReq, StartStopEndpointResp, EnterpriseConnectionReq, PingEndpointReq, PingEndpointResp,
        IsMercuryAudioReceiveReadyReq, IsEncounterConnectCloudBasedReq, IsEncounterConnectCloudBasedResp,
        MercuryDisconnectMsg
    }

    public enum CapSureRemoteCmdResult { OPERATION_SUCCESS, OPERATION_FAILURE }

    public enum ApplicationEndpoint { ECG, ENC, GM, MDW }

    public enum EndpointStartStopAction { Start, Stop }

    public class MessageHeaderData
    {
        public CapSureRemoteCmd CommandId;
        /// <summary>Whether the text is a well-formed message of a known command.</summary>
        public bool IsXml;
    }

    public class ValidateMessage
    {
        /// <summary>Null when the bytes are not XML text, that is a binary message.</summary>
        public MessageHeaderData GetMessageHeader(byte[] msg)
        {
            if (msg.Length == 0 || msg[0] != '<')
                return null;
            MessageHeaderData header = new MessageHeaderData();
            try
            {
                XElement root = XElement.Parse(Encoding.UTF8.GetString(msg));
                header.CommandId = Enum.Parse<CapSureRemoteCmd>((string)root.Attribute("CommandId"));
                header.IsXml = root.Name == nameof(CapSureRemoteMsg)
                    && Enum.IsDefined(typeof(ApplicationEndpoint), (string)root.Attribute("SourceEndpoint"))
                    && Enum.IsDefined(typeof(ApplicationEndpoint), (string)root.Attribute("DestinationEndpoint"));
            }
            catch (XmlException) { }
            catch (ArgumentException) { }
            return header;
        }
    }

    /// <summary>The shared base of the XML messages: its public fields are the message's members.</summary>
    public abstract class CapSureRemoteMsg
    {
        public ApplicationEndpoint SourceEndpoint { get; set; }
        public ApplicationEndpoint DestinationEndpoint { get; set; }

        /// <summary>The command of the class of the same name, where there is one.</summary>
        protected virtual CapSureRemoteCmd CommandId => Enum.Parse<CapSureRemoteCmd>(GetType().Name);

        private FieldInfo[] Members => GetType().GetFields().OrderBy(member => member.MetadataToken).ToArray();

        /// <summary>The values after source and destination fill the members in their order.</summary>
        public void Init(ApplicationEndpoint source, ApplicationEndpoint destination, params object[] values)
        {
            SourceEndpoint = source;
            DestinationEndpoint = destination;
            FieldInfo[] members = Members;
            for (int i = 0; i < values.Length; i++)
                members[i].SetValue(this, values[i]);
        }

        public void InitfromXml(byte[] msg, MessageHeaderData header)
        {
            XElement root = XElement.Parse(Encoding.UTF8.GetString(msg));
            SourceEndpoint = Enum.Parse<ApplicationEndpoint>((string)root.Attribute(nameof(SourceEndpoint)));
            DestinationEndpoint = Enum.Parse<ApplicationEndpoint>((string)root.Attribute(nameof(DestinationEndpoint)));
            foreach (FieldInfo member in Members)
            {
                string value = (string)root.Element(member.Name);
                if (value != null)
                    member.SetValue(this, member.FieldType.IsEnum ? Enum.Parse(member.FieldType, value)
                                                                   : Convert.ChangeType(value, member.FieldType));
            }
        }

        public byte[] GetXml()
        {
            XElement root = new XElement(nameof(CapSureRemoteMsg),
                new XAttribute(nameof(CommandId), CommandId),
                new XAttribute(nameof(SourceEndpoint), SourceEndpoint),
                new XAttribute(nameof(DestinationEndpoint), DestinationEndpoint),
                Members.Select(member => new XElement(member.Name, member.GetValue(this))));
            return Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
        }
    }

    public abstract class StatusMsg : CapSureRemoteMsg
    {
        public CapSureRemoteCmdResult _status;
    }

    public class CreatePatientReq : CapSureRemoteMsg
    {
        // A member that the message leaves out stays empty.
        public string Name = "", Number = "", Gender = "", Birthdate = "", LoggedInUserName = "", ReferringPhys = "";
    }

    public class CreatePatientResp : StatusMsg { }
    public class ECGStatusResp : StatusMsg { }
    public class ECGStatusNotif : StatusMsg { }
    public class EnterpriseConnectionReq : StatusMsg { }
    public class IsMercuryAudioReceiveReadyReq : StatusMsg { }
    public class IsEncounterConnectCloudBasedReq : StatusMsg { }
    public class MercuryDisconnectMsg : StatusMsg { }
    public class EPShutdownResp : CapSureRemoteMsg { }

    public class EPShutdownNotif : CapSureRemoteMsg
    {
        public ApplicationEndpoint _appEndpoint;
    }

    public class IsEncounterConnectionOnCallReq : StatusMsg
    {
        protected override CapSureRemoteCmd CommandId => CapSureRemoteCmd.IsEncounterOnCallReq;
    }

    public class IsEncounterConnectionOnCallResp : CapSureRemoteMsg
    {
        protected override CapSureRemoteCmd CommandId => CapSureRemoteCmd.IsEncounterOnCallResp;
        public bool _isOnCall;
    }

    public class EncounterConnectionCallStatusNotif : CapSureRemoteMsg
    {
        public bool _isOnCall;
    }

    public class IsEncounterConnectCloudBasedResp : CapSureRemoteMsg
    {
        public bool _isCloudBased;
    }

    public class IsEndpointRunningReq : CapSureRemoteMsg
    {
        public ApplicationEndpoint _appEndpoint;
    }

    public class IsEndpointRunningResp : CapSureRemoteMsg
    {
        public ApplicationEndpoint _appEndpoint;
        public bool _isRunning;
    }

    public class StartStopEndpointReq : CapSureRemoteMsg
    {
        public ApplicationEndpoint _appEndpoint;
        public EndpointStartStopAction _action;
        public string _arguments;
    }

    public class StartStopEndpointResp : StatusMsg
    {
        public ApplicationEndpoint _appEndpoint;
        public EndpointStartStopAction _action;
    }

    public class PingEndpointReq : CapSureRemoteMsg
    {
        public ApplicationEndpoint _appEndpoint;
    }

    public class PingEndpointResp : StatusMsg
    {
        public ApplicationEndpoint _appEndpoint;
        public bool _isRunning;
    }

    /// <summary>A binary message: a 22-byte header and a payload of at most 8192 bytes.</summary>
    public class BinaryMsg
    {
        public const int HeaderSize = 22;
        public const int MaxPayloadSize = 8192;
        public byte[] Header;
        public byte[] Payload;

        /// <summary>Keeps its own copy of the message, split into header and payload.</summary>
        public void InitIncomingMsg(byte[] msg)
        {
            if (msg.Length < HeaderSize || msg.Length > HeaderSize + MaxPayloadSize)
                throw new ArgumentException($"A binary message of {msg.Length} bytes.");
            Header = msg[..HeaderSize];
            Payload = msg[HeaderSize..];
        }
    }
}
