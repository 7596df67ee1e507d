/*
 * Carries one socket's receive state between BeginReceive and its callback: a 256-byte buffer, the
 * decoded text of that read, and a decoder.
 */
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
        public Decoder decoder = Encoding.Default.GetDecoder(); // 나뉘어 온 글자를 다음 수신에 이어 읽음

        public StateObject(Socket sock)
        {
            workSocket = sock;
        }
    }
}
