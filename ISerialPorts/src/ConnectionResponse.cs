/*
 * Pairs a success flag with a message for connection changes; Empty is one shared instance that
 * ISerial compares by reference to mean no disconnection recorded.
 */
namespace ISerialPorts
{
    public class ConnectionResponse
    {
        public bool Result { get; protected set; } = false;
        public string Message { get; protected set; } = "No Message";

        public ConnectionResponse(bool result, string message)
        {
            Result = result;
            Message = message;
        }

        public static ConnectionResponse Empty { get; protected set; } = new ConnectionResponse(false, "");
    }
}
