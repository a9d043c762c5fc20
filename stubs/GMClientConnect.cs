// Stand-in for the outside connection library GMClientConnect, which no registry serves: a TCP client
// of the hub (the GM endpoint) that carries one message a line.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GMClientConnect
{
    public abstract class BaseClientConnection
    {
        private readonly string _subKey;
        private readonly string _ipAddr;
        private readonly int _port;
        private TcpClient _client;
        private Stream _stream;
        private Thread _reader;

        public BaseClientConnection(string subKey, string ipAddr, int port)
        {
            _subKey = subKey;
            _ipAddr = ipAddr;
            _port = port;
        }

        /// <summary>Handles one received message; setting bCloseConnection closes the connection.</summary>
        public abstract void ProcessCapSureMsg(byte[] msg, ref bool bCloseConnection);

        /// <summary>Connects, sends subKey as the first line, then hands on each line received.</summary>
        public void Connect()
        {
            _client = new TcpClient(_ipAddr, _port);
            _stream = _client.GetStream();
            SendToRemote(Encoding.UTF8.GetBytes(_subKey));
            _reader = new Thread(ReadMessages);
            _reader.Start();
        }

        public void SendToRemote(byte[] msg)
        {
            lock (_client)
                _stream.Write([.. msg, (byte)'\n']);
        }

        /// <summary>Returns once the connection is closed.</summary>
        public void WaitForClose()
        {
            _reader.Join();
        }

        public void Close()
        {
            _client.Close();
        }

        private void ReadMessages()
        {
            MemoryStream line = new MemoryStream();
            bool bCloseConnection = false;
            try
            {
                for (int b; !bCloseConnection && (b = _stream.ReadByte()) >= 0;)
                {
                    if (b != '\n')
                    {
                        line.WriteByte((byte)b);
                        continue;
                    }
                    ProcessCapSureMsg(line.ToArray(), ref bCloseConnection);
                    line.SetLength(0);
                }
            }
            catch (IOException) { }             // The hub broke the connection.
            catch (ObjectDisposedException) { } // Close was called.
            Close();
        }
    }
}
