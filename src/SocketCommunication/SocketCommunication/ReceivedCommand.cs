/*
 * Pairs a socket with a command string; both are set once at construction and cannot be changed
 * afterwards.
 */
using System.Net.Sockets;

namespace SocketCommunication
{
    public class ReceivedCommand
    {
        public Socket Requester { get;}
        public string command { get; }
        
        public ReceivedCommand(Socket Requester, string command)
        {
            this.Requester = Requester;
            this.command = command;
        }
       
        
    }
}
