/*
 * Opens a named pipe as an ISerial stream, either connecting to a pipe on the local machine or
 * creating one and waiting for a single peer. Each Open sets the inherited stream, starts the
 * background read loop, raises ConnectionChanged with success and returns that same response.
 * Failures return the exception message without raising an event.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace ISerialPorts
{
    public class Pipe
    {
        public class Client : ISerial
        {
            public string Name { get; protected set; }

            public override Type IType { get; protected set; } = Type.Pipe_Client;

            public Client(string name)
            {
                Name = name;
            }

            public override async Task<ConnectionResponse> Open()
            {
                NamedPipeClientStream pipestream = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    // Waits with no timeout until a server with this name accepts.
                    await pipestream.ConnectAsync();
                    stream = pipestream;
                    // stream must be set first because readStream reads from it; readStream is not
                    // awaited, so Open returns while reading continues.
                    readStream();
                    ConnectionResponse response = new ConnectionResponse(true, "Pipe Connected");
                    OnConnectionChanged(response);
                    return response;
                }
                catch (Exception e)
                {
                    ConnectionResponse response = new ConnectionResponse(false, e.Message);
                    return response;
                }
            }
        }
        public class Server : Pipe.Client
        {
            public override Type IType { get; protected set; } = Type.Pipe_Server;

            public Server(string name) : base(name) { }

            public override async Task<ConnectionResponse> Open()
            {
                try
                {
                    // Only one server instance is allowed for this name, so a second Server opened
                    // with the same name fails here and returns the error.
                    NamedPipeServerStream pipestream = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipestream.WaitForConnectionAsync();
                    stream = pipestream;
                    readStream();
                    ConnectionResponse response = new ConnectionResponse(true, "Pipe Connected");
                    OnConnectionChanged(response);
                    return response;
                }
                catch (Exception e)
                {
                    ConnectionResponse response = new ConnectionResponse(false, e.Message);
                    return response;
                }
            }
        }
    }
}
