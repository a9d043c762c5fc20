/*
 * Handles the command messages that the base connection delivers and sends XML requests, replies
 * and notifications back through SendToRemote. ProcessCapSureMsg parses each message header and
 * builds the matching typed message from the same bytes. It then either answers the message, hands
 * its fields to the ECGManager in _MainApp, or records what it reports in this connection's state:
 * the call status, the cloud or enterprise connection type, and a per-endpoint running map. The
 * public Send methods issue requests whose replies later come back through ProcessCapSureMsg and
 * update that state. _MainApp must be assigned before a create-patient or shutdown request
 * arrives, because those cases call it without a null check.
 */
using System;
using System.Collections.Generic;

namespace ECGManager
{
    internal class ClientConnection : GMClientConnect.BaseClientConnection
    {
        /// <summary>
        /// Main application that handles patient creation and shutdown. The constructor leaves it
        /// null, so the owner must assign it before any message that uses it is processed.
        /// </summary>
        public ECGManager _MainApp = null;

        const int RCV_PACKET_SIZE = 18000;
        /// <summary>
        /// Largest binary message: the maximum payload size plus the header size.
        /// </summary>
        const int RCV_UDP_PACKET_SIZE = CapSureRemoteMessage.BinaryMsg.MaxPayloadSize + CapSureRemoteMessage.BinaryMsg.HeaderSize;

        private enum ConnectionType
        {
            Cloud,        
            Enterprise
        }        
        /// <summary>
        /// Set by each IsEncounterConnectCloudBasedResp. Until the first one arrives it holds the
        /// enum default, which is Cloud, the first member.
        /// </summary>
        private ConnectionType ConnType;
        /// <summary>
        /// Whether the encounter connection is on a call, as last reported.
        /// </summary>
        private bool IsOnCall;
        /// <summary>
        /// Whether each endpoint runs, as last reported.
        /// </summary>
        private readonly Dictionary<CapSureRemoteMessage.ApplicationEndpoint, bool> RunningEndpoints = new Dictionary<CapSureRemoteMessage.ApplicationEndpoint, bool>();


        /// <summary>
        /// Passes subKey, ipAddr and port straight to the base class. No field of this class is set
        /// here.
        /// </summary>
        public ClientConnection(string subKey, string ipAddr, int port)
           : base(subKey, ipAddr, port)
        {
        }        

        /// <summary>
        /// Dispatches one received message. If the header parses, XML messages are switched on
        /// CommandId, and each handled case re-reads the full bytes into its typed message with
        /// InitfromXml, reusing the parsed header. A null header sends the bytes to the binary
        /// branch. bCloseConnection is not assigned anywhere in this method.
        /// </summary>
        public override void ProcessCapSureMsg(byte[] msg, ref bool bCloseConnection)
        {
            CapSureRemoteMessage.ValidateMessage baseMsg = new CapSureRemoteMessage.ValidateMessage();

            CapSureRemoteMessage.MessageHeaderData xmlHeader = baseMsg.GetMessageHeader(msg);

            if (xmlHeader != null)
            {
                // A message with a header that is not XML gets no action at all.
                if (xmlHeader.IsXml)
                {

                    switch (xmlHeader.CommandId)
                    {                    
                        // The listed commands, and any command the switch does not list, reach the
                        // shared break and get no reply. Default can sit in the middle of the
                        // switch because C# matches case labels regardless of their order.
                        case CapSureRemoteMessage.CapSureRemoteCmd.IsEncounterRunningReq:
                        case CapSureRemoteMessage.CapSureRemoteCmd.CloseEncounterConnectionReq:
                        case CapSureRemoteMessage.CapSureRemoteCmd.LoadEncounterConnectionReq:
                        case CapSureRemoteMessage.CapSureRemoteCmd.SetAnswerCallModeReq:
                        case CapSureRemoteMessage.CapSureRemoteCmd.EIMemoUpdateNotif:
                        case CapSureRemoteMessage.CapSureRemoteCmd.CCMDPostProcResp:
                        // Ignore these messages.
                        default:
                            break;


                        case CapSureRemoteMessage.CapSureRemoteCmd.CreatePatientReq:
                            CapSureRemoteMessage.CreatePatientReq createPatientReq = new CapSureRemoteMessage.CreatePatientReq();
                            createPatientReq.InitfromXml(msg, xmlHeader);
                            {
                                // The reply status follows the boolean returned by _MainApp: true
                                // gives OPERATION_SUCCESS, false gives OPERATION_FAILURE.
                                bool bResult = _MainApp.ProcessCreatePatientReqCmd(createPatientReq.Name, createPatientReq.Number,
                                                                                  createPatientReq.Gender, createPatientReq.Birthdate,
                                                                                  createPatientReq.LoggedInUserName, createPatientReq.ReferringPhys);
                                CapSureRemoteMessage.CapSureRemoteCmdResult status;
                                if (bResult)
                                    status = CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS;
                                else
                                    status = CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_FAILURE;
                                CapSureRemoteMessage.CreatePatientResp response = new CapSureRemoteMessage.CreatePatientResp();
                                // Source and destination are swapped from the request, so the
                                // reply is addressed back to the sender.
                                response.Init(createPatientReq.DestinationEndpoint, createPatientReq.SourceEndpoint, status);
                                byte[] outMsg = response.GetXml();
                                SendToRemote(outMsg);
                            }
                            break;



                        case CapSureRemoteMessage.CapSureRemoteCmd.GetWorkFlowStatusReq:
                            // Always answers with success. No workflow state is checked before
                            // replying.
                            SendECGStatusResp(CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS);
                            break;

                        case CapSureRemoteMessage.CapSureRemoteCmd.EPShutdownReq:
                            // Phase I:  Close our session and shutdown:
                            {
                                CapSureRemoteMessage.EPShutdownResp response = new CapSureRemoteMessage.EPShutdownResp();
                                // The response is filled from the request's own bytes rather than
                                // built field by field.
                                response.InitfromXml(msg, xmlHeader);

                                byte[] outMsg = response.GetXml();
                                // The order here is: reply first, then stop, then the
                                // notification, then Close. This way both outgoing messages are
                                // handed to SendToRemote before _MainApp.Close runs.
                                SendToRemote(outMsg);

                                _MainApp.StopCardioPerfect();

                                // Init the outgoing message.
                                CapSureRemoteMessage.EPShutdownNotif epShutdownNotif = new CapSureRemoteMessage.EPShutdownNotif();
                                epShutdownNotif.Init(epShutdownNotif.SourceEndpoint, epShutdownNotif.DestinationEndpoint, epShutdownNotif.DestinationEndpoint);
                                // Serialize for outgoing TCP.
                                byte[] tcpMsg = epShutdownNotif.GetXml();
                                // Send remote xml notification:
                                SendToRemote(tcpMsg);

                                _MainApp.Close();
                            }
                            break;

                        case CapSureRemoteMessage.CapSureRemoteCmd.IsEncounterOnCallResp:
                            {
                                CapSureRemoteMessage.IsEncounterConnectionOnCallResp response = new CapSureRemoteMessage.IsEncounterConnectionOnCallResp();
                                response.InitfromXml(msg, xmlHeader);

                                // The on-call response and the call status notification both feed
                                // the same setter, so whichever arrived last decides IsOnCall.
                                ProcessIsEncounterConnectionOnCallUpdate(response._isOnCall);
                            }
                            break;


                        case CapSureRemoteMessage.CapSureRemoteCmd.EncounterConnectionCallStatusNotif:
                            {
                                CapSureRemoteMessage.EncounterConnectionCallStatusNotif encounterConnectionCallStatusNotif =
                                    new CapSureRemoteMessage.EncounterConnectionCallStatusNotif();
                                encounterConnectionCallStatusNotif.InitfromXml(msg, xmlHeader);

                                ProcessIsEncounterConnectionOnCallUpdate(encounterConnectionCallStatusNotif._isOnCall);
                            }
                            break;


                        case CapSureRemoteMessage.CapSureRemoteCmd.IsEndpointRunningResp:
                            {
                                CapSureRemoteMessage.IsEndpointRunningResp resp = new CapSureRemoteMessage.IsEndpointRunningResp();
                                resp.InitfromXml(msg, xmlHeader);

                                ProcessIsEndpointRunningResp(resp);
                            }
                            break;

                        case CapSureRemoteMessage.CapSureRemoteCmd.StartStopEndpointResp:
                            {
                                CapSureRemoteMessage.StartStopEndpointResp resp = new CapSureRemoteMessage.StartStopEndpointResp();
                                resp.InitfromXml(msg, xmlHeader);

                                ProcessStartStopEndpointResp(resp);
                            }
                            break;


                        case CapSureRemoteMessage.CapSureRemoteCmd.PingEndpointReq:


                            {
                                CapSureRemoteMessage.PingEndpointReq pingReq = new CapSureRemoteMessage.PingEndpointReq();
                                pingReq.InitfromXml(msg, xmlHeader);

                                CapSureRemoteMessage.PingEndpointResp pingResp = new CapSureRemoteMessage.PingEndpointResp();
                                // Endpoints are swapped from the request. The reply carries
                                // success, the ECG endpoint and true.
                                pingResp.Init(pingReq.DestinationEndpoint, pingReq.SourceEndpoint, CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS, CapSureRemoteMessage.ApplicationEndpoint.ECG,
                                            true);

                                byte[] pingMsg = pingResp.GetXml();

                                SendToRemote(pingMsg);
                            }

                            break;

                        case CapSureRemoteMessage.CapSureRemoteCmd.PingEndpointResp:
                            {
                                CapSureRemoteMessage.PingEndpointResp pingResp = new CapSureRemoteMessage.PingEndpointResp();
                                pingResp.InitfromXml(msg, xmlHeader);


                                // Responses for ECG, MDW or any other endpoint all end at the same
                                // break, and nothing from them is stored.
                                if (pingResp._appEndpoint == CapSureRemoteMessage.ApplicationEndpoint.ECG)
                                {
                                    // ECG is being pinged by ITS and this is the response
                                    break;
                                }

                                if (pingResp._appEndpoint == CapSureRemoteMessage.ApplicationEndpoint.MDW)
                                {
                                    // When corded monitor is pinged 
                                    break;
                                }




                            }
                            break;

                        case CapSureRemoteMessage.CapSureRemoteCmd.IsEncounterConnectCloudBasedResp:
                            {
                                CapSureRemoteMessage.IsEncounterConnectCloudBasedResp resp = new CapSureRemoteMessage.IsEncounterConnectCloudBasedResp();
                                resp.InitfromXml(msg, xmlHeader);
                                // For example, a response with _isCloudBased false sets
                                // Enterprise. The value then stays until the next such response.
                                if (resp._isCloudBased)
                                    ConnType = ConnectionType.Cloud;
                                else
                                    ConnType = ConnectionType.Enterprise;

                            }
                            break;
                    }
                }
            }
            else
            {
                //The message is binary, CapSureRemote is responsible for making this copy.
                try
                {
 
                    CapSureRemoteMessage.BinaryMsg BinMsg = new CapSureRemoteMessage.BinaryMsg();
                    // Any exception thrown while reading the binary message is caught and dropped,
                    // so it does not leave ProcessCapSureMsg.
                    BinMsg.InitIncomingMsg(msg);

                }
                catch (Exception)
                {
                   
                }
            }  // else message is binary.
        }



        /// <summary>
        /// Answers a workflow status request. The message always goes from ECG to ENC with the
        /// given status.
        /// </summary>
        public void SendECGStatusResp(CapSureRemoteMessage.CapSureRemoteCmdResult status)
        {
            CapSureRemoteMessage.ECGStatusResp statusMsg = new CapSureRemoteMessage.ECGStatusResp();

            statusMsg.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.ENC, status);
            byte[] msg = statusMsg.GetXml();
            SendToRemote(msg);
        }


        /// <summary>
        /// Same shape as SendECGStatusResp, but sent as a notification, so callers can push a
        /// status without a preceding request.
        /// </summary>
        public void SendECGStatusNotify(CapSureRemoteMessage.CapSureRemoteCmdResult status)
        {
            CapSureRemoteMessage.ECGStatusNotif statusMsg = new CapSureRemoteMessage.ECGStatusNotif();

            statusMsg.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.ENC, status);
            byte[] msg = statusMsg.GetXml();
            SendToRemote(msg);
        }




        /// <summary>
        /// Overwrites the last reported call state. No event is raised and no other state changes.
        /// </summary>
        private void ProcessIsEncounterConnectionOnCallUpdate(bool isOnCall)
        {
            IsOnCall = isOnCall;
        }



        /// <summary>
        /// Asks whether the encounter connection is on a call, with ECG as both source and
        /// destination. The answer returns as IsEncounterOnCallResp and ends up in IsOnCall.
        /// </summary>
        public void SendIsEncounterConnectionOnCallReq()
        {
            CapSureRemoteMessage.IsEncounterConnectionOnCallReq req = new CapSureRemoteMessage.IsEncounterConnectionOnCallReq();
            req.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.ECG,
                CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS);

            byte[] msg = req.GetXml();
            SendToRemote(msg);
        }

        private void ProcessIsEndpointRunningResp(CapSureRemoteMessage.IsEndpointRunningResp resp)
        {
            // Indexer assignment adds an endpoint not seen before or overwrites a known one, so
            // repeated responses for the same endpoint do not throw.
            RunningEndpoints[resp._appEndpoint] = resp._isRunning;
        }

        private void ProcessStartStopEndpointResp(CapSureRemoteMessage.StartStopEndpointResp resp)
        {
            // The map changes only on a successful reply: Start records true and any other action
            // records false. A failed reply leaves the previous entry, or the absence of one,
            // unchanged.
            if (resp._status == CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS)
                RunningEndpoints[resp._appEndpoint] = resp._action == CapSureRemoteMessage.EndpointStartStopAction.Start;
        }




        /// <summary>
        /// Asks the GM endpoint whether ep is running. The reply updates RunningEndpoints through
        /// ProcessIsEndpointRunningResp.
        /// </summary>
        public void SendIsEndpointRunningReq(CapSureRemoteMessage.ApplicationEndpoint ep)
        {
            CapSureRemoteMessage.IsEndpointRunningReq epInfo = new CapSureRemoteMessage.IsEndpointRunningReq();

            epInfo.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.GM, ep);

            byte[] msg = epInfo.GetXml();

            SendToRemote(msg);
        }


        /// <summary>
        /// Sends an empty string as the last field. RunningEndpoints changes only when the matching
        /// StartStopEndpointResp reports success.
        /// </summary>
        public void SendStartStopEndpointReq(CapSureRemoteMessage.ApplicationEndpoint ep, CapSureRemoteMessage.EndpointStartStopAction action)
        {
            CapSureRemoteMessage.StartStopEndpointReq req = new CapSureRemoteMessage.StartStopEndpointReq();

            req.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.GM, ep, action, "");

            byte[] msg = req.GetXml();

            SendToRemote(msg);
        }



        /// <summary>
        /// Builds the request with ECG as both source and destination and a success status, then
        /// sends it as XML.
        /// </summary>
        public void SendEnterpriseConnectionReq()
        {
            CapSureRemoteMessage.EnterpriseConnectionReq req = new CapSureRemoteMessage.EnterpriseConnectionReq();
            req.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.ECG,
                CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS);

            byte[] msg = req.GetXml();
            SendToRemote(msg);
        }


        /// <summary>
        /// ep is both the destination and the endpoint being pinged. Replies come back as
        /// PingEndpointResp, which stores nothing.
        /// </summary>
        public void SendPingEndpointReq(CapSureRemoteMessage.ApplicationEndpoint ep)
        {
            CapSureRemoteMessage.PingEndpointReq pingReq = new CapSureRemoteMessage.PingEndpointReq();
            pingReq.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, ep, ep);

            byte[] msg = pingReq.GetXml();

            SendToRemote(msg);
        }


        /// <summary>
        /// Uses the same ECG-to-ECG addressing and success status as the other parameterless
        /// requests.
        /// </summary>
        public void SendIsMercuryAudioReceiveReadyReq()
        {
            CapSureRemoteMessage.IsMercuryAudioReceiveReadyReq req = new CapSureRemoteMessage.IsMercuryAudioReceiveReadyReq();
            req.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.ECG,
                CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS);

            byte[] msg = req.GetXml();
            SendToRemote(msg);

        }


        /// <summary>
        /// The reply arrives as IsEncounterConnectCloudBasedResp and sets ConnType.
        /// </summary>
        public void SendIsEncounterConnectCloudBasedReq()
        {
            CapSureRemoteMessage.IsEncounterConnectCloudBasedReq req = new CapSureRemoteMessage.IsEncounterConnectCloudBasedReq();
            req.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.ECG,
                CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS);

            byte[] msg = req.GetXml();
            SendToRemote(msg);
        }


        /// <summary>
        /// Sent as XML with ECG as both endpoints. ProcessCapSureMsg handles no reply for it.
        /// </summary>
        public void SendMercuryDisconnectMsg()
        {
            CapSureRemoteMessage.MercuryDisconnectMsg msg = new CapSureRemoteMessage.MercuryDisconnectMsg();
            msg.Init(CapSureRemoteMessage.ApplicationEndpoint.ECG, CapSureRemoteMessage.ApplicationEndpoint.ECG,
                CapSureRemoteMessage.CapSureRemoteCmdResult.OPERATION_SUCCESS);

            byte[] data = msg.GetXml();
            SendToRemote(data);
        }

    }
}
