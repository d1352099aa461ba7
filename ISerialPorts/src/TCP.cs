/*
 * Opens a TCP connection as an ISerial stream, either as a client dialing IP and Port or as a
 * server that listens there and takes the first peer. Both parse IP as a literal address, with no
 * name lookup. On success they set the network stream, raise ConnectionChanged and start the
 * background read loop before returning a success response. Errors are printed to the console and
 * returned as failed responses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ISerialPorts
{
    public class TCP
    {
        /// <summary>
        /// TCPSocket Connection Base Class, encompassed both Server and Client
        /// </summary>
        public class Client : ISerial
        {
            // Public Members
            public string IP { get; protected set; }
            /// <summary>
            /// Server reuses IP and Port as the local address and port to listen on.
            /// </summary>
            public int Port { get; protected set; }

            public override Type IType { get; protected set; } = Type.TCP_CLient;

            /// <summary>
            /// Construct a TCP Connection
            /// </summary>
            /// <param name="ip">ip address to connect to</param>
            /// <param name="port">TCP port</param>
            public Client(string ip, int port) : base()
            {
                Port = port;
                IP = ip;
            }
            public async override Task<ConnectionResponse> Open()
            {
                // parse the IP
                IPAddress ipaddress;
                if (IPAddress.TryParse(IP, out ipaddress))
                {
                    // create the client object
                    TcpClient tcpClient = new TcpClient();
                    try
                    {
                        // connect to the remote endpoint
                        await tcpClient.ConnectAsync(ipaddress, Port);

                        // at this point, the connection was successfull
                        if (tcpClient.Connected)
                        {
                            stream = tcpClient.GetStream();
                            OnConnectionChanged(new ConnectionResponse(true, "TCPSocket Connected"));
                            // readStream is started without being awaited, so Open returns while
                            // reading continues in the background.
                            readStream();
                            return new ConnectionResponse(true, "TCPSocket Connected");
                        }
                    }
                    catch (Exception e)
                    {
                        // a failed connect releases the socket
                        tcpClient.Dispose();
                        Console.WriteLine(e.Message);
                        return new ConnectionResponse(false, e.Message);
                    }
                }
                return new ConnectionResponse(false, "TCPSocket failed IP parse");
            }
        }

        /// <summary>
        /// Inherits IP, Port and the read path from Client and only replaces how the connection is
        /// made.
        /// </summary>
        public class Server : Client
        {
            public override Type IType { get; protected set; } = Type.TCP_Server;

            public Server(string ip, int port) : base(ip, port) { }

            public override async Task<ConnectionResponse> Open()
            {
                IPAddress ipaddress;
                // Attempt to parse into an IP address
                if (IPAddress.TryParse(IP, out ipaddress))
                {
                    try
                    {
                        TcpListener tcpListener = new TcpListener(ipaddress, Port);

                        tcpListener.Start();

                        // Waits with no timeout for the first incoming client.
                        TcpClient client = await tcpListener.AcceptTcpClientAsync();

                        // Stopping right after the accept means only that one peer is served;
                        // later connection attempts are not accepted until Open is called again.
                        tcpListener.Stop();

                        if (client.Connected)
                        {
                            stream = client.GetStream();
                            OnConnectionChanged(new ConnectionResponse(true, "TCPServer Connected"));
                            readStream();
                            return new ConnectionResponse(true, "TCPServer Connected");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        return new ConnectionResponse(false, e.Message);
                    }
                }
                return new ConnectionResponse(false, "TCPServer failed IP parse");
            }
        }
    }
}
