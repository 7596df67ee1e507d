/*
 * A console chat built on SocketCommunication: with "server PORT" it listens, prints each received
 * message prefixed by the sender's key and sends every typed line to all clients. With "client
 * HOST PORT NAME" it connects, prints what it receives and sends typed lines to the server. Both
 * modes read standard input until it ends, then close their connection.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using SocketCommunication;

namespace DotNetApp_Sample
{
    class Program
    {
        static void Main(string[] args)
        {
            // Each mode needs an exact argument count. HOST must be an IP literal, since
            // IPAddress.TryParse resolves no host names, so "localhost" falls through to the usage
            // text. The client branch reuses the port variable declared by the first TryParse.
            if (args.Length == 2 && args[0] == "server" && int.TryParse(args[1], out int port))
                RunServer(port);
            else if (args.Length == 4 && args[0] == "client" && IPAddress.TryParse(args[1], out IPAddress ip) && int.TryParse(args[2], out port))
                RunClient(ip, port, args[3]);
            else
                Console.WriteLine("usage: DotNetApp_Sample server PORT | client HOST PORT NAME");
        }

        static void RunServer(int port)
        {
            SocketServer server = new SocketServer("DotNetApp_Sample", port);
            // The sender's key is found by searching server.clients for the entry whose socket is
            // the one that received the data. The handler is added before Open, so it is in place
            // before any client can connect.
            server.Add_received_event((obj, e) =>
                Console.WriteLine($"{server.clients.FirstOrDefault(x => x.Value == e.stateobject.workSocket).Key}: {e.stateobject.Received_data}"));
            if (!server.Open())
            {
                Console.WriteLine($"could not open port {port}");
                return;
            }
            string line;
            while ((line = Console.ReadLine()) != null) // 입력이 끝나면 서버를 닫음
                if (!server.SendAllData(line))
                    Console.WriteLine("send failed");
            server.Close();
        }

        static void RunClient(IPAddress ip, int port, string name)
        {
            SocketClient client = new SocketClient(ip, port, name);
            client.Add_received_event((obj, e) => Console.WriteLine(e.stateobject.Received_data));
            client.Connect();
            // Connect does not wait for the connection, so this waits up to five seconds. The
            // result is not checked; any send that fails then prints "send failed".
            SpinWait.SpinUntil(() => client.isConnected, 5000); // 접속 대기
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!client.SendData(line))
                    Console.WriteLine("send failed");
            client.Disconnect();
        }
    }
}
