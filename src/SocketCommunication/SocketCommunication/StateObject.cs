using System.Text;
using System.Net.Sockets;

namespace SocketCommunication
{
    public class StateObject
    {
        public const int BufferSize = 256;
        public Socket workSocket = null;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder Received_data = new StringBuilder();

        public StateObject(Socket sock)
        {
            workSocket = sock;
        }
    }
}
